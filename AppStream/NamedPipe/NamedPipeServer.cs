using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppStream.ExtensionSso;
using AppStream.SessionManager;
using AppStream.SessionManager.Entity;
using log4net;
using Newtonsoft.Json.Linq;

namespace AppStream.NamedPipe
{
    /// <summary>
    /// The client's end of a per-session named pipe: receives the EUC SAML result URL, either from a second client
    /// instance started by the browser (<see cref="StartServer"/>) or from the extension SSO relay
    /// (<see cref="RunExtensionSsoAsync"/>). Events are raised on the caller's context.
    /// </summary>
    public class NamedPipeServer : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(NamedPipeServer));

        public enum ExtensionSsoOutcome
        {
            Connected,
            TimedOut,
            Error
        }

        private readonly NamedPipeServerStream _pipe;

        public event Action<string> MessageReceived;

        /// <summary>The reason the extension reported in an SsoError.</summary>
        public string ExtensionSsoErrorReason { get; private set; }

        /// <summary>Why the exchange with the relay failed, when it was not an SsoError.</summary>
        public string ExtensionFailureReason { get; private set; }

        public long? ReadyMilliseconds { get; private set; }

        public long? RelayConnectMilliseconds { get; private set; }

        /// <summary>
        /// The pipe name is derived from the session id so that NamedPipeClient.SendMessage finds
        /// it.
        /// </summary>
        public NamedPipeServer(string sessionId) : this(PipeNameFor(sessionId), false)
        {
        }

        private NamedPipeServer(string pipeName, bool forExtension)
        {
            Log.Info($"Creating {(forExtension ? "extension-mode " : "")}named pipe server.");
            // At most one server instance may exist for this name. Asynchronous is needed so that
            // WaitForConnectionAsync honours its cancellation token.
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        }

        /// <summary>
        /// Extension mode uses the pipe name it is given, not the session-derived one.
        /// </summary>
        public static NamedPipeServer CreateForExtension(string pipeName)
        {
            return new NamedPipeServer(pipeName, true);
        }

        /// <summary>Pipe name of the EUC SAML result for a session; <see cref="NamedPipeClient"/> sends to it.</summary>
        internal static string PipeNameFor(string sessionId)
        {
            return "appstream-saml-" + sessionId;
        }

        /// <summary>
        /// Waits for one client instance to connect and raises <see cref="MessageReceived"/> with the line it sends.
        /// </summary>
        public async Task StartServer()
        {
            Log.Info("Waiting for the EUC SAML result on the named pipe.");
            await _pipe.WaitForConnectionAsync();
            // Disposing the reader also closes the pipe, so each server handles a single message.
            using (StreamReader reader = new StreamReader(_pipe, Encoding.UTF8))
            {
                string message = await reader.ReadLineAsync();
                // ReadLineAsync returns null when the peer disconnects without writing. Null and
                // empty both end without raising MessageReceived.
                if (string.IsNullOrEmpty(message))
                {
                    Log.Warn("Named pipe closed without a message.");
                    return;
                }
                Log.Info("Received the EUC SAML result on the named pipe.");
                MessageReceived?.Invoke(message);
            }
        }

        /// <summary>
        /// Waits up to <paramref name="connectTimeout"/> for the relay, expects Ready, sends LoadSsoUrl with
        /// <paramref name="url"/>, then waits for the extension's SsoResult (raised as <see cref="MessageReceived"/>) or SsoError.
        /// </summary>
        public async Task<ExtensionSsoOutcome> RunExtensionSsoAsync(string url, string sessionId, TimeSpan connectTimeout)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            // Recorded before waiting for the relay, so the host is in place before any result URL
            // can be checked.
            RecordSsoHost(url, sessionId);

            // The timeout covers only the connection. The reads below use CancellationToken.None
            // and wait until the relay writes or disconnects.
            using (CancellationTokenSource connectCancellation = new CancellationTokenSource(connectTimeout))
            {
                try
                {
                    await _pipe.WaitForConnectionAsync(connectCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    ExtensionFailureReason = "relay_timeout";
                    return ExtensionSsoOutcome.TimedOut;
                }
            }
            // Counted from the start of this call, so it includes the time spent in RecordSsoHost.
            RelayConnectMilliseconds = elapsed.ElapsedMilliseconds;

            string ready = await ExtensionSsoFraming.ReadLineCappedAsync(_pipe, CancellationToken.None);
            // The relay's first line must be Ready. A null line means the relay closed the pipe.
            if (ExtensionSsoMessages.GetMessageType(ready, out _) != "Ready")
            {
                ExtensionFailureReason = ready == null ? "relay_closed" : "unexpected_message";
                return ExtensionSsoOutcome.Error;
            }
            ReadyMilliseconds = elapsed.ElapsedMilliseconds;

            // LoadSsoUrl is sent only after Ready has been received.
            ExtensionSsoFraming.WriteLine(_pipe, ExtensionSsoMessages.LoadSsoUrl(url));

            string result = await ExtensionSsoFraming.ReadLineCappedAsync(_pipe, CancellationToken.None);
            string kind = ExtensionSsoMessages.ValidateExtensionMessage(result);
            // Only SsoResult raises MessageReceived, with the message's url field. SsoError sets
            // ExtensionSsoErrorReason, and anything else sets ExtensionFailureReason.
            if (kind == "SsoResult")
            {
                MessageReceived?.Invoke(ExtensionSsoMessages.GetString(JObject.Parse(result), "url"));
                return ExtensionSsoOutcome.Connected;
            }
            if (kind == "SsoError")
            {
                ExtensionSsoErrorReason = ExtensionSsoMessages.GetString(JObject.Parse(result), "reason");
                return ExtensionSsoOutcome.Error;
            }
            ExtensionFailureReason = result == null ? "relay_closed" : "unexpected_message";
            return ExtensionSsoOutcome.Error;
        }

        /// <summary>The result URL is checked against the SSO host the sign-in was sent to.</summary>
        private static void RecordSsoHost(string url, string sessionId)
        {
            Session session = SamlSessionManager.GetInstance().CurrentSession;
            // The host is stored only when the current sign-in matches sessionId and the url is
            // absolute. Otherwise EucSsoHost is left unchanged.
            if (session != null && session.SessionId == sessionId && Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                session.EucSsoHost = uri.Host;
            }
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
