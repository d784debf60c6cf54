/*
 * Runs a minimal HTTP server for the tests. Each request is read in full, recorded in Calls in
 * arrival order, passed to the handler the test supplies, and answered with the handler's status,
 * body and optional Set-Cookie. The constructor picks a free loopback port, starts HttpListener on
 * it and starts the Serve loop without awaiting it. The loop ends when the listener is closed,
 * either by Dispose or by the one-minute timer. AppStreamStaticState names the xUnit collection
 * whose tests run one at a time, and a module initializer moves the application data folder on
 * non-Windows systems.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Program.Tests.AppStream
{
    /// <summary>An HTTP server on 127.0.0.1 standing in for the portal, the insights API and S3; it stops on Dispose or after a minute.</summary>
    internal sealed class PortalServer : IDisposable
    {
        /// <summary>
        /// Headers is the request's own collection, kept so tests can assert on it after the
        /// request has been answered.
        /// </summary>
        internal sealed record Call(string Method, string Path, string Query, NameValueCollection Headers, string ContentType, string Body);

        internal sealed record Reply(int Status, string Body = "", string SetCookie = null);

        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<Call, Reply> _handler;
        private readonly Timer _stopTimer;

        /// <summary>
        /// A concurrent queue is used because Serve adds calls from its continuation while the test
        /// thread reads them.
        /// </summary>
        public ConcurrentQueue<Call> Calls { get; } = new ConcurrentQueue<Call>();

        public string BaseUrl { get; }

        public PortalServer(Func<Call, Reply> handler)
        {
            _handler = handler;
            // Binding to port 0 makes the system choose a free port; the probe is released and the
            // same port is given to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // A one-shot timer: it calls Dispose once after a minute and never repeats.
            _stopTimer = new Timer(_ => Dispose(), null, TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
            // The task is discarded; the loop runs in the background and handles its own
            // exceptions.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }

                    var call = new Call(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Url.Query,
                        context.Request.Headers, context.Request.ContentType, body);
                    // The call is recorded before the handler runs, so it appears in Calls even
                    // when the handler throws.
                    Calls.Enqueue(call);
                    var reply = _handler(call);
                    context.Response.StatusCode = reply.Status;
                    if (reply.SetCookie != null)
                    {
                        context.Response.Headers.Add("Set-Cookie", reply.SetCookie);
                    }
                    var bytes = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
                    context.Response.ContentType = "application/json";
                    // The length is the UTF-8 byte count of the body, not its character count.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // If the handler or the write fails, the connection is dropped rather than
                    // answered, and the client sees a transport error.
                    context.Response.Abort();
                }
            }
        }

        public void Dispose()
        {
            _stopTimer?.Dispose();
            try
            {
                // Both the timer and the test may call Dispose; a second close is absorbed here.
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>Tests that share AppStream's static state (cookie jar, current streaming request, log4net) run one at a time.</summary>
    [CollectionDefinition(Name)]
    public sealed class AppStreamStaticState
    {
        /// <summary>
        /// Test classes marked with a Collection attribute of this name form one collection, which
        /// xUnit runs sequentially.
        /// </summary>
        public const string Name = "AppStream static state";
    }

    internal static class AppStreamTestEnvironment
    {
        /// <summary>
        /// AppStream's static initializers write the client id and preferences under LocalApplicationData:
        /// on Linux that follows XDG_DATA_HOME, which is pointed at a temporary folder for the test run.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryLocalApplicationData()
        {
            // Windows keeps its usual folder. Elsewhere the folder name includes the process id,
            // so separate test runs do not share it.
            if (!OperatingSystem.IsWindows())
            {
                var dataHome = Path.Combine(Path.GetTempPath(), "program-tests-" + Environment.ProcessId, "share");
                Directory.CreateDirectory(dataHome);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }
    }
}
