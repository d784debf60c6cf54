/*
 * Drives the extension single sign-on path end to end and tests its guards. A NamedPipeServer
 * waits for one session's sign-in result while ExtensionSsoRelay sits between an in-memory browser
 * stream and that pipe. The test plays the extension by writing and reading length-prefixed JSON
 * frames. Further theories check three things: that the relay refuses foreign origins and
 * malformed frames, that ExtensionSsoHandoff only accepts result URLs for the current session and
 * portal, and which hosts SamlDomainVerifier accepts as sign-on domains.
 */
using System;
using System.IO;
using System.IO.Pipelines;
using System.Text;
using System.Threading.Tasks;
using AppStream.ExtensionSso;
using AppStream.NamedPipe;
using AppStream.Saml;
using AppStream.SessionManager;
using AppStream.SessionManager.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.AppStream.Sso
{
    public class ExtensionSsoRelayTests
    {
        /// <summary>
        /// The first allowed origin, used wherever a row should pass the origin check.
        /// </summary>
        private static readonly string Origin = ExtensionSsoProtocol.AllowedOrigins[0];

        [Fact]
        public async Task RelayCarriesTheSignInBetweenExtensionAndClient()
        {
            string sessionId = Guid.NewGuid().ToString();
            // The session is begun on the shared singleton manager because the hand-off further
            // down reads that same instance.
            SamlSessionManager.GetInstance().BeginNewSession(new Session(sessionId));
            string ssoUrl = "https://appstream2.euc-sso.us-east-1.aws.amazon.com/saml?state=abc";
            string resultUrl = "https://appstream2.us-east-1.aws.amazon.com/saml2?sessionid=" + sessionId + "&code=xyz";

            // The server listens on the pipe named for this session, the same session id that the
            // connect frame below carries.
            using (NamedPipeServer server = NamedPipeServer.CreateForExtension(ExtensionSsoProtocol.PipeNameFor(sessionId)))
            {
                string received = null;
                server.MessageReceived += url => received = url;
                // Started without awaiting. The outcome only completes once the relay has
                // connected and passed on a result, within ten seconds.
                Task<NamedPipeServer.ExtensionSsoOutcome> outcome = server.RunExtensionSsoAsync(ssoUrl, sessionId, TimeSpan.FromSeconds(10));

                // Two in-memory pipes play the browser's two directions. The test writes to
                // toRelay and reads fromRelay, while the relay gets the opposite ends.
                Pipe browserToRelay = new Pipe();
                Pipe relayToBrowser = new Pipe();
                Stream toRelay = browserToRelay.Writer.AsStream();
                Stream fromRelay = relayToBrowser.Reader.AsStream();
                Task<int> relay = Task.Run(() => ExtensionSsoRelay.Run(Origin, browserToRelay.Reader.AsStream(),
                    relayToBrowser.Writer.AsStream(), TimeSpan.FromSeconds(10), () => true));

                // The exchange runs in this order: connect with the session id, then Ready, then
                // LoadSsoUrl carrying the server's SSO URL, and finally the extension's SsoResult
                // with the final URL.
                ExtensionSsoFraming.WriteFrame(toRelay, "{\"type\":\"connect\",\"sessionId\":\"" + sessionId + "\"}");
                Assert.Equal("Ready", ExtensionSsoMessages.GetMessageType(ExtensionSsoFraming.ReadFrame(fromRelay), out _));
                Assert.Equal("LoadSsoUrl", ExtensionSsoMessages.GetMessageType(ExtensionSsoFraming.ReadFrame(fromRelay), out JObject load));
                Assert.Equal(ssoUrl, ExtensionSsoMessages.GetString(load, "url"));
                ExtensionSsoFraming.WriteFrame(toRelay, new JObject { ["type"] = "SsoResult", ["url"] = resultUrl }.ToString(Formatting.None));

                // Once the result arrives, the server reports Connected, raises MessageReceived
                // with the URL unchanged and has recorded a time until ready.
                Assert.Equal(NamedPipeServer.ExtensionSsoOutcome.Connected, await outcome);
                Assert.Equal(resultUrl, received);
                Assert.NotNull(server.ReadyMilliseconds);

                // The client hands the result on: it belongs to this session and to the portal of the SSO host used.
                string started = null;
                // The start callback receives the result URL exactly as the server received it.
                // The reason and failure out values are not checked here.
                Assert.True(ExtensionSsoHandoff.TryHandOff(SamlSessionManager.GetInstance(), received, url => started = url,
                    () => false, out _, out _));
                Assert.Equal(resultUrl, started);

                // Completing the browser-side writer ends the relay's input, after which it
                // returns ExitOk.
                browserToRelay.Writer.Complete();
                Assert.Equal(ExtensionSsoRelay.ExitOk, await relay);
            }
        }

        /// <summary>
        /// Each row gives an origin, the raw bytes from the browser and the expected exit code. A
        /// foreign extension origin gives ExitAccessDenied. Two bytes are too few for the length
        /// prefix, and a prefix one over MaxMessageBytes with no payload is refused as invalid
        /// data. A session id holding a path is an invalid parameter.
        /// </summary>
        public static TheoryData<string, byte[], int> RefusedInputs()
        {
            byte[] connect = Frame("{\"type\":\"connect\",\"sessionId\":\"" + Guid.NewGuid() + "\"}");
            return new TheoryData<string, byte[], int>
            {
                { "chrome-extension://aaaabbbbccccddddeeeeffffgggghhhh/", connect, ExtensionSsoRelay.ExitAccessDenied },
                { Origin, new byte[] { 7, 0 }, ExtensionSsoRelay.ExitInvalidData },
                { Origin, BitConverter.GetBytes(ExtensionSsoFraming.MaxMessageBytes + 1), ExtensionSsoRelay.ExitInvalidData },
                { Origin, Frame("{\"type\":\"connect\",\"sessionId\":\"../other-pipe\"}"), ExtensionSsoRelay.ExitInvalidParameter },
            };
        }

        [Theory]
        [MemberData(nameof(RefusedInputs))]
        public void RelayRefusesForeignOriginsAndBadFrames(string origin, byte[] fromBrowser, int expectedExit)
        {
            using (MemoryStream toBrowser = new MemoryStream())
            {
                // The memory stream ends after the given bytes and the timeout is one second, so
                // each row returns promptly with its exit code.
                Assert.Equal(expectedExit, ExtensionSsoRelay.Run(origin, new MemoryStream(fromBrowser), toBrowser, TimeSpan.FromSeconds(1), () => true));
            }
        }

        /// <summary>
        /// Each row gives a result URL format, with {0} filled by the session id, and the expected
        /// refusal reason, where null means accepted. The https portal host and a tenant subdomain
        /// of it pass. Plain http, another region's host, another session id and a repeated code
        /// parameter are refused with the reason named.
        /// </summary>
        [Theory]
        [InlineData("https://appstream2.us-east-1.aws.amazon.com/saml2?sessionid={0}&code=c", null)]
        [InlineData("https://tenant.appstream2.us-east-1.aws.amazon.com/saml2?sessionid={0}&code=c", null)]
        [InlineData("http://appstream2.us-east-1.aws.amazon.com/saml2?sessionid={0}&code=c", "scheme")]
        [InlineData("https://appstream2.eu-west-1.aws.amazon.com/saml2?sessionid={0}&code=c", "host")]
        [InlineData("https://appstream2.us-east-1.aws.amazon.com/saml2?sessionid=00000000-0000-0000-0000-000000000000&code=c", "sessionid")]
        [InlineData("https://appstream2.us-east-1.aws.amazon.com/saml2?sessionid={0}&code=c&code=d", "code")]
        public void HandoffOnlyTakesResultsForThisSessionAndPortal(string urlFormat, string expectedReason)
        {
            string sessionId = Guid.NewGuid().ToString();
            // The session's EucSsoHost is the us-east-1 SSO host, which is why only us-east-1
            // portal hosts match in the rows.
            Session session = new Session(sessionId) { EucSsoHost = "appstream2.euc-sso.us-east-1.aws.amazon.com" };
            // A fresh manager keeps these rows apart from the singleton used by the relay test.
            SamlSessionManager sessions = new SamlSessionManager();
            sessions.BeginNewSession(session);

            bool handedOff = ExtensionSsoHandoff.TryHandOff(sessions, string.Format(urlFormat, sessionId), _ => { },
                () => false, out string reason, out bool failedWithinHandoff);

            Assert.Equal(expectedReason == null, handedOff);
            Assert.Equal(expectedReason, reason);
            // None of these refusals counts as a failure inside the hand-off itself.
            Assert.False(failedWithinHandoff);
        }

        /// <summary>
        /// The three accepted hosts span different partitions. A host that only begins with a valid
        /// name but sits under another domain is rejected, and so is text that is not a URL.
        /// </summary>
        [Theory]
        [InlineData("https://appstream2.euc-sso.us-east-1.aws.amazon.com/login", true)]
        [InlineData("https://appstream2.euc-sso-fips.us-gov-west-1.amazonaws-us-gov.com/login", true)]
        [InlineData("https://appstream2.euc-sso.us-isob-east-1.sc2shome.sgov.gov/login", true)]
        [InlineData("https://appstream2.euc-sso.us-east-1.aws.amazon.com.example.com/login", false)]
        [InlineData("not a url", false)]
        public void SamlDomainsAreTheEucSsoHosts(string url, bool expected)
        {
            Assert.Equal(expected, SamlDomainVerifier.IsSamlDomain(url));
        }

        /// <summary>
        /// Builds a frame from BitConverter's length bytes in machine byte order, followed by the
        /// UTF-8 JSON. For "{}" that is six bytes, the first four holding 2.
        /// </summary>
        private static byte[] Frame(string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[4 + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            payload.CopyTo(frame, 4);
            return frame;
        }
    }
}
