using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;

namespace AppStream.ExtensionSso
{
	/// <summary>
	/// The native messaging host that browsers launch: reads connect, waits for the client app on a per-session
	/// named pipe, and relays messages both ways until either side finishes or closes.
	/// </summary>
	public static class ExtensionSsoRelay
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ExtensionSsoRelay));

		/// <summary>
		/// How long waiting for the client's pipe may take.
		/// </summary>
		public static readonly TimeSpan DefaultPipeConnectTimeout = TimeSpan.FromMinutes(5);

		/// <summary>Exit codes of the relay process.</summary>
		public const int ExitOk = 0;
		/// <summary>Origin is not allowed, or the client pipe is not trusted.</summary>
		public const int ExitAccessDenied = 5;
		/// <summary>Malformed framing or an unexpected message.</summary>
		public const int ExitInvalidData = 13;
		/// <summary>The UseExtensionSso switch is off.</summary>
		public const int ExitNotSupported = 50;
		/// <summary>The connect request named an invalid session.</summary>
		public const int ExitInvalidParameter = 87;
		/// <summary>No client pipe within the pipe-connect timeout.</summary>
		public const int ExitTimeout = 1460;
		/// <summary>Unexpected internal failure.</summary>
		public const int ExitInternalError = 1359;

		/// <summary>
		/// Runs the relay against the given streams with the default timeout and the registry switch.
		/// </summary>
		public static int Run(string origin, Stream fromBrowser, Stream toBrowser)
		{
			return Run(origin, fromBrowser, toBrowser, DefaultPipeConnectTimeout, ExtensionSsoProtocol.IsSwitchOn);
		}

		internal static int Run(string origin, Stream fromBrowser, Stream toBrowser, TimeSpan pipeConnectTimeout, Func<bool> switchOn, string expectedPeerPath = null)
		{
			Stopwatch elapsed = Stopwatch.StartNew();
			Log.Info("Extension SSO relay started.");
			try
			{
				// Checked before the first read so a disallowed origin cannot keep the browser's port open.
				if (!ExtensionSsoProtocol.IsAllowedOrigin(origin))
				{
					Log.Error("Relay origin is not allowed; exiting.");
					return ExitAccessDenied;
				}

				// Checked before any frame is read, so with the switch off nothing from the
				// browser is consumed.
				if (!switchOn())
				{
					Log.Info("UseExtensionSso is off; relay exiting.");
					return ExitNotSupported;
				}

				string first = ExtensionSsoFraming.ReadFrame(fromBrowser);
				if (first == null)
				{
					// The browser closed the port without connecting: nothing to do.
					Log.Info("Browser closed the port before connect.");
					return ExitOk;
				}

				string type = ExtensionSsoMessages.GetMessageType(first, out JObject msg);
				string sessionId = ExtensionSsoMessages.GetString(msg, "sessionId");
				// The session id is validated here because it is spliced into the pipe name below.
				// A malformed id must never reach that name.
				if (type != "connect" || !ExtensionSsoProtocol.IsValidSessionId(sessionId))
				{
					Log.Error("First message was not a valid connect (" + (type != "connect" ? "wrong type" : "bad sessionId") + ").");
					ExtensionSsoFraming.WriteFrame(toBrowser, ExtensionSsoMessages.ErrorMessage("invalid_request"));
					return ExitInvalidParameter;
				}

				Log.Info("connect received for sessionId " + sessionId + " after " + elapsed.ElapsedMilliseconds + " ms; waiting for the client pipe.");

				// Keep reading from the extension while the pipe connects.
				Task<string> pendingFromExtension = Task.Run(() => ExtensionSsoFraming.ReadFrame(fromBrowser));
				// Observes a faulted read that nobody awaits, for example when the relay exits on
				// a timeout first. This keeps the exception from surfacing as an unobserved task
				// exception.
				pendingFromExtension.ContinueWith(
					t => { _ = t.Exception; },
					CancellationToken.None,
					TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
					TaskScheduler.Default);

				// CurrentUserOnly makes the connect fail unless the pipe server runs as this user.
				// That failure lands in the UnauthorizedAccessException handler below.
				using (NamedPipeClientStream clientPipe = new NamedPipeClientStream(
					".",
					ExtensionSsoProtocol.PipeNameFor(sessionId),
					PipeDirection.InOut,
					PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous))
				{
					using (CancellationTokenSource abortConnect = new CancellationTokenSource())
					{
						// The timeout is cast to int milliseconds; the default of 5 minutes gives
						// 300000. It must stay below int.MaxValue ms, about 24.8 days.
						Task connect = clientPipe.ConnectAsync((int)pipeConnectTimeout.TotalMilliseconds, abortConnect.Token);

						// Any extension message before Ready is an error, so either outcome resolves this wait.
						if (Task.WaitAny(new Task[] { connect, pendingFromExtension }) == 1)
						{
							// Cancel and then wait, so the connect task has finished before the
							// using block disposes the pipe.
							abortConnect.Cancel();
							try
							{
								connect.Wait();
							}
							catch (AggregateException)
							{
								// Cancellation raced the completion; the extension path is what resolved the wait.
							}
							string prematureResult;
							try
							{
								// Null means the browser closed the port. Any real frame here
								// arrived before Ready and is rejected.
								prematureResult = pendingFromExtension.GetAwaiter().GetResult();
							}
							catch (InvalidDataException e)
							{
								Log.Error("Bad native-messaging frame while waiting for the client pipe (" + FrameErrorCode(e) + "); relay exiting.");
								return ExitInvalidData;
							}
							if (prematureResult == null)
							{
								Log.Info("Browser closed the port while waiting for the client pipe (" + elapsed.ElapsedMilliseconds + " ms); relay exiting.");
								return ExitOk;
							}
							Log.Error("Extension sent a message before Ready; relay exiting.");
							return ExitInvalidData;
						}
						try
						{
							// GetResult rethrows the original exception rather than an
							// AggregateException, so the typed catches below can match.
							connect.GetAwaiter().GetResult();
						}
						catch (TimeoutException)
						{
							Log.Warn("No client pipe within " + pipeConnectTimeout.TotalSeconds + " s; relay exiting.");
							ExtensionSsoFraming.WriteFrame(toBrowser, ExtensionSsoMessages.ErrorMessage("internal_error"));
							return ExitTimeout;
						}
						catch (UnauthorizedAccessException)
						{
							// The name exists but is not ours or access is denied: refuse and unblock the browser with an error.
							Log.Error("Client pipe is not owned by the current user or denies access; relay exiting.");
							ExtensionSsoFraming.WriteFrame(toBrowser, ExtensionSsoMessages.ErrorMessage("internal_error"));
							return ExitAccessDenied;
						}

						string peerSummary;
						// A same-user process could still have created the pipe name. So after
						// connecting, the server process is checked too.
						if (!ExtensionSsoPeer.IsTrustedServer(clientPipe, out peerSummary, expectedPeerPath))
						{
							Log.Error("Client pipe is not owned by this executable (" + peerSummary + "); relay exiting.");
							ExtensionSsoFraming.WriteFrame(toBrowser, ExtensionSsoMessages.ErrorMessage("internal_error"));
							return ExitAccessDenied;
						}
						Log.Info("Connected to the client pipe after " + elapsed.ElapsedMilliseconds + " ms (" + peerSummary + ").");

						string ready = ExtensionSsoMessages.Message("Ready");
						// Ready goes to the client first, then to the extension. The extension is
						// only allowed to send results after it sees Ready.
						ExtensionSsoFraming.WriteLine(clientPipe, ready);
						ExtensionSsoFraming.WriteFrame(toBrowser, ready);
						Log.Info("Sent Ready to the client and the extension.");

						using (CancellationTokenSource cts = new CancellationTokenSource())
						{
							Task<int> clientToExtension = Task.Run(() => ForwardClientToExtension(clientPipe, toBrowser, cts.Token));
							// Hands over the read already in flight, so the first frame is neither
							// lost nor raced by a second read on the same stream.
							Task<int> extensionToClient = Task.Run(() => ForwardExtensionToClient(pendingFromExtension, fromBrowser, clientPipe));

							int done = Task.WaitAny(new Task[] { clientToExtension, extensionToClient });

							// Either side ends the relay.
							cts.Cancel();

							// The exit code comes from whichever direction finished first. The
							// other task's result is discarded.
							int exit = done == 0 ? clientToExtension.Result : extensionToClient.Result;
							Log.Info("Relay finished (" + (done == 0 ? "client" : "browser") + " side ended) after " + elapsed.ElapsedMilliseconds + " ms, exit " + exit + ".");
							return exit;
						}
					}
				}
			}
			catch (InvalidDataException e)
			{
				Log.Error("Bad native-messaging frame (" + FrameErrorCode(e) + "); relay exiting.");
				return ExitInvalidData;
			}
			catch (Exception e)
			{
				Log.Error("Relay failed (" + e.GetType().Name + "); relay exiting.");
				return ExitInternalError;
			}
		}

		/// <summary>Framing error id for logs: never the exception text, which can embed lengths or payload detail.</summary>
		internal static string FrameErrorCode(InvalidDataException e)
		{
			// Only these four fixed tokens pass through. Anything else is logged as bad_frame.
			return e.Message == "truncated_header" || e.Message == "truncated_payload" || e.Message == "frame_size" || e.Message == "line_size" ? e.Message : "bad_frame";
		}

		/// <summary>
		/// Client pipe → extension port. The only output the client may send is LoadSsoUrl; anything else is
		/// rejected rather than forwarded.
		/// </summary>
		private static async Task<int> ForwardClientToExtension(Stream clientPipe, Stream toBrowser, CancellationToken token)
		{
			try
			{
				while (true)
				{
					// Null means the client closed the pipe cleanly, which ends this direction
					// with ExitOk.
					string line = await ExtensionSsoFraming.ReadLineCappedAsync(clientPipe, token).ConfigureAwait(false);
					if (line == null)
					{
						return ExitOk;
					}
					// Each line is validated before forwarding. A single bad line stops the relay
					// rather than being skipped.
					if (!ExtensionSsoMessages.IsValidClientMessage(line))
					{
						Log.Error("Client sent a message that is not a valid LoadSsoUrl; relay exiting.");
						return ExitInvalidData;
					}
					ExtensionSsoFraming.WriteFrame(toBrowser, line);
					Log.Info("Forwarded LoadSsoUrl to the extension (" + line.Length + " chars).");
				}
			}
			catch (OperationCanceledException)
			{
				return ExitOk;
			}
			catch (InvalidDataException e)
			{
				Log.Error("Bad client message (" + FrameErrorCode(e) + "); relay exiting.");
				return ExitInvalidData;
			}
			catch (IOException)
			{
				// The client closed the pipe.
				return ExitOk;
			}
			catch (Exception e)
			{
				Log.Error("Client-to-extension relay failed (" + e.GetType().Name + ").");
				return ExitInternalError;
			}
		}

		/// <summary>Extension port → client pipe; only the two result types may pass.</summary>
		private static int ForwardExtensionToClient(Task<string> pendingFirst, Stream fromBrowser, Stream clientPipe)
		{
			try
			{
				bool first = true;
				while (true)
				{
					// Only the first iteration uses the read started before the pipe connected.
					// Later frames are read directly.
					string line = first ? pendingFirst.GetAwaiter().GetResult() : ExtensionSsoFraming.ReadFrame(fromBrowser);
					first = false;
					if (line == null)
					{
						return ExitOk;
					}
					string kind = ExtensionSsoMessages.ValidateExtensionMessage(line);
					if (kind == null)
					{
						Log.Error("Extension sent a message that is not a valid SsoResult/SsoError; relay exiting.");
						return ExitInvalidData;
					}
					ExtensionSsoFraming.WriteLine(clientPipe, line);
					// Parsed again only to log the reason of an SsoError. The line was already
					// validated above.
					string detail = kind == "SsoError" ? ", reason " + ExtensionSsoMessages.GetString(JObject.Parse(line), "reason") : "";
					Log.Info("Forwarded " + kind + " to the client (" + line.Length + " chars" + detail + ").");
				}
			}
			catch (InvalidDataException e)
			{
				Log.Error("Bad native-messaging frame (" + FrameErrorCode(e) + "); relay exiting.");
				return ExitInvalidData;
			}
			catch (IOException)
			{
				// Browser closed the port.
				return ExitOk;
			}
			catch (Exception e)
			{
				Log.Error("Extension-to-client relay failed (" + e.GetType().Name + ").");
				return ExitInternalError;
			}
		}
	}
}
