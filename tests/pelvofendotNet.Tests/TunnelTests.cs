/*
 * Tests for SslClientTunnel and SslTunnelServer, run entirely on loopback. Helpers create
 * self-signed PFX certificates, start listeners on free ports that serve each connection on its
 * own task, and connect or check that a port is closed. The tests cover data flowing through a
 * tunnel pair to an echo backend, and a tunnel that refuses an untrusted server certificate and
 * reports an error. They also cover every way of loading a client certificate against a server
 * that demands one, certificates that fail to load, and Stop, Dispose and restart behaviour.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace pelvofen.dotNet.Tests
{
    public class TunnelTests
    {
        private const string Password = "secret";

        /// <summary>
        /// Creates an RSA 2048 certificate with subject CN=name, valid from a day ago to a day
        /// ahead. It is exported together with its private key as PFX bytes protected by Password.
        /// </summary>
        private static byte[] MakePfx(string name)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    return cert.Export(X509ContentType.Pfx, Password);
                }
            }
        }

        // Listens on 127.0.0.1, port 0, and hands each connection to serve.
        private static TcpListener Listen(Func<TcpClient, Task> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    // AcceptTcpClientAsync throws once the listener is stopped, and returning here
                    // ends the accept loop, so Stop also ends this task.
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    // Each client gets its own task, so a slow serve does not block accepting.
                    // Exceptions from serve are swallowed and the client is always disposed.
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            try { await serve(client); } catch { }
                        }
                    });
                }
            });
            return listener;
        }

        private static TcpListener EchoBackend()
        {
            // Echoes every byte back on the same connection until the peer closes.
            return Listen(client => client.GetStream().CopyToAsync(client.GetStream()));
        }

        private static int PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static TcpClient Connect(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            // A blocked read fails after 10 seconds instead of hanging the test.
            client.ReceiveTimeout = 10000;
            return client;
        }

        private static string ReadToEnd(int port)
        {
            using (TcpClient client = Connect(port))
            using (var reader = new StreamReader(client.GetStream()))
            {
                // ReadToEnd returns only once the far side closes; an empty string means it closed
                // without sending anything.
                return reader.ReadToEnd();
            }
        }

        private static void AssertRefused(int port)
        {
            // A loopback connect to a port with nothing listening fails with ConnectionRefused,
            // which shows the listener is really closed.
            var ex = Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            Assert.Equal(SocketError.ConnectionRefused, ex.SocketErrorCode);
        }

        [Fact]
        public void TunnelPairCarriesDataBothWays()
        {
            TcpListener backend = EchoBackend();
            var logs = new ConcurrentQueue<string>();
            try
            {
                // Log lines are collected here and checked after the using block, so the stop
                // message must already be logged by the time Dispose returns.
                using (var server = new SslTunnelServer { OnLog = logs.Enqueue })
                using (var tunnel = new SslClientTunnel())
                {
                    server.Start("127.0.0.1", 0, "127.0.0.1", PortOf(backend), MakePfx("localhost"), Password);
                    tunnel.Start("127.0.0.1", 0, "127.0.0.1", server.LocalPort, "localhost", true);

                    using (TcpClient client = Connect(tunnel.LocalPort))
                    {
                        NetworkStream stream = client.GetStream();
                        // Two messages on one connection check that it stays open for more than
                        // one exchange. ASCII uses one byte per character, so message.Length is
                        // the reply size.
                        foreach (string message in new[] { "hello", "a second message" })
                        {
                            stream.Write(Encoding.ASCII.GetBytes(message));
                            var reply = new byte[message.Length];
                            stream.ReadExactly(reply);
                            Assert.Equal(message, Encoding.ASCII.GetString(reply));
                        }
                    }
                }
                Assert.Contains(logs, line => line.StartsWith("SSL Tunnel started: 127.0.0.1:"));
                Assert.Contains("SSL Tunnel stopped.", logs);
            }
            finally { backend.Stop(); }
        }

        [Fact]
        public async Task UntrustedServerCertificateIsRefused()
        {
            TcpListener backend = EchoBackend();
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            // whatever thread calls OnError.
            var error = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                using (var server = new SslTunnelServer())
                using (var tunnel = new SslClientTunnel { OnError = message => error.TrySetResult(message) })
                {
                    server.Start("127.0.0.1", 0, "127.0.0.1", PortOf(backend), MakePfx("localhost"), Password);
                    // The last argument is false here, unlike in the first test, so the
                    // self-signed server certificate is expected to be rejected.
                    tunnel.Start("127.0.0.1", 0, "127.0.0.1", server.LocalPort, "localhost", false);

                    // The tunnel is expected to close the local connection without passing any
                    // bytes through.
                    Assert.Equal("", ReadToEnd(tunnel.LocalPort));
                    // WaitAsync throws TimeoutException if no error is reported within 10 seconds.
                    Assert.Contains("certificate", await error.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                }
            }
            finally { backend.Stop(); }
        }

        [Fact]
        public void ClientCertificateReachesServerThatAsksForIt()
        {
            using (X509Certificate2 serverCert = X509CertificateLoader.LoadPkcs12(MakePfx("localhost"), Password))
            {
                // Answers with the subject of the client certificate it received and the host name asked for.
                TcpListener mutual = Listen(async client =>
                {
                    using (var ssl = new SslStream(client.GetStream()))
                    {
                        // The server demands a client certificate but accepts any, so the
                        // self-signed test certificates pass; with none sent, RemoteCertificate is
                        // null.
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = serverCert,
                            ClientCertificateRequired = true,
                            RemoteCertificateValidationCallback = delegate { return true; }
                        });
                        // For example "CN=file-client to tunnel.test", which proves both the
                        // client certificate and the host name the tunnel sent.
                        string answer = (ssl.RemoteCertificate?.Subject ?? "none") + " to " + ssl.TargetHostName;
                        await ssl.WriteAsync(Encoding.ASCII.GetBytes(answer));
                    }
                });
                // A temporary folder holds the PFX file for the file-based load and is deleted in
                // the finally block.
                string folder = Directory.CreateTempSubdirectory().FullName;
                try
                {
                    using (var tunnel = new SslClientTunnel())
                    {
                        // The tunnel connects straight to the test server, and "tunnel.test" is
                        // checked as the TargetHostName the server sees.
                        tunnel.Start("127.0.0.1", 0, "127.0.0.1", PortOf(mutual), "tunnel.test", true);

                        string path = Path.Combine(folder, "client.pfx");
                        File.WriteAllBytes(path, MakePfx("file-client"));
                        tunnel.LoadClientCertificate(path, Password);
                        // Each ReadToEnd opens a new connection, so its handshake uses whichever
                        // certificate was loaded just before.
                        Assert.Equal("CN=file-client to tunnel.test", ReadToEnd(tunnel.LocalPort));

                        tunnel.LoadClientCertificateFromBytes(MakePfx("bytes-client"), Password);
                        Assert.Equal("CN=bytes-client to tunnel.test", ReadToEnd(tunnel.LocalPort));

                        using (X509Certificate2 storeCert = X509CertificateLoader.LoadPkcs12(MakePfx("store-client"), Password, X509KeyStorageFlags.Exportable))
                        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                        {
                            store.Open(OpenFlags.ReadWrite);
                            // The certificate is added to the current user's personal store for
                            // the lookup and removed again in finally, even if the assertion
                            // fails.
                            store.Add(storeCert);
                            try
                            {
                                // The thumbprint is lowercased and gets a space after its eighth
                                // character, so this checks that the lookup tolerates such
                                // formatting.
                                tunnel.LoadClientCertificateFromStore(storeCert.Thumbprint.ToLowerInvariant().Insert(8, " "), "My", "CurrentUser");
                                Assert.Equal("CN=store-client to tunnel.test", ReadToEnd(tunnel.LocalPort));
                            }
                            finally { store.Remove(storeCert); }
                        }

                        // After clearing, no client certificate is sent, so the server answers
                        // with "none".
                        tunnel.ClearClientCertificate();
                        Assert.Equal("none to tunnel.test", ReadToEnd(tunnel.LocalPort));
                    }
                }
                finally
                {
                    mutual.Stop();
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void CertificatesThatDoNotLoadThrow()
        {
            var tunnel = new SslClientTunnel();
            // A fresh GUID file name gives a path that does not exist, so loading must throw
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => tunnel.LoadClientCertificate(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx"), Password));
            // With only a thumbprint passed, the store name and location take their defaults, and
            // the error message is checked by its prefix.
            var unknown = Assert.ThrowsAny<Exception>(() => tunnel.LoadClientCertificateFromStore(new string('0', 40)));
            Assert.StartsWith("Certificate not found in store", unknown.Message);

            var server = new SslTunnelServer();
            // Three bytes are not a valid PFX, so Start must throw ArgumentException with the
            // certificate-load prefix.
            var bad = Assert.Throws<ArgumentException>(() => server.Start("127.0.0.1", 0, "127.0.0.1", 1, new byte[] { 1, 2, 3 }, Password));
            Assert.StartsWith("Certificate load failed: ", bad.Message);
        }

        [Fact]
        public void StopClosesListenerAndStartWorksAgain()
        {
            var tunnel = new SslClientTunnel();
            var server = new SslTunnelServer();
            byte[] pfx = MakePfx("localhost");
            // The target port 1 is only a destination; these checks look only at the local
            // listening port and its lifecycle.
            CheckRestart(() => tunnel.Start("127.0.0.1", 0, "127.0.0.1", 1, "", true), () => tunnel.LocalPort, tunnel.Stop, tunnel.Dispose);
            CheckRestart(() => server.Start("127.0.0.1", 0, "127.0.0.1", 1, pfx, Password), () => server.LocalPort, server.Stop, server.Dispose);
        }

        private static void CheckRestart(Action start, Func<int> port, Action stop, Action dispose)
        {
            start();
            // Calling Start a second time while running must throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(start);
            int first = port();
            stop();
            // After Stop the old port must refuse connections.
            AssertRefused(first);

            // Start must work again after Stop. Port 0 may give a different port, so it is read
            // again after the restart.
            start();
            using (Connect(port())) { }
            int second = port();
            // Dispose must close the listener just as Stop does.
            dispose();
            AssertRefused(second);
        }
    }
}
