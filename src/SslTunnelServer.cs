/*
 * Accepts TCP connections on a local address, completes a TLS 1.2 handshake with each client using
 * the supplied certificate, and relays decrypted bytes to and from a fixed backend host and port.
 * Start loads the certificate, binds the listener and launches a background accept loop; each
 * accepted client then gets its own task. One cancellation token, created in Start, is shared by
 * the accept loop and every client session, and Stop cancels it and closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace pelvofen.dotNet {
    // SSL Tunnel Server
    public class SslTunnelServer : IDisposable {
        TcpListener _listener;
        CancellationTokenSource _cts;
        X509Certificate2 _cert;
        int _targetPort;
        string _targetHost;

        /// <summary>
        /// Both callbacks may stay null, and they can be invoked from thread-pool tasks, not only
        /// the thread that called Start.
        /// </summary>
        public Action<string> OnLog;
        public Action<string> OnError;
        public int LocalPort { get; private set; }

        public void Start(string bindIp, int listenPort, string targetHost, int targetPort, byte[] certData, string certPassword) {
            // One listener per instance: Start must not be called again until Stop has cleared the
            // listener.
            if (_listener != null)
                throw new InvalidOperationException("Server already running.");

            // Load certificate
            try {
                _cert = new X509Certificate2(certData, certPassword);
            }
            catch (Exception ex) {
                // Any load failure, such as a wrong password, becomes an ArgumentException
                // carrying only the original message.
                throw new ArgumentException("Certificate load failed: " + ex.Message);
            }

            _targetHost = targetHost;
            _targetPort = targetPort;
            _cts = new CancellationTokenSource();

            IPAddress ip = IPAddress.Parse(bindIp);
            _listener = new TcpListener(ip, listenPort);
            _listener.Start();
            // Reads back the bound port, so a listenPort of 0 reports the port the system actually
            // assigned.
            LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;

            Log($"SSL Tunnel started: {bindIp}:{LocalPort} -> {targetHost}:{targetPort}");
            Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop() {
            if (_cts != null) {
                _cts.Cancel();
                try { _listener.Stop(); } catch { }
                _listener = null;
                Log("SSL Tunnel stopped.");
            }
        }

        public void Dispose() { Stop(); }

        void Log(string msg) { if (OnLog != null) OnLog(msg); }
        void Error(string msg) { if (OnError != null) OnError(msg); }

        async Task AcceptLoopAsync(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                try {
                    Task<TcpClient> acceptTask = _listener.AcceptTcpClientAsync();
                    // Cancelling the token completes the never-ending delay, so WhenAny returns
                    // without a connection and the loop ends at its next check.
                    var completed = await Task.WhenAny(acceptTask, Task.Delay(Timeout.Infinite, token));
                    if (completed == acceptTask) {
                        var client = await acceptTask;
                        // Not awaited, so the loop goes straight back to accepting while this
                        // client is served.
                        _ = Task.Run(() => HandleClientAsync(client, token));
                    }
                }
                catch (ObjectDisposedException) { break; }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) {
                    Error("Accept loop error: " + ex.Message);
                    // The short pause keeps a repeating accept failure from spinning the loop.
                    await Task.Delay(100);
                }
            }
        }

        async Task HandleClientAsync(TcpClient tcpIn, CancellationToken token) {
            using (tcpIn) {
                try {
                    // Passing false means disposing the SslStream also closes the client's network
                    // stream.
                    SslStream sslStream = new SslStream(tcpIn.GetStream(), false);
                    try {
                        // No client certificate is requested, only TLS 1.2 is allowed and
                        // revocation is not checked.
                        var authTask = sslStream.AuthenticateAsServerAsync(_cert, false, SslProtocols.Tls12, false);
                        // If the 5-second delay wins, nothing is logged and the client is simply
                        // closed by the finally and using blocks.
                        var authCompleted = await Task.WhenAny(authTask, Task.Delay(5000, token));
                        if (authCompleted == authTask) {
                            await authTask;
                            TcpClient tcpOut = new TcpClient();
                            try {
                                var connectTask = tcpOut.ConnectAsync(_targetHost, _targetPort);
                                var connectCompleted = await Task.WhenAny(connectTask, Task.Delay(5000, token));
                                if (connectCompleted == connectTask)
                                {
                                    await connectTask;
                                    NetworkStream tcpStream = tcpOut.GetStream();
                                    try {
                                        // Two copies run at once, one in each direction, each with
                                        // an 81920-byte buffer.
                                        Task t1 = sslStream.CopyToAsync(tcpStream, 81920, token);
                                        Task t2 = tcpStream.CopyToAsync(sslStream, 81920, token);
                                        // Whichever direction finishes first ends the session; the
                                        // finally blocks then dispose both streams, which stops
                                        // the other copy.
                                        await Task.WhenAny(t1, t2);
                                    }
                                    finally { tcpStream.Dispose(); }
                                }
                                else {
                                    Error("Connect to backend timeout.");
                                }
                            }
                            finally { tcpOut.Dispose(); }
                        }
                    }
                    finally { sslStream.Dispose(); }
                }
                catch (IOException) {
                    // Silent fail for client abort
                }
                catch (Exception ex) {
                    // Only the message is reported; the stack trace is dropped.
                    Error(ex.Message);
                }
            }
        }
    }
}
