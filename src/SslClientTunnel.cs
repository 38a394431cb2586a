/*
 * Accepts plain TCP connections on a local port and relays each one over a new TLS connection to a
 * fixed remote host, optionally presenting a client certificate. Start stores the remote settings,
 * binds the listener and launches a background accept loop. Each accepted socket is handled on its
 * own task, which connects, authenticates as a TLS client, then copies bytes both ways until
 * either direction ends. The client certificate is read at handshake time, so loading or clearing
 * it affects only later connections. Stop cancels the shared token and stops the listener, which
 * ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace pelvofen.dotNet
{
    public class SslClientTunnel : IDisposable
    {
        /// <summary>
        /// Non-null while running: Start uses it to refuse a second start, and Stop sets it back to
        /// null.
        /// </summary>
        private TcpListener _listener;
        /// <summary>
        /// Its token is shared by the accept loop and every connection's copy operations, so one
        /// Cancel reaches all of them.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _remoteHost;
        private int _remotePort;
        /// <summary>
        /// Host name used for SNI and server certificate matching; it can differ from the address
        /// actually connected to.
        /// </summary>
        private string _sslHost;
        private bool _ignoreCertErrors;
        /// <summary>
        /// Null means no certificate is offered during the handshake.
        /// </summary>
        private X509Certificate2 _clientCertificate;

        /// <summary>
        /// Holds the port actually bound, so a requested port of 0 reports the port the OS
        /// assigned.
        /// </summary>
        public int LocalPort { get; private set; }
        public Action<string> OnLog;
        public Action<string> OnError;

        /// <summary>
        /// Load client certificate from PFX file
        /// </summary>
        public void LoadClientCertificate(string pfxPath, string password)
        {
            if (!File.Exists(pfxPath))
                throw new FileNotFoundException("Certificate file not found: " + pfxPath);
            
            // MachineKeySet puts the private key in the machine key store rather than the user
            // profile. PersistKeySet keeps the imported key there instead of removing it when the
            // certificate is released.
            _clientCertificate = new X509Certificate2(
                pfxPath, 
                password, 
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            
            Log("Client certificate loaded: " + _clientCertificate.Subject);
        }

        /// <summary>
        /// Load client certificate from bytes (for embedded certs)
        /// </summary>
        public void LoadClientCertificateFromBytes(byte[] pfxData, string password)
        {
            _clientCertificate = new X509Certificate2(
                pfxData, 
                password, 
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            
            Log("Client certificate loaded: " + _clientCertificate.Subject);
        }

        /// <summary>
        /// Load client certificate from Windows certificate store by thumbprint
        /// </summary>
        public void LoadClientCertificateFromStore(string thumbprint, string storeName = "My", string storeLocation = "CurrentUser")
        {
            // Any value other than exactly "LocalMachine", including differently cased text,
            // selects CurrentUser.
            StoreLocation location = storeLocation == "LocalMachine" 
                ? StoreLocation.LocalMachine 
                : StoreLocation.CurrentUser;

            using (X509Store store = new X509Store(storeName, location))
            {
                store.Open(OpenFlags.ReadOnly);
                
                var certs = store.Certificates.Find(
                    X509FindType.FindByThumbprint, 
                    thumbprint.Replace(" ", "").ToUpperInvariant(), 
                    false);
                
                if (certs.Count == 0)
                    throw new Exception("Certificate not found in store with thumbprint: " + thumbprint);
                
                // When several certificates match, the first one is used.
                _clientCertificate = certs[0];
                Log("Client certificate loaded from store: " + _clientCertificate.Subject);
            }
        }

        /// <summary>
        /// Clear loaded client certificate
        /// </summary>
        public void ClearClientCertificate()
        {
            // The certificate is only released here, not disposed, unlike in Dispose.
            _clientCertificate = null;
            Log("Client certificate cleared");
        }

        public void Start(string bindIp, int localPort, string remoteHost, int remotePort, 
            string sslHost, bool ignoreCertErrors)
        {
            if (_listener != null)
                throw new InvalidOperationException("Tunnel already running.");

            _remoteHost = remoteHost;
            _remotePort = remotePort;
            // A null or empty sslHost falls back to the remote host name.
            _sslHost = string.IsNullOrEmpty(sslHost) ? remoteHost : sslHost;
            _ignoreCertErrors = ignoreCertErrors;
            _cts = new CancellationTokenSource();

            IPAddress ip = IPAddress.Parse(bindIp);
            _listener = new TcpListener(ip, localPort);
            _listener.Start();

            // Read after the listener starts, so that an OS-assigned port is reported.
            LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Log("Tunnel listening on " + bindIp + ":" + LocalPort);
            
            if (_clientCertificate != null)
                Log("Using client certificate for mutual TLS");

            // The loop runs on the thread pool, so Start returns as soon as the listener is bound.
            Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                // Stopping the listener makes the pending accept throw; the loop then sees the
                // cancellation and exits without reporting an error.
                try { _listener.Stop(); } catch { }
                _listener = null;
            }
        }

        public void Dispose()
        {
            Stop();
            
            // Dispose of client certificate
            if (_clientCertificate != null)
            {
                _clientCertificate.Dispose();
                _clientCertificate = null;
            }
        }

        private void Log(string msg)
        {
            if (OnLog != null) OnLog(msg);
        }

        private void Error(string msg)
        {
            if (OnError != null) OnError(msg);
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Each client gets its own task so that a slow connect or handshake does not
                    // hold up further accepts; the task is not awaited.
                    _ = Task.Run(() => HandleClientAsync(client, token));
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested)
                        break;
                    Error("Accept loop error: " + ex.Message);
                    // A short pause keeps a repeating accept failure from spinning the loop.
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // When set, any server certificate is accepted regardless of policy errors.
            if (_ignoreCertErrors)
                return true;
            
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private async Task HandleClientAsync(TcpClient localClient, CancellationToken token)
        {
            using (localClient)
            {
                try
                {
                    using (var remoteClient = new TcpClient())
                    {
                        // A fresh remote connection is opened per local client; if it fails, the
                        // catch below reports it and the local socket is closed.
                        await remoteClient.ConnectAsync(_remoteHost, _remotePort).ConfigureAwait(false);
                        
                        // leaveInnerStreamOpen is false, so disposing the SslStream also closes
                        // the remote network stream.
                        using (SslStream sslStream = new SslStream(
                            remoteClient.GetStream(), 
                            leaveInnerStreamOpen: false, 
                            userCertificateValidationCallback: ValidateServerCertificate))
                        {
                            // Build client certificates collection if client certificate is loaded
                            X509CertificateCollection clientCertificates = null;
                            if (_clientCertificate != null)
                            {
                                clientCertificates = new X509CertificateCollection();
                                clientCertificates.Add(_clientCertificate);
                            }
                            
                            // The handshake offers only TLS 1.2 and 1.1 and skips revocation
                            // checks; a failure here drops the local client.
                            await sslStream.AuthenticateAsClientAsync(
                                _sslHost,
                                clientCertificates,  // Pass client certificate for mutual TLS
                                SslProtocols.Tls12 | SslProtocols.Tls11,
                                checkCertificateRevocation: false
                            ).ConfigureAwait(false);

                            using (var nsLocal = localClient.GetStream())
                            {
                                Task t1 = nsLocal.CopyToAsync(sslStream, 81920, token);
                                Task t2 = sslStream.CopyToAsync(nsLocal, 81920, token);
                                // This returns once either direction finishes or fails. Leaving
                                // the using blocks then closes both streams, which ends the other
                                // copy.
                                await Task.WhenAny(t1, t2).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is passed on; the connection is then closed by the
                    // enclosing using blocks.
                    Error(ex.Message);
                }
            }
        }
    }
}
