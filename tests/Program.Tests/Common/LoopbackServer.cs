/*
 * Gives tests an HTTP endpoint on an ephemeral loopback port. The constructor starts the listener
 * and an accept loop that serves each connection on its own task. Each task reads the headers byte
 * by byte, reads the body by Content-Length and records the request. It then asks the handler for
 * a response, writes it and closes. A one-minute token and Dispose both stop the listener, which
 * ends the loop. Static helpers create and remove a trusted certificate for TLS and produce a URL
 * with nothing listening on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Program.Tests.Common
{
    /// <summary>A minimal HTTP/1.1 server on 127.0.0.1 (plain or TLS), one request per connection, stopped on Dispose or after a minute.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Method and Target are the first two space-separated parts of the request line; Body
        /// holds exactly Content-Length bytes.
        /// </summary>
        internal sealed record Request(string Method, string Target, byte[] Body);

        /// <summary>
        /// A null Body is sent as an empty body.
        /// </summary>
        internal sealed record Response(int Status, byte[] Body = null, string ContentType = "application/octet-stream");

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back through LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The one-minute timeout stops the server even if a test never disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        private readonly Func<Request, Response> _handler;
        private readonly X509Certificate2 _certificate;

        /// <summary>
        /// Filled by serving tasks on other threads, hence the concurrent queue. Each request is
        /// recorded before the handler runs, so a throwing handler still leaves a record.
        /// </summary>
        public ConcurrentQueue<Request> Requests { get; } = new ConcurrentQueue<Request>();

        public LoopbackServer(Func<Request, Response> handler, X509Certificate2 certificate = null)
        {
            _handler = handler;
            _certificate = certificate;
            _listener.Start();
            _cts.Token.Register(() => _listener.Stop());
            // The loop is started but not awaited; it ends when accepting throws.
            _ = AcceptLoop();
        }

        public string BaseUrl => $"{(_certificate != null ? "https" : "http")}://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

        /// <summary>A loopback URL on which nothing listens.</summary>
        public static string ClosedUrl()
        {
            // Binds a free port and releases it at once, so nothing is listening on it when the
            // URL is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"https://127.0.0.1:{port}";
        }

        /// <summary>A self-signed certificate for 127.0.0.1, trusted through the current user's Root store until disposed.</summary>
        public static X509Certificate2 CreateTrustedCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            // Valid from one day before creation to one day after.
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The store gets a copy loaded from the raw certificate bytes, which carry no private
            // key; the returned object keeps its key for TLS. Callers pass it to Untrust when
            // done, as SilentUpdateTests does in finally.
            store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            return certificate;
        }

        public static void Untrust(X509Certificate2 certificate)
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Removes the matching certificate from the current user's Root store.
            store.Remove(certificate);
        }

        private async Task AcceptLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // Any failure here, including cancellation or a stopped listener, ends the
                    // loop.
                    client = await _listener.AcceptTcpClientAsync(_cts.Token);
                }
                catch (Exception)
                {
                    return;
                }
                // Each client is served without waiting, so connections can overlap.
                _ = Serve(client);
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        // With a certificate, the connection is wrapped in TLS before anything is
                        // read.
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(_certificate);
                        stream = ssl;
                    }

                    var head = new List<byte>();
                    var one = new byte[1];
                    // Reads one byte at a time until the blank line that ends the headers, so no
                    // body bytes are read early. If the connection closes before that, the request
                    // ends silently.
                    while (head.Count < 4 || !(head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
                    {
                        if (await stream.ReadAsync(one, _cts.Token) == 0) return;
                        head.Add(one[0]);
                    }
                    var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
                    var requestLine = lines[0].Split(' ');
                    var length = 0;
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            // 15 is the length of "Content-Length:". Without the header the body
                            // is empty, and if the header repeats, the last one wins.
                            length = int.Parse(line.Substring(15).Trim());
                        }
                    }
                    var body = new byte[length];
                    // Waits for the full body; a connection closing early throws, and the
                    // exception is swallowed below.
                    await stream.ReadExactlyAsync(body, _cts.Token);

                    var request = new Request(requestLine[0], requestLine[1], body);
                    Requests.Enqueue(request);
                    var response = _handler(request);
                    var responseBody = response.Body ?? Array.Empty<byte>();
                    // The reason phrase is always X, and Connection: close matches the one request
                    // per connection.
                    var header = $"HTTP/1.1 {response.Status} X\r\nContent-Type: {response.ContentType}\r\nContent-Length: {responseBody.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(header), _cts.Token);
                    // HEAD responses announce the body's Content-Length but send no body, as HTTP
                    // requires.
                    if (request.Method != "HEAD")
                    {
                        await stream.WriteAsync(responseBody, _cts.Token);
                    }
                    await stream.FlushAsync(_cts.Token);
                }
                catch (Exception)
                {
                    // The client went away or the server stopped.
                }
            }
        }

        public void Dispose()
        {
            // Cancelling ends any waits on the token, and stopping the listener makes a pending
            // accept fail, which ends the loop.
            _cts.Cancel();
            _listener.Stop();
        }
    }
}
