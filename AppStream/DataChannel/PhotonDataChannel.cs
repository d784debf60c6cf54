/*
 * Sends client requests to the host as Thrift JSON over a custom component channel and matches the
 * host's replies back to them by request id. Host messages that are not replies go to public
 * delegate fields instead. Each request method builds a ClientMessage.
 * SendMessageAndWaitForResponse then serializes it, registers an AutoResetEvent under its request
 * id, sends it and blocks. OnDataReceived decodes the reply, and ProcessRequestResponse stores it
 * and signals that event. The two request maps are shared between the sending thread and the
 * receive callback, each under its own lock, and wherever both locks are held the wait-event lock
 * is taken first. When the channel closes, a new transport from the factory replaces the old one
 * and the handlers are moved over to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using DcvWpf;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using Thrift.Transport.Client;
using Photon.DataChannel.Messages;
using AppStream.Log;

namespace AppStream.DataChannel
{
    /// <summary>
    /// Single shared channel object holding one transport at a time. Request methods block their
    /// caller until the matching reply arrives or the timeout passes, and host-initiated messages
    /// are raised through the public delegate fields.
    /// </summary>
    public class PhotonDataChannel : IPhotonDataChannelOperations
    {
        /// <summary>
        /// The name of the custom component used to send data from client to host.
        /// This should match what's in bouncer/src/main/config/server.yml
        /// </summary>
        private const string PhotonMessageChannelName = "PhotonMessageChannel";

        /// <summary>
        /// Request timeout for the photon data channel. Just to be conservative based on initial testing.
        /// This should less than app timeout.
        /// </summary>
        private const int RequestTimeoutInMillis = 20000;

        /// <summary>
        /// Request timeout for the photon data channel used for smart card communications. We expect the 
        /// user to physically touch their smart card reader at some point in this period. Expectation 
        /// is the user will interact with the smart card within this window.
        /// 
        /// This should less than app timeout.
        /// </summary>
        private const int SmartCardRequestTimeoutInMillis = 60000;

        /// <summary>
        /// Request timeout for the photon data channel used during certificate auth.
        /// </summary>
        private const int CertificateAuthRequestTimeoutInMillis = 60000;

        /// <summary>
        /// Wait of 180000 ms (three minutes), used only by Logon; it is the longest wait any
        /// request in this class uses.
        /// </summary>
        private const int LogonRequestTimeoutInMillis = 180000;

        /// <summary>
        /// Timeout used for serializing Thrift messages
        /// </summary>
        private const int SerializationTimeoutInSeconds = 10;

        /// <summary>
        /// Fixed at construction; it is the fallback wait in SendMessageAndWaitForResponse when a
        /// request passes no timeout of its own.
        /// </summary>
        private readonly int _requestTimeoutInMillis;
        /// <summary>
        /// Kept after construction because OnChannelClosed calls it again to build each replacement
        /// transport.
        /// </summary>
        private readonly IPhotonDataChannelTransportFactory _transportFactory;
        /// <summary>
        /// Not readonly because OnChannelClosed swaps it; each send goes through whichever
        /// transport is current when SendMessageAsync is reached.
        /// </summary>
        private IPhotonDataChannelTransport _transport;

        private static readonly ILog Log =
            LogManager.GetLogger(typeof(PhotonDataChannel));
        /// <summary>
        /// Created lazily by GetInstance and never reassigned afterwards.
        /// </summary>
        private static PhotonDataChannel _instance;
        /// <summary>
        /// Guards both singleton creation in GetInstance and the transport swap in OnChannelClosed,
        /// so these two never run at the same time.
        /// </summary>
        private static readonly object InstanceCreationLock = new object();

        /// <summary>
        /// Returns the component of the current transport, so after a channel reset it yields a
        /// different object; a reference taken earlier still points at the detached component.
        /// </summary>
        public CustomComponent DataChannel
        {
            get { return _transport.Component; }
        }

        /// <summary>
        /// Event fired when a <see cref="NotificationMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<NotificationMessage> NotificationReceived;

        /// <summary>
        /// Event fired when a <see cref="RequestDisplayLogonFormMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<RequestDisplayLogonFormMessage> RequestDisplayLogonFormReceived;

        /// <summary>
        /// Event fired when a <see cref="LogonResultMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<LogonResultMessage> LogonResultReceived;

        /// <summary>
        /// Event fired when a <see cref="AddApplicationsMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<AddApplicationsMessage> AddApplicationsReceived;

        /// <summary>
        /// Event fired when a <see cref="RemoveApplicationsMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<RemoveApplicationsMessage> RemoveApplicationsReceived;

        /// <summary>
        /// Event fired when a <see cref="ClearApplicationsMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<ClearApplicationsMessage> ClearApplicationsReceived;

        /// <summary>
        /// Event fired when a <see cref="NotifyUserProfileLoadStatusMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<NotifyUserProfileLoadStatusMessage> NotifyUserProfileLoadStatusReceived;

        /// <summary>
        /// Event fired when a <see cref="NotifyAppsDeploymentStatusMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<NotifyAppsDeploymentStatusMessage> NotifyAppsDeploymentStatusReceived;

        /// <summary>
        /// Event fired when a <see cref="NotifyLifecycleHookStatusMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<NotifyLifecycleHookStatusMessage> NotifyLifecycleHookStatusReceived;

        /// <summary>
        /// Event fired when a <see cref="NotifyAppBlockStatusMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<NotifyAppBlockStatusMessage> NotifyAppBlockStatusReceived;

        /// <summary>
        /// Event fired when a <see cref="GetUserLogonCertificateMessage"/> message
        /// is received by the custom component from the host.
        /// </summary>
        public Action<GetUserLogonCertificateMessage> GetUserLogonCertificateReceived;

        /// <summary>
        /// Event fired when data channel is opened
        /// </summary>
        public Action DataChannelOpened;

        /// <summary>
        /// The lock makes concurrent first calls build exactly one instance. That first call also
        /// runs the private constructor, which creates the default factory and attaches its first
        /// transport.
        /// </summary>
        public static PhotonDataChannel GetInstance()
        {
            lock (InstanceCreationLock)
            {
                return _instance ?? (_instance = new PhotonDataChannel());
            }
        }

        /// <summary>
        /// Production path: uses the real CustomComponent-backed factory and the default 20 s
        /// request timeout.
        /// </summary>
        private PhotonDataChannel() : this(new PhotonDataChannelTransportFactory())
        {
        }

        /// <summary>
        /// Map to keep a track of Wait Events that are used for synchronization of request/response calls.
        /// </summary>
        private readonly Dictionary<string, AutoResetEvent> _requestResponseWaitEvents = new Dictionary<string, AutoResetEvent>();

        /// <summary>
        /// Lock for accessing <see cref="_requestResponseWaitEvents"/> since this could be modified from two threads.
        /// </summary>
        private readonly object _requestResponseWaitEventsLock = new object();

        /// <summary>
        /// Map to keep a track of responses for corresponding request id. 
        /// This could be cleared upon getting response for a particular request id.
        /// </summary>
        private readonly Dictionary<string, ServerMessage> _requestResponses = new Dictionary<string, ServerMessage>();

        /// <summary>
        /// Lock for accessing <see cref="_requestResponses"/> since this could be modified from two threads.
        /// </summary>
        private readonly object _requestResponsesLock = new object();

        /// <summary>
        /// Accepts any transport factory and timeout. A null factory throws ArgumentNullException,
        /// and a factory that returns null makes AttachTransport throw InvalidOperationException.
        /// The request maps are field initializers, so they exist before the transport is attached
        /// and can receive messages.
        /// </summary>
        internal PhotonDataChannel(
            IPhotonDataChannelTransportFactory transportFactory,
            int requestTimeoutInMillis = RequestTimeoutInMillis)
        {
            _transportFactory = transportFactory ??
                throw new ArgumentNullException(nameof(transportFactory));
            _requestTimeoutInMillis = requestTimeoutInMillis;

            AttachTransport(_transportFactory.Create());
        }

        /// <summary>
        /// Each call uses a fresh GUID as its request id and the default timeout. A reply of the
        /// wrong type raises InternalException, and no reply in time raises TimeoutException from
        /// SendMessageAndWaitForResponse.
        /// </summary>
        public async Task<LaunchAppMessage> LaunchApp(LaunchAppRequest req)
        {
            Log.Info("Sending LaunchApp Request to DataChannel");
            var launchAppRequest = new ClientMessage
            {
                MessageType = ClientMessageType.LaunchApp,
                RequestId = Guid.NewGuid().ToString(),
                LaunchAppReq = req
            };
            var response = await SendMessageAndWaitForResponse(launchAppRequest);

            // OnDataReceived routes replies only by request id, so a reply of another listed
            // response type that carries this id would reach here and be rejected by this check.
            if (response.MessageType != ServerMessageType.LaunchAppResp)
            {
                Log.Error($"LaunchApp received unexpected response type: {response.MessageType}");
                throw new InternalException("An error occurred in getting the response.");
            }

            return response.LaunchAppMessage;
        }

        /// <summary>
        /// Wrapped in its own metric call named after req.Type, for example
        /// "PhotonDataChannel.SetStorageOAuthCredentials.&lt;Type&gt;", on top of the
        /// per-message-type metric in SendMessageAndWaitForResponse. A null req throws while that
        /// name is built, before anything is sent.
        /// </summary>
        public async Task<SetStorageOAuthCredentialsMessage> SetStorageOAuthCredentials(SetStorageOAuthCredentialsRequest req)
        {
            return await AppStreamMetricHandler.Instrument(async () =>
            {
                var launchAppRequest = new ClientMessage
                {
                    MessageType = ClientMessageType.SetStorageOAuthCredentials,
                    RequestId = Guid.NewGuid().ToString(),
                    SetStorageOAuthCredentialsReq = req
                };
                var response = await SendMessageAndWaitForResponse(launchAppRequest);

                if (response.MessageType != ServerMessageType.SetStorageOAuthCredentialsResp)
                {
                    Log.Error($"SetStorageOAuthCredentials received unexpected response type: {response.MessageType}");
                    throw new InternalException("An error occurred in getting the response.");
                }

                return response.SetStorageOAuthCredentialsMessage;
            }, $"PhotonDataChannel.SetStorageOAuthCredentials.{req.Type}");
        }

        /// <summary>
        /// Same request pattern as LaunchApp without the initial log line: a fresh GUID id, the
        /// default timeout, and InternalException for a wrong reply type.
        /// </summary>
        public async Task<SetS3DriveInformationMessage> SetS3DriveInformation(SetS3DriveInformationRequest req)
        {
            var launchAppRequest = new ClientMessage
            {
                MessageType = ClientMessageType.SetS3DriveInformation,
                RequestId = Guid.NewGuid().ToString(),
                SetS3DriveInformationReq = req
            };
            var response = await SendMessageAndWaitForResponse(launchAppRequest);

            if (response.MessageType != ServerMessageType.SetS3DriveInformationResp)
            {
                Log.Error($"SetS3DriveInformation received unexpected response type: {response.MessageType}");
                throw new InternalException("An error occurred in getting the response.");
            }

            return response.SetS3DriveInformationMessage;
        }

        /// <summary>
        /// Uses the three-minute logon timeout, so a caller can stay blocked for up to 180000 ms
        /// before a TimeoutException.
        /// </summary>
        public async Task<LogonMessage> Logon(LogonRequest req)
        {
            var launchAppRequest = new ClientMessage
            {
                MessageType = ClientMessageType.LogonReq,
                RequestId = Guid.NewGuid().ToString(),
                LogonReq = req
            };
            var response = await SendMessageAndWaitForResponse(launchAppRequest, LogonRequestTimeoutInMillis);

            if (response.MessageType != ServerMessageType.LogonResp)
            {
                Log.Error($"Logon received unexpected response type: {response.MessageType}");
                throw new InternalException("An error occurred in getting the response.");
            }

            return response.LogonMessage;
        }

        /// <summary>
        /// Reuses the request id carried in req instead of generating one, so the wait is
        /// registered under that id. If another wait with the same id is still registered, the Add
        /// in SendMessageAndWaitForResponse throws ArgumentException.
        /// </summary>
        public async Task<GetUserLogonCertificateMessage> SendGetUserLogonCertificateResponse(GetUserLogonCertificateResponse req)
        {
            Log.Info("Sending GetUserLogonCertificateResponse.");
                
            var msg = new ClientMessage
            {
                MessageType = ClientMessageType.GetUserLogonCertificateResp,
                RequestId = req.RequestId,
                GetUserLogonCertificateResponse = req
            };

            var response = await SendMessageAndWaitForResponse(msg, CertificateAuthRequestTimeoutInMillis);

            // Unlike the other request methods, a wrong reply type is only logged; execution falls
            // through and returns the GetUserLogonCertificateMessage field of whatever reply
            // arrived.
            if (response.MessageType != ServerMessageType.GetUserLogonCertificates)
            {
                Log.Error("Unexpected response message type for request '" + msg.RequestId + "'");

                // A Notification reply with this id has its text logged to help explain the
                // mismatch.
                if (response.MessageType == ServerMessageType.Notification)
                {
                    Log.Error("Received Notification server message: " + response.NotificationMessage?.Message);
                }
            }

            return response.GetUserLogonCertificateMessage;
        }

        /// <summary>
        /// Waits up to 60 s for a LogonResp. A different reply type throws InternalException
        /// without the error log line the other request methods write.
        /// </summary>
        public async Task<LogonMessage> SmartCardLogon(SmartCardLogonRequest req)
        {
            var smartCardLogonRequest = new ClientMessage
            {
                MessageType = ClientMessageType.SmartCardLogonReq,
                RequestId = Guid.NewGuid().ToString(),
                SmartCardLogonRequest = req
            };

            var response = await SendMessageAndWaitForResponse(smartCardLogonRequest, SmartCardRequestTimeoutInMillis);

            if (response.MessageType != ServerMessageType.LogonResp)
            {
                throw new InternalException("An error occurred in getting the response.");
            }

            return response.LogonMessage;
        }

        /// <summary>
        /// Standard request pattern with a fresh GUID id and the default timeout; only a
        /// SwitchUserResp is accepted.
        /// </summary>
        public async Task<SwitchUserMessage> SwitchUser(SwitchUserRequest req)
        {
            var switchUserRequest = new ClientMessage
            {
                MessageType = ClientMessageType.SwitchUserReq,
                RequestId = Guid.NewGuid().ToString(),
                SwitchUserReq = req
            };
            var response = await SendMessageAndWaitForResponse(switchUserRequest);

            if (response.MessageType != ServerMessageType.SwitchUserResp)
            {
                Log.Error($"SwitchUser received unexpected response type: {response.MessageType}");
                throw new InternalException("An error occurred in getting the response.");
            }

            return response.SwitchUserMessage;
        } 

        /// <summary>
        /// The expected reply type is ServerMessageType.SetRegionalSettings, with no Resp suffix;
        /// OnDataReceived routes that same value by request id.
        /// </summary>
        public async Task<SetRegionalSettingsMessage> SetRegionalSettings(SetRegionalSettingsRequest req)
        {
            var setRegionalSettingsRequest = new ClientMessage
            {
                MessageType = ClientMessageType.SetRegionalSettings,
                RequestId = Guid.NewGuid().ToString(),
                SetRegionalSettingsRequest = req
            };

            var response = await SendMessageAndWaitForResponse(setRegionalSettingsRequest);

            if (response.MessageType != ServerMessageType.SetRegionalSettings)
            {
                Log.Error($"SetRegionalSettings received unexpected response type: {response.MessageType}");
                throw new InternalException("An error occurred in getting the response.");
            }

            return response.SetRegionalSettingsMessage;
        }

        /// <summary>
        /// Like SetRegionalSettings, the reply type shares the request's name; it must match the
        /// GetSupportedRegionalSettings case in OnDataReceived for the reply to be routed here.
        /// </summary>
        public async Task<GetSupportedRegionalSettingsMessage> GetSupportedRegionalSettings(GetSupportedRegionalSettingsRequest req)
        {
            var getSupportedRegionalSettingsRequest = new ClientMessage
            {
                MessageType = ClientMessageType.GetSupportedRegionalSettings,
                RequestId = Guid.NewGuid().ToString(),
                GetSupportedRegionalSettingsRequest = req
            };

            var response = await SendMessageAndWaitForResponse(getSupportedRegionalSettingsRequest);

            if (response.MessageType != ServerMessageType.GetSupportedRegionalSettings)
            {
                Log.Error($"GetSupportedRegionalSettings received unexpected response type: {response.MessageType}");
                throw new InternalException("An error occurred in getting the response.");
            }

            return response.GetSupportedRegionalSettingsMessage;
        }

        /// <summary>
        /// Core request/response path: serialize, register a wait event, send, block, then take and
        /// remove the stored reply. The wait lasts requestTimeout milliseconds, or
        /// _requestTimeoutInMillis when it is null. The whole call is measured under the metric
        /// name "PhotonDataChannel.&lt;MessageType&gt;".
        /// </summary>
        private async Task<ServerMessage> SendMessageAndWaitForResponse(ClientMessage message, int? requestTimeout = null)
        {
            Log.Info($"Sending message with MessageType: {message.MessageType}, RequestId: {message.RequestId}");
            return await AppStreamMetricHandler.Instrument(async () =>
            {
                // Created unsignalled; only ProcessRequestResponse calls Set on it, after storing
                // the reply for this request id.
                var waitEvent = new AutoResetEvent(false);
                // Replaced once serialization succeeds; if serialization throws, the exception
                // leaves before the wait is registered, so there is nothing to clean up.
                var buffer = Array.Empty<byte>();
                    
                // A single MemoryStream serves as both the input and output of the stream
                // transport; only the output side is written, in Thrift JSON form.
                using (var outputBuffer = new MemoryStream())
                using (var transport = new TStreamTransport(outputBuffer, outputBuffer, new TConfiguration()))
                using (var outputProtocol = new TJsonProtocol(transport))
                {
                    try
                    {
                        // Thrift, typically, would use a timeout value associated with a Thrift Client, but since we have singleton of PhotonDataChannel class to send/receive Thrift messages from DCV Host - Client's photon custom component, we may not be able to have a Thrift Client.
                        // We may be able to do this after we propose a change to Thrift package to make TJsonProtocol constructors to be public so that we can initialize with TJsonProtocol implementation and start using the Thrift Client.
                        using (var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(SerializationTimeoutInSeconds)))
                        {
                            // Blocks on the asynchronous write, bounded by the 10 s token; a fault
                            // from WriteAsync surfaces from Wait wrapped in an AggregateException.
                            message.WriteAsync(outputProtocol, tokenSource.Token).Wait(tokenSource.Token);
                        }

                        // Captured inside the try so the serialized bytes are taken before the
                        // finally block closes the transport.
                        buffer = outputBuffer.ToArray();
                    }
                    finally
                    {
                        transport.Close();
                    }
                }

                // The wait must be registered before sending. Otherwise a fast reply could reach
                // ProcessRequestResponse, find no event, and be dropped with a "No event to
                // signal" log.
                try
                {
                    lock (_requestResponseWaitEventsLock)
                    {
                        // Dictionary.Add throws ArgumentException for an id that is already
                        // registered; fresh GUIDs avoid this, but caller-supplied ids do not.
                        _requestResponseWaitEvents.Add(message.RequestId, waitEvent);
                    }

                    // Sent with no cancellation, so the request timeout covers only the wait for
                    // the reply and starts once the send completes.
                    await _transport
                        .SendMessageAsync(buffer, CancellationToken.None);

                    // WaitOne blocks the current thread for the full timeout if nothing arrives,
                    // for example 180000 ms for Logon. It returns true only when
                    // ProcessRequestResponse has set this event.
                    if (waitEvent.WaitOne(requestTimeout ?? _requestTimeoutInMillis))
                    {
                        lock (_requestResponsesLock)
                        {
                            // The reply is removed as it is taken, so each stored reply is handed
                            // out once and the response map does not keep answered entries.
                            if (_requestResponses.TryGetValue(message.RequestId, out var response))
                            {
                                _requestResponses.Remove(message.RequestId);
                                return response;
                            }

                            // Reached when the event was signalled but no reply is stored under
                            // this id; it is reported as InternalException rather than a timeout.
                            Log.Error("An error occurred in getting response for RequestId: " +
                                      message.RequestId);
                            throw new InternalException("An error occurred in getting the response");
                        }
                    }

                    // After a timeout the finally block unregisters the id, so a reply that
                    // arrives later finds no event and is only logged.
                    Log.Error("RequestId: " + message.RequestId +
                              " timed out");
                    throw new TimeoutException("Timedout waiting for response.");
                }
                finally
                {
                    // Runs on every exit (reply, timeout or exception), so a finished request
                    // never leaves a wait event registered.
                    lock (_requestResponseWaitEventsLock)
                    {
                        _requestResponseWaitEvents.Remove(message.RequestId);
                    }
                }
            }, $"PhotonDataChannel.{message.MessageType}");

            
        }

        /// <summary>
        /// Raised synchronously on the transport's event thread, unlike the message delegates,
        /// which run on thread-pool tasks.
        /// </summary>
        private void OnChannelOpened()
        {
            Log.Info("Photon Data Channel Opened");
            DataChannelOpened?.Invoke();
        }

        /// <summary>
        /// Replaces the closed transport with a fresh one under InstanceCreationLock, so resets
        /// cannot interleave with each other or with singleton creation. Requests already waiting
        /// are not cancelled; they still complete if a reply with their id arrives on the new
        /// transport, otherwise they time out.
        /// </summary>
        private void OnChannelClosed()
        {
            Log.Info("Photon Data Channel Closed.");
            lock (InstanceCreationLock)
            {
                Log.Info("Reset the custom component " + PhotonMessageChannelName);
                // The replacement is created before anything is detached, so if the factory
                // returns null the exception leaves the old transport still attached.
                var replacementTransport = _transportFactory.Create() ??
                    throw new InvalidOperationException(
                        "The Photon data channel transport factory returned null.");

                // Detaching first means the old transport's later events, including another
                // Closed, no longer reach this instance.
                DetachTransport(_transport);
                AttachTransport(replacementTransport);
            }
        }

        /// <summary>
        /// Shared by the constructor and OnChannelClosed: it rejects a null transport, then
        /// subscribes the three handlers that DetachTransport later removes.
        /// </summary>
        private void AttachTransport(IPhotonDataChannelTransport transport)
        {
            _transport = transport ??
                throw new InvalidOperationException(
                    "The Photon data channel transport factory returned null.");

            _transport.MessageReceived += OnDataReceived;
            _transport.Opened += OnChannelOpened;
            _transport.Closed += OnChannelClosed;
        }

        /// <summary>
        /// Removal works because delegates built from the same instance method on the same object
        /// compare equal to those added in AttachTransport.
        /// </summary>
        private void DetachTransport(IPhotonDataChannelTransport transport)
        {
            transport.MessageReceived -= OnDataReceived;
            transport.Opened -= OnChannelOpened;
            transport.Closed -= OnChannelClosed;
        }

        /// <summary>
        /// Runs on the transport's receive callback. Replies are routed synchronously by request
        /// id. Host-initiated messages are each handed to a thread-pool task, so a slow handler
        /// does not hold up receiving; those handlers can run concurrently and in any order.
        /// </summary>
        private void OnDataReceived(byte[] payload)
        {
            // Decodes with the same Thrift JSON protocol the send side uses to encode.
            var transport = new TMemoryBufferTransport(payload, new TConfiguration());
            var inputProtocol = new TJsonProtocol(transport);
            var message = new ServerMessage();

            using (var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(SerializationTimeoutInSeconds)))
            {
                // Same 10 s bound as serialization; a decode failure or timeout throws out of this
                // handler, and no delegate is called for that payload.
                message.ReadAsync(inputProtocol, tokenSource.Token).Wait(tokenSource.Token);
            }

            Log.Info($"Received {message.MessageType} message");

            switch (message.MessageType)
            {
                // Each response type keeps its request id inside its own sub-message. If that
                // sub-message is null, the id passed on is null.
                case ServerMessageType.LaunchAppResp:
                    ProcessRequestResponse(
                        message.LaunchAppMessage?.RequestId,
                        message);
                    break;
                case ServerMessageType.SetStorageOAuthCredentialsResp:
                    ProcessRequestResponse(
                        message.SetStorageOAuthCredentialsMessage?.RequestId,
                        message);
                    break;
                case ServerMessageType.SetS3DriveInformationResp:
                    ProcessRequestResponse(
                        message.SetS3DriveInformationMessage?.RequestId,
                        message);
                    break;
                case ServerMessageType.LogonResp:
                    ProcessRequestResponse(
                        message.LogonMessage?.RequestId,
                        message);
                    break;
                case ServerMessageType.SwitchUserResp:
                    ProcessRequestResponse(
                        message.SwitchUserMessage?.RequestId,
                        message);
                    break;
                case ServerMessageType.SetRegionalSettings:
                    ProcessRequestResponse(
                        message.SetRegionalSettingsMessage?.RequestId,
                        message);
                    break;
                case ServerMessageType.GetSupportedRegionalSettings:
                    ProcessRequestResponse(
                        message.GetSupportedRegionalSettingsMessage?.RequestId,
                        message);
                    break;
                // The delegate field is read when the task runs, not when the message arrives, so
                // the handler invoked is whichever one is assigned at that moment.
                case ServerMessageType.Notification:
                    Task.Run(() =>
                    {
                        NotificationReceived?.Invoke(message.NotificationMessage);
                    });
                    break;
                case ServerMessageType.RequestDisplayLogonForm:
                    Task.Run(() =>
                    {
                        RequestDisplayLogonFormReceived?.Invoke(message.RequestDisplayLogonFormMessage);
                    });
                    break;
                case ServerMessageType.LogonResult:
                    Task.Run(() =>
                    {
                        LogonResultReceived?.Invoke(message.LogonResultMessage);
                    });
                    break;
                case ServerMessageType.AddApplications:
                    Task.Run(() =>
                    {
                        AddApplicationsReceived?.Invoke(message.AddApplicationsMessage);
                    });
                    break;
                case ServerMessageType.RemoveApplications:
                    Task.Run(() =>
                    {
                        RemoveApplicationsReceived?.Invoke(message.RemoveApplicationsMessage);
                    });
                    break;
                case ServerMessageType.ClearApplications:
                    Task.Run(() =>
                    {
                        ClearApplicationsReceived?.Invoke(message.ClearApplicationsMessage);
                    });
                    break;
                case ServerMessageType.NotifyUserProfileLoadStatus:
                    Task.Run(() =>
                    {
                        NotifyUserProfileLoadStatusReceived?.Invoke(message.NotifyUserProfileLoadStatusMessage);
                    });
                    break;
                case ServerMessageType.NotifyAppsDeploymentStatus:
                    Task.Run(() =>
                    {
                        NotifyAppsDeploymentStatusReceived?.Invoke(message.NotifyAppsDeploymentStatusMessage);
                    });
                    break;
                case ServerMessageType.NotifyLifecycleHookStatus:
                    Task.Run(() =>
                    {
                        NotifyLifecycleHookStatusReceived?.Invoke(message.NotifyLifecycleHookStatusMessage);
                    });
                    break;
                case ServerMessageType.NotifyAppBlockStatus:
                    Task.Run(() =>
                    {
                        NotifyAppBlockStatusReceived?.Invoke(message.NotifyAppBlockStatusMessage);
                    });
                    break;
                // This type is either a reply or an unsolicited host request. If its id is
                // registered by a waiting SendGetUserLogonCertificateResponse (say id X), it wakes
                // that caller; with an unregistered id Y, or no id at all, it goes to
                // GetUserLogonCertificateReceived.
                case ServerMessageType.GetUserLogonCertificates:
                {
                    var certificateRequestId = message.GetUserLogonCertificateMessage?.RequestId;
                    bool isAwaited;
                    // The check takes the wait-event lock because sending threads add and remove
                    // entries concurrently.
                    lock (_requestResponseWaitEventsLock)
                    {
                        isAwaited = certificateRequestId != null &&
                                    _requestResponseWaitEvents.ContainsKey(certificateRequestId);
                    }

                    if (isAwaited)
                    {
                        ProcessRequestResponse(certificateRequestId, message);
                        break;
                    }

                    Task.Run(() =>
                    {
                        GetUserLogonCertificateReceived?.Invoke(message.GetUserLogonCertificateMessage);
                    });
                    break;
                }
                // Unlisted types are logged at warning level and dropped, so a new reply type
                // needs a case here before any request can receive it.
                default:
                    Log.Warn($"Ignoring message, since it is unsupported on client. Message Type {message.MessageType}");
                    break;
            }
        }

        /// <summary>
        /// Upon receiving response for a request trigger the wait event associated with the request via this method.
        /// If there are no wait events for a particular request then no action will be taken.
        /// </summary>
        private void ProcessRequestResponse(string requestId, ServerMessage msg)
        {
            // The wait-event lock is held across the whole step, with the response lock nested
            // inside it, so the waiter cannot be unregistered while its reply is being stored. A
            // null requestId makes ContainsKey throw ArgumentNullException.
            lock (_requestResponseWaitEventsLock)
            {
                if (_requestResponseWaitEvents.ContainsKey(requestId))
                {
                    lock (_requestResponsesLock)
                    {
                        // Stored before Set so the woken waiter always finds its reply. Add throws
                        // ArgumentException if a reply for this id is already stored.
                        _requestResponses.Add(requestId, msg);
                    }

                    if (_requestResponseWaitEvents.TryGetValue(
                        requestId,
                        out AutoResetEvent responseReceivedEvent))
                    {
                        responseReceivedEvent.Set();
                    }
                    else
                    {
                        Log.Info("No event to signal. RequestId: " + requestId);
                    }
                }
                else
                {
                    // Covers replies whose waiter has already timed out or finished, and ids that
                    // were never registered; such replies are logged and discarded.
                    Log.Info("No event to signal. RequestId: " + requestId);
                }
            }
        }
    }

    /// <summary>
    /// Each Create call builds a brand-new CustomComponent with AutoConnect set. It is called once
    /// when PhotonDataChannel is constructed and again on every channel close.
    /// </summary>
    internal sealed class PhotonDataChannelTransportFactory : IPhotonDataChannelTransportFactory
    {
        /// <summary>
        /// One static channel name shared by every component this factory creates.
        /// </summary>
        private static readonly ChannelName ChannelName =
            new ChannelName("photon", "PhotonMessageChannel");

        public IPhotonDataChannelTransport Create()
        {
            return new PhotonDataChannelTransport(new CustomComponent(
                ChannelName,
                new CustomComponentConfiguration
                {
                    AutoConnect = true
                }));
        }
    }

    /// <summary>
    /// Adapter that exposes a CustomComponent's message, open and close events and its send call
    /// through IPhotonDataChannelTransport.
    /// </summary>
    internal sealed class PhotonDataChannelTransport : IPhotonDataChannelTransport
    {
        private readonly CustomComponent _component;

        public PhotonDataChannelTransport(CustomComponent component)
        {
            _component = component ??
                throw new ArgumentNullException(nameof(component));

            // The lambdas read the wrapper's event fields when the component raises its events, so
            // subscribers added or removed later through AttachTransport and DetachTransport take
            // effect; the lambdas themselves stay attached to the component.
            _component.MessageReceived += payload => MessageReceived?.Invoke(payload);
            _component.Opened += () => Opened?.Invoke();
            _component.Closed += () => Closed?.Invoke();
        }

        public CustomComponent Component { get { return _component; } }
        public event Action<byte[]> MessageReceived;
        public event Action Opened;
        public event Action Closed;

        /// <summary>
        /// Straight pass-through to the component; the wrapper adds no timeout or error handling of
        /// its own.
        /// </summary>
        public System.Threading.Tasks.Task SendMessageAsync(byte[] payload, CancellationToken cancellationToken)
        {
            return _component.SendMessageAsync(payload, cancellationToken);
        }
    }

    /// <summary>
    /// Pairs a supported-regional-settings reply with a flag for whether regional settings are
    /// enabled, for passing as event data.
    /// </summary>
    public class RegionalSettingsEventArgs : EventArgs
    {
        public GetSupportedRegionalSettingsMessage RegionalSettings { get; set; }

        public bool IsRegionalSettingsEnabled { get; set; }
    }
}
