/*
 * Drives PhotonDataChannel against an in-memory host that decodes each outgoing Thrift JSON
 * ClientMessage, records it and answers at once with encoded ServerMessages. The channel is built
 * on a HostTransport that acts as its own factory, so the test and the channel share one instance.
 * Requests go out through SendMessageAsync, and answers or unsolicited notifications come back
 * through the MessageReceived event that Push raises. The tests cover matching answers to requests
 * by request id, routing each server message type to its own event, and timing out a request that
 * gets no answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AppStream.DataChannel;
using DcvWpf;
using Photon.DataChannel.Messages;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport.Client;
using Xunit;

namespace Program.Tests.AppStream.Channel
{
    public class PhotonDataChannelTests
    {
        // The host end of the data channel: decodes what the client sends and answers with Thrift JSON.
        private sealed class HostTransport : IPhotonDataChannelTransport, IPhotonDataChannelTransportFactory
        {
            /// <summary>
            /// Defaults to no replies, which leaves every request unanswered; the timeout test
            /// relies on this default.
            /// </summary>
            public Func<ClientMessage, IEnumerable<ServerMessage>> Answer = _ => Array.Empty<ServerMessage>();
            /// <summary>
            /// Holds decoded requests in send order. The first test reads indexes 0 to 3 as launch,
            /// logon, regional settings and certificate, which holds because it awaits each call
            /// before sending the next.
            /// </summary>
            public readonly List<ClientMessage> Received = new List<ClientMessage>();

            public CustomComponent Component => null;
            public event Action<byte[]> MessageReceived;
            public event Action Opened;
            public event Action Closed;

            /// <summary>
            /// Returns this same object, so whatever the channel subscribes to on the transport is
            /// what Push, Open and Close raise.
            /// </summary>
            public IPhotonDataChannelTransport Create() => this;

            public Task SendMessageAsync(byte[] payload, CancellationToken cancellationToken)
            {
                var request = new ClientMessage();
                // Reads the payload as a Thrift JSON ClientMessage, blocking on the read, before
                // the request is recorded.
                request.ReadAsync(new TJsonProtocol(new TMemoryBufferTransport(payload, new TConfiguration())), CancellationToken.None).GetAwaiter().GetResult();
                Received.Add(request);
                // Replies are raised inside the send call, before the returned task completes, so
                // each answer reaches the channel while its request is still being sent.
                foreach (var reply in Answer(request))
                {
                    Push(reply);
                }
                return Task.CompletedTask;
            }

            public void Push(ServerMessage message)
            {
                // One MemoryStream serves as both input and output of the transport; only the
                // bytes written while encoding are used, taken with ToArray.
                using (var buffer = new MemoryStream())
                using (var transport = new TStreamTransport(buffer, buffer, new TConfiguration()))
                {
                    message.WriteAsync(new TJsonProtocol(transport), CancellationToken.None).GetAwaiter().GetResult();
                    // With no subscriber, the null-conditional call drops the message without
                    // error.
                    MessageReceived?.Invoke(buffer.ToArray());
                }
            }

            /// <summary>
            /// Open and Close only raise the transport events; the notification test uses Open to
            /// check that it surfaces as DataChannelOpened.
            /// </summary>
            public void Open() => Opened?.Invoke();
            public void Close() => Closed?.Invoke();
        }

        [Fact]
        public async Task RequestsAreAnsweredByTheirRequestId()
        {
            var host = new HostTransport();
            // Every real answer copies request.RequestId from the decoded message, so a match can
            // only come from the id the channel itself put on the wire.
            host.Answer = request =>
            {
                // A stale answer with another id comes first and must not be taken for this request's.
                var stale = new ServerMessage { MessageType = ServerMessageType.LogonResp, LogonMessage = new LogonMessage { RequestId = Guid.NewGuid().ToString(), Success = false } };
                switch (request.MessageType)
                {
                    case ClientMessageType.LaunchApp:
                        return new[] { stale, new ServerMessage { MessageType = ServerMessageType.LaunchAppResp, LaunchAppMessage = new LaunchAppMessage { RequestId = request.RequestId } } };
                    // For logon the stale message has the very same type, so only the request id
                    // tells the two apart; taking the stale one would make logon.Success false
                    // below.
                    case ClientMessageType.LogonReq:
                        return new[] { stale, new ServerMessage { MessageType = ServerMessageType.LogonResp, LogonMessage = new LogonMessage { RequestId = request.RequestId, Success = true } } };
                    // The channel's certificate response is itself answered by a
                    // GetUserLogonCertificates message that carries the same id.
                    case ClientMessageType.GetUserLogonCertificateResp:
                        return new[] { stale, new ServerMessage { MessageType = ServerMessageType.GetUserLogonCertificates, GetUserLogonCertificateMessage = new GetUserLogonCertificateMessage { RequestId = request.RequestId } } };
                    // The only other request in this test is SetRegionalSettings; its answer
                    // echoes the requested settings as the effective ones, which lets the test
                    // check the Locale round trip.
                    default:
                        return new[] { stale, new ServerMessage
                        {
                            MessageType = ServerMessageType.SetRegionalSettings,
                            SetRegionalSettingsMessage = new SetRegionalSettingsMessage
                            {
                                RequestId = request.RequestId,
                                Success = true,
                                EffectiveRegionalSettings = request.SetRegionalSettingsRequest.RegionalSettings
                            }
                        } };
                }
            };
            // The second argument is 5000 here and 200 in the timeout test, where the request is
            // expected to fail quickly.
            var channel = new PhotonDataChannel(host, 5000);

            var launched = await channel.LaunchApp(new LaunchAppRequest { AppId = "notepad", LaunchParams = "-x" });
            var logon = await channel.Logon(new LogonRequest { Username = "user", Password = "secret" });
            var regional = await channel.SetRegionalSettings(new SetRegionalSettingsRequest(new RegionalSettings { Timezone = "UTC", Locale = "en-US", InputMethod = "0409:00000409" }));
            // This request brings its own new RequestId. The assertion compares the answer with
            // the id the host actually received, whichever id the channel sent.
            var certificate = await channel.SendGetUserLogonCertificateResponse(new GetUserLogonCertificateResponse { RequestId = Guid.NewGuid().ToString(), Success = true });

            // launched.RequestId equals host.Received[0].RequestId only if the LaunchAppResp
            // completed the call, not the stale LogonResp that came before it.
            Assert.Equal(host.Received[0].RequestId, launched.RequestId);
            Assert.Equal("notepad", host.Received[0].LaunchAppReq.AppId);
            Assert.True(logon.Success);
            Assert.Equal("user", host.Received[1].LogonReq.Username);
            Assert.True(regional.Success);
            Assert.Equal("en-US", regional.EffectiveRegionalSettings.Locale);
            Assert.Equal(host.Received[3].RequestId, certificate.RequestId);
        }

        [Fact]
        public async Task EachServerNotificationRaisesItsEvent()
        {
            var host = new HostTransport();
            var channel = new PhotonDataChannel(host, 5000);
            // Keyed by message type, so a second raise of the same event overwrites its entry
            // rather than adding one; ConcurrentDictionary lets handlers write while the test
            // thread polls Count.
            var raised = new ConcurrentDictionary<ServerMessageType, object>();
            channel.NotificationReceived += m => raised[ServerMessageType.Notification] = m;
            channel.RequestDisplayLogonFormReceived += m => raised[ServerMessageType.RequestDisplayLogonForm] = m;
            channel.LogonResultReceived += m => raised[ServerMessageType.LogonResult] = m;
            channel.AddApplicationsReceived += m => raised[ServerMessageType.AddApplications] = m;
            channel.RemoveApplicationsReceived += m => raised[ServerMessageType.RemoveApplications] = m;
            channel.ClearApplicationsReceived += m => raised[ServerMessageType.ClearApplications] = m;
            channel.NotifyUserProfileLoadStatusReceived += m => raised[ServerMessageType.NotifyUserProfileLoadStatus] = m;
            channel.NotifyAppsDeploymentStatusReceived += m => raised[ServerMessageType.NotifyAppsDeploymentStatus] = m;
            channel.NotifyLifecycleHookStatusReceived += m => raised[ServerMessageType.NotifyLifecycleHookStatus] = m;
            channel.NotifyAppBlockStatusReceived += m => raised[ServerMessageType.NotifyAppBlockStatus] = m;
            channel.GetUserLogonCertificateReceived += m => raised[ServerMessageType.GetUserLogonCertificates] = m;
            var opened = false;
            channel.DataChannelOpened += () => opened = true;

            // Raising Opened on the transport is what should set opened through DataChannelOpened.
            host.Open();
            // Pushed messages answer no request, so each one can only be routed by its
            // MessageType.
            host.Push(new ServerMessage { MessageType = ServerMessageType.Notification, NotificationMessage = new NotificationMessage { Message = "hello" } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.RequestDisplayLogonForm, RequestDisplayLogonFormMessage = new RequestDisplayLogonFormMessage { DefaultLocalUsers = new List<string> { "Administrator" }, PasswordLogonEnabled = true } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.LogonResult, LogonResultMessage = new LogonResultMessage { Success = false, Error = new LogonError { ErrorCode = "1326" }, CertificateAuthFallback = CertificateAuthFallback.ACCOUNT } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.AddApplications, AddApplicationsMessage = new AddApplicationsMessage { Applications = new List<ApplicationInfo> { new ApplicationInfo { Id = "calc", Name = "Calculator" } } } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.RemoveApplications, RemoveApplicationsMessage = new RemoveApplicationsMessage { Ids = new List<string> { "calc" } } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.ClearApplications, ClearApplicationsMessage = new ClearApplicationsMessage() });
            host.Push(new ServerMessage { MessageType = ServerMessageType.NotifyUserProfileLoadStatus, NotifyUserProfileLoadStatusMessage = new NotifyUserProfileLoadStatusMessage { UserProfileLoadStatus = UserProfileLoadStatus.Pending } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.NotifyAppsDeploymentStatus, NotifyAppsDeploymentStatusMessage = new NotifyAppsDeploymentStatusMessage() });
            host.Push(new ServerMessage { MessageType = ServerMessageType.NotifyLifecycleHookStatus, NotifyLifecycleHookStatusMessage = new NotifyLifecycleHookStatusMessage { HookStatus = LifecycleHookStatus.Timeout } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.NotifyAppBlockStatus, NotifyAppBlockStatusMessage = new NotifyAppBlockStatusMessage { AppBlockDeploymentDetails = new List<AppBlockDeploymentDetail> { new AppBlockDeploymentDetail { Status = AppBlockStatus.AppBlockFailure, Error = new AppBlockError { ErrorMessage = "disk full" } } } } });
            host.Push(new ServerMessage { MessageType = ServerMessageType.GetUserLogonCertificates, GetUserLogonCertificateMessage = new GetUserLogonCertificateMessage() });

            // Polls at most 100 times with 50 ms pauses, about 5 seconds in all, and stops as soon
            // as all 11 types are recorded.
            for (int i = 0; i < 100 && raised.Count < 11; i++)
            {
                await Task.Delay(50);
            }

            Assert.True(opened);
            // Eleven keys means every subscribed event fired under its own type; a message routed
            // to the wrong event would leave its own key missing.
            Assert.Equal(11, raised.Count);
            // Spot checks confirm the handlers got the pushed payloads, including nested fields
            // such as the logon error code and the app block error message.
            Assert.Equal("hello", ((NotificationMessage)raised[ServerMessageType.Notification]).Message);
            Assert.Equal("1326", ((LogonResultMessage)raised[ServerMessageType.LogonResult]).Error.ErrorCode);
            Assert.Equal("calc", ((AddApplicationsMessage)raised[ServerMessageType.AddApplications]).Applications[0].Id);
            Assert.Equal("disk full", ((NotifyAppBlockStatusMessage)raised[ServerMessageType.NotifyAppBlockStatus]).AppBlockDeploymentDetails[0].Error.ErrorMessage);
        }

        [Fact]
        public async Task ARequestWithNoAnswerTimesOut()
        {
            var host = new HostTransport();
            var channel = new PhotonDataChannel(host, 200);

            // global:: is needed because inside Program.Tests.AppStream the name AppStream binds
            // to this test namespace, and a plain TimeoutException would mean the System one.
            await Assert.ThrowsAsync<global::AppStream.DataChannel.TimeoutException>(
                () => channel.LaunchApp(new LaunchAppRequest { AppId = "notepad" }));
            // Exactly one request reached the host, so the channel did not resend before giving
            // up.
            Assert.Single(host.Received);
        }
    }
}
