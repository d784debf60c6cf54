/*
 * Runs PhotonPortalApiClient against a local PortalServer and inspects the recorded calls for
 * paths, methods, headers, retry counts and cookie handling. The constructor puts a CSRF token
 * into the static streaming request and a session cookie into the static CookieJar. The client
 * reads both on every request, and Dispose empties the jar again. FastRetryPortalApiClient keeps
 * the inherited request logic but skips the pause between retries, so the retry cases finish at
 * once.
 */
using System;
using System.Linq;
using AppStream.Api;
using AppStream.Api.Auth;
using AppStream.Api.Http;
using AppStream.Model;
using Xunit;

namespace Program.Tests.AppStream
{
    [Collection(AppStreamStaticState.Name)]
    public class PortalApiTests : IDisposable
    {
        /// <summary>
        /// Inherits everything from the portal client except WaitBeforeRetry, whose empty body
        /// removes the delay between attempts.
        /// </summary>
        private sealed class FastRetryPortalApiClient : PhotonPortalApiClient
        {
            public FastRetryPortalApiClient(string endpoint) : base(endpoint)
            {
            }

            internal override void WaitBeforeRetry(int milliseconds)
            {
            }
        }

        public PortalApiTests()
        {
            // The client takes the CSRF header name and value from this static request; every call
            // here is expected to send x-photon-csrf=csrf-value.
            AppStreamClientMetadataFactory.StartStreamingRequest = new StartStreamingRequest
            {
                CSRFToken = new CSRFToken { TokenName = "x-photon-csrf", TokenValue = "csrf-value" }
            };
            CookieJar.Clear();
            CookieJar.AddCookie(new CefSharp.Cookie { Name = "photon-session", Value = "s1", Domain = "127.0.0.1", Path = "/" });
        }

        public void Dispose()
        {
            CookieJar.Clear();
        }

        [Fact]
        public void GetStackLaunchAndDescribe_CarryCookiesCsrfAndRequestIds()
        {
            // Answers by path only; any other path gets 404, which would make the call fail.
            using var portal = new PortalServer(call => call.Path switch
            {
                "/api/stack" => new PortalServer.Reply(200, "{\"arn\":\"arn:stack/s1\",\"redirectUrl\":\"https://portal.example/home\"}"),
                "/api/fleet/fleet1/session" => new PortalServer.Reply(200, "{\"InstanceStatus\":\"PENDING\",\"NewUserSession\":true}"),
                "/api/session/session-7" => new PortalServer.Reply(200, "{\"InstanceStatus\":\"ACTIVE\",\"SessionRemainingTime\":3600}"),
                _ => new PortalServer.Reply(404)
            });
            var client = new FastRetryPortalApiClient(portal.BaseUrl);

            var stack = client.GetStack();
            var launched = client.LaunchUserSession(true, "fleet1");
            var described = client.DescribeUserSession("session-7");

            Assert.Equal("arn:stack/s1", stack.arn);
            Assert.True(launched.NewUserSession);
            Assert.Equal("PENDING", launched.InstanceStatus);
            Assert.Equal("ACTIVE", described.InstanceStatus);
            Assert.Equal(3600, described.SessionRemainingTime);

            var calls = portal.Calls.ToArray();
            // The paths in arrival order show that each method reaches its own endpoint, and that
            // each is called exactly once.
            Assert.Equal(new[] { "/api/stack", "/api/fleet/fleet1/session", "/api/session/session-7" }, calls.Select(c => c.Path));
            Assert.All(calls, call =>
            {
                Assert.Equal("csrf-value", call.Headers["x-photon-csrf"]);
                Assert.Contains("photon-session=s1", call.Headers["Cookie"]);
                // The request id ends in the attempt number; -0 on every call means none of them
                // was retried.
                Assert.EndsWith("-0", call.Headers["photon-portal-request-id"]);
                Assert.StartsWith("WindowsClient/", call.Headers["User-Agent"]);
            });
            // Only the launch call, the second one, is checked for the no-cache header.
            Assert.Equal("no-cache", calls[1].Headers["Cache-Control"]);
        }

        // EndSession retries 5xx, 401 and 403 up to four attempts, one second apart, and gives up at once on other client errors.
        [Theory]
        [InlineData(new[] { 503, 500, 200 }, 3, true)]
        [InlineData(new[] { 502, 502, 502, 502, 200 }, 4, false)]
        [InlineData(new[] { 400, 200 }, 1, false)]
        public void EndSession_RetriesRetryableAnswers(int[] statuses, int expectedAttempts, bool succeeds)
        {
            // Counts server hits across attempts; the handler closure is the only thing that
            // advances it.
            var attempt = 0;
            using var portal = new PortalServer(call =>
            {
                // Math.Min repeats the last status once the array runs out. In the second row four
                // 502s precede a 200, so a fifth attempt would succeed; the test expects the
                // client to stop after four and throw.
                var status = statuses[Math.Min(attempt++, statuses.Length - 1)];
                return new PortalServer.Reply(status, status == 200 ? "{\"RedirectUrl\":\"https://portal.example/bye\"}" : "{\"Message\":\"no\"}");
            });
            var client = new FastRetryPortalApiClient(portal.BaseUrl);

            if (succeeds)
            {
                Assert.Equal("https://portal.example/bye", client.EndSession().RedirectUrl);
            }
            else
            {
                var failure = Assert.Throws<HttpClientException>(() => client.EndSession());
                // The exception carries the status of the last attempt made: 502 for the second
                // row, 400 for the third.
                Assert.Equal(statuses[expectedAttempts - 1], failure.StatusCode);
            }

            var calls = portal.Calls.ToArray();
            Assert.Equal(expectedAttempts, calls.Length);
            Assert.All(calls, call => Assert.Equal("DELETE", call.Method));
            var requestIds = calls.Select(c => c.Headers["photon-portal-request-id"]).ToArray();
            // Cutting at the last dash gives the id shared by all attempts; the ids must then read
            // id-0, id-1 and so on, one suffix per attempt in order.
            var guid = requestIds[0].Substring(0, requestIds[0].LastIndexOf('-'));
            Assert.Equal(Enumerable.Range(0, expectedAttempts).Select(i => $"{guid}-{i}"), requestIds);
        }

        [Fact]
        public void Ping_PutsTheAnsweredCookiesInTheJar()
        {
            // Every answer sets a new cookie through the Set-Cookie header.
            using var portal = new PortalServer(call => new PortalServer.Reply(200, "", "photon-cognito-id-token=t2; Path=/"));
            var client = new FastRetryPortalApiClient(portal.BaseUrl);

            client.Ping();

            // Reading the jar afterwards shows that the answered cookie was added and the seeded
            // photon-session cookie was kept.
            var cookies = CookieJar.GetCookies().GetCookies(new Uri(portal.BaseUrl));
            Assert.Equal("t2", cookies["photon-cognito-id-token"]?.Value);
            Assert.Equal("s1", cookies["photon-session"]?.Value);
        }
    }
}
