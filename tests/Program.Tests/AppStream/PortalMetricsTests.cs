/*
 * Tests PortalMetricsManager and PortalMetricsClient against a PortalServer that returns an access
 * token on GET and accepts metric posts. The manager is built from three functions: a client
 * factory, a clock and a flush-timer factory. The tests pass a clock that reads a local variable
 * and a ManualFlushTimer that does nothing, so sending happens only when a test awaits FlushAsync.
 * The constructor sets the static streaming request, whose session id and CSRF token the client
 * sends as headers. Init creates the client; timers and events are queued until a flush fetches a
 * token and posts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppStream.Api;
using AppStream.Log;
using AppStream.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.AppStream
{
    [Collection(AppStreamStaticState.Name)]
    public class PortalMetricsTests
    {
        /// <summary>
        /// Its methods do nothing, so the manager never flushes on its own during these tests.
        /// </summary>
        private sealed class ManualFlushTimer : IPortalMetricsFlushTimer
        {
            public void Start()
            {
            }

            public void Stop()
            {
            }

            public void Dispose()
            {
            }
        }

        public PortalMetricsTests()
        {
            AppStreamClientMetadataFactory.StartStreamingRequest = new StartStreamingRequest
            {
                SessionId = "session-7",
                CSRFToken = new CSRFToken { TokenName = "x-photon-csrf", TokenValue = "csrf-value" }
            };
        }

        [Fact]
        public async Task Flush_SendsTimeAndCountMetricsWithTheAccessToken()
        {
            using var portal = new PortalServer(call => call.Method == "GET"
                ? new PortalServer.Reply(200, "{\"accessToken\":\"token-1\"}")
                : new PortalServer.Reply(200, "{}"));
            var now = 1_000L;
            // The clock lambda captures now, so assigning now between calls moves the manager's
            // time.
            var manager = new PortalMetricsManager(endpoint => new PortalMetricsClient(endpoint), () => now, (interval, flush) => new ManualFlushTimer());
            manager.Init(portal.BaseUrl);
            manager.SetDimension("stack", "s1");

            // The timer starts at 1000 and stops at 1250, so the posted time metric has lapsed
            // 250.
            manager.StartTimer("getCatalogTime:windows");
            now = 1_250L;
            manager.StopTimer("getCatalogTime:windows");
            manager.AddEvent("getCatalogSuccess:windows");
            await manager.FlushAsync();

            var calls = portal.Calls.ToArray();
            // One GET fetches the token, then time metrics go to /ctrl/metrics and count events to
            // /ctrl/metrics/log, in that order.
            Assert.Equal(new[] { "GET /ctrl/metrics", "POST /ctrl/metrics", "POST /ctrl/metrics/log" }, calls.Select(c => c.Method + " " + c.Path));
            // The token GET is skipped; only the two posts must carry the token, the CSRF header
            // and the session id.
            Assert.All(calls.Skip(1), call =>
            {
                Assert.Equal("token-1", call.Headers["accessToken"]);
                Assert.Equal("csrf-value", call.Headers["x-photon-csrf"]);
                Assert.Equal("session-7", call.Headers["X-User-Session-Id"]);
            });
            var time = (JObject)JObject.Parse(calls[1].Body)["metrics"][0];
            Assert.Equal("getCatalogTime:windows", (string)time["eventName"]);
            Assert.Equal(250, (long)time["lapsed"]);
            // The stack dimension set before the timer appears in the posted metric under the key
            // instance.
            Assert.Equal("s1", (string)time["dimensions"][0]["instance"]);
            var count = (JObject)JObject.Parse(calls[2].Body)["metrics"][0];
            Assert.Equal("getCatalogSuccess:windows", (string)count["eventName"]);
            // occurredAt is the clock value at the time the event was added: 1250.
            Assert.Equal(1_250, (long)count["occurredAt"]);
        }

        // An expired token (401 or 403) is fetched again and the post repeated with the new one.
        [Fact]
        public void SendCountMetrics_RefreshesTheTokenOnAuthErrors()
        {
            // Each GET returns a numbered token, so the token a post carries shows which fetch it
            // came from; only the first post is answered with 401.
            var tokens = 0;
            var posts = 0;
            using var portal = new PortalServer(call => call.Method == "GET"
                ? new PortalServer.Reply(200, $"{{\"accessToken\":\"token-{++tokens}\"}}")
                : new PortalServer.Reply(++posts == 1 ? 401 : 200, "{}"));
            var client = new PortalMetricsClient(portal.BaseUrl);

            client.SendCountMetrics(new List<PortalCountEvent> { new PortalCountEvent { eventName = "e" } });

            var postedTokens = portal.Calls.Where(c => c.Method == "POST").Select(c => c.Headers["accessToken"]);
            // token-1 is rejected, token-2 is fetched and the post repeated with it, and the 401
            // leaves the client enabled.
            Assert.Equal(new[] { "token-1", "token-2" }, postedTokens);
            Assert.False(client.IsDisabled);
        }

        // Three failures in a row, or one client error that is not about the token, switch the client off; the manager then stops sending.
        [Theory]
        [InlineData(500, 3)]
        [InlineData(400, 1)]
        public async Task FailingPosts_DisableTheClient(int status, int failuresToDisable)
        {
            using var portal = new PortalServer(call => call.Method == "GET"
                ? new PortalServer.Reply(200, "{\"accessToken\":\"token-1\"}")
                : new PortalServer.Reply(status, "{}"));
            // Set by the factory when Init runs, so the test can watch IsDisabled; it is null
            // before Init.
            PortalMetricsClient client = null;
            var manager = new PortalMetricsManager(endpoint => client = new PortalMetricsClient(endpoint), () => 0L, (interval, flush) => new ManualFlushTimer());
            manager.Init(portal.BaseUrl);

            // For row 500 the client must still be enabled after one and after two failures, and
            // disabled after the third; for row 400 one failure is enough.
            for (var i = 0; i < failuresToDisable; i++)
            {
                Assert.False(client.IsDisabled);
                manager.AddEvent("e" + i);
                await manager.FlushAsync();
            }
            Assert.True(client.IsDisabled);

            // After the client is disabled, a further event and flush must add no POST to the
            // count taken here.
            var posts = portal.Calls.Count(c => c.Method == "POST");
            manager.AddEvent("after");
            await manager.FlushAsync();
            Assert.Equal(posts, portal.Calls.Count(c => c.Method == "POST"));
        }
    }
}
