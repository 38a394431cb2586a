/*
 * Builds a self-signed certificate and starts a loopback echo backend, an SslTunnelServer in front
 * of it and an SslClientTunnel aimed at that server. It then sends each console line through the
 * chain and prints the echoed reply. The listeners take free ports, which are read back before
 * each next step is started, so the setup must run in this order.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace pelvofen.dotNet.Example
{
    // plain TCP -> SslClientTunnel -> TLS -> SslTunnelServer -> plain TCP echo backend, and back.
    public static class Program
    {
        public static int Main()
        {
            // Self-signed certificate for "localhost", handed to the server as PFX bytes.
            byte[] pfx;
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The certificate is valid from one day back to one day ahead, so it is already
                // valid when the handshake checks it.
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                    pfx = cert.Export(X509ContentType.Pfx, "example");
            }

            // Port 0 lets the operating system pick a free port, and that port is read back from
            // LocalEndpoint for the server.
            var backend = new TcpListener(IPAddress.Loopback, 0);
            backend.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await backend.AcceptTcpClientAsync();
                    // Each connection echoes by copying its own stream back into itself until the
                    // peer closes; the task is discarded so accepting goes on at once.
                    _ = Task.Run(async () => { using (client) await client.GetStream().CopyToAsync(client.GetStream()); });
                }
            });

            var server = new SslTunnelServer { OnLog = Console.WriteLine, OnError = Console.WriteLine };
            server.Start("127.0.0.1", 0, "127.0.0.1", ((IPEndPoint)backend.LocalEndpoint).Port, pfx, "example");

            var tunnel = new SslClientTunnel { OnLog = Console.WriteLine, OnError = Console.WriteLine };
            // The server's certificate is self-signed, so its errors are ignored.
            tunnel.Start("127.0.0.1", 0, "127.0.0.1", server.LocalPort, "localhost", true);

            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, tunnel.LocalPort);
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                string line;
                // ReadLine returns null at the end of input, which ends the loop and leads to
                // shutdown.
                while ((line = Console.ReadLine()) != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(line);
                    stream.Write(data);
                    // The echo returns exactly the bytes sent. ReadExactly waits until all of them
                    // arrive, even if TCP splits them, and the 10-second ReceiveTimeout makes it
                    // throw instead of hanging.
                    var reply = new byte[data.Length];
                    stream.ReadExactly(reply);
                    Console.WriteLine("reply: " + Encoding.UTF8.GetString(reply));
                }
            }

            // Shutdown runs in reverse order of startup: client tunnel first, then the server,
            // then the backend.
            tunnel.Stop();
            server.Stop();
            backend.Stop();
            return 0;
        }
    }
}
