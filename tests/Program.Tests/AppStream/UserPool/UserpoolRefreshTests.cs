/*
 * Tests UserPoolSessionAuthCore's token refresh with fakes for the token service, timer and delay.
 * InitUserpoolRefresh asks the service for a new id token, turns the token's expiry into the timer
 * interval and sets an encrypted cookie on the portal host. Failed requests are retried after
 * delays and, once attempts run out, reported through RefreshFailed. A fixed clock and a hand-made
 * token make every interval predictable.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AppStream.Api;
using AppStream.Model;
using AppStream.Userpool;
using ViewerApp.Utils;
using Xunit;

namespace Program.Tests.AppStream.UserPool
{
    public class UserpoolRefreshTests
    {
        /// <summary>
        /// A fixed clock shared by the fake's refresh-time calculation and the token expiry, so
        /// results never depend on the real time.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Fails the first Failures calls, then returns IdToken, recording the region asked for and
        /// every cookie set. With Failures = 2, calls one and two throw and call three succeeds.
        /// </summary>
        private sealed class TokenService : IUserPoolTokenService
        {
            public int Failures;
            public int Calls;
            public string Region;
            public readonly List<(string Domain, string Value)> Cookies = new List<(string, string)>();
            public string IdToken = Jwt(Now.AddHours(1));

            public Task<string> RefreshTokenAsync(UserPoolInfo userPoolInfo, string region)
            {
                Region = region;
                return ++Calls <= Failures
                    ? Task.FromException<string>(new HttpRequestException("sign-in service unreachable"))
                    : Task.FromResult(IdToken);
            }

            public double GetRefreshTimeMs(string idToken) => UserPoolTokenUtils.GetUserpoolTokenRefreshTimeMs(idToken, Now);

            /// <summary>
            /// Yields a value derived from the token length so the test can compute the expected
            /// cookie.
            /// </summary>
            public string GetEncryptedIdToken(PhotonPortalApiClient apiClient, string idToken) => "encrypted-" + idToken.Length;

            public void SetCookie(string domain, string encryptedIdToken) => Cookies.Add((domain, encryptedIdToken));
        }

        private sealed class Timer : IUserPoolSessionTimer
        {
            /// <summary>
            /// Elapsed is never raised; the tests only read Enabled and Interval.
            /// </summary>
            public event EventHandler Elapsed { add { } remove { } }
            public bool Enabled { get; private set; }
            public double Interval { get; set; }
            public void Start() => Enabled = true;
            public void Stop() => Enabled = false;
        }

        /// <summary>
        /// Records each requested delay and completes at once, so retries run without waiting.
        /// </summary>
        private sealed class Delay : IUserPoolSessionDelay
        {
            public readonly List<TimeSpan> Delays = new List<TimeSpan>();

            public Task DelayAsync(TimeSpan delay)
            {
                Delays.Add(delay);
                return Task.CompletedTask;
            }
        }

        private static readonly UserPoolInfo Info = new UserPoolInfo
        {
            Username = "user", UserPoolId = "us-east-1_pool", ClientId = "client", RefreshToken = "refresh"
        };

        [Fact]
        public async Task RefreshIsScheduledFiveMinutesBeforeTheTokenExpires()
        {
            var service = new TokenService();
            var timer = new Timer();
            var core = new UserPoolSessionAuthCore(service, timer, new Delay());

            await core.InitUserpoolRefresh(null, "https://appstream2.us-east-1.aws.amazon.com/portal", Info, "website-us-east-1");

            // The region given as website-us-east-1 reaches the service as us-east-1, and the
            // cookie goes on the portal URL's host.
            Assert.Equal("us-east-1", service.Region);
            Assert.True(timer.Enabled);
            // The token expires one hour after Now and the refresh is due five minutes earlier: 60
            // − 5 = 55 minutes, which is 3,300,000 ms.
            Assert.Equal(TimeSpan.FromMinutes(55).TotalMilliseconds, timer.Interval);
            Assert.Equal(("appstream2.us-east-1.aws.amazon.com", "encrypted-" + service.IdToken.Length), Assert.Single(service.Cookies));
        }

        [Theory]
        [InlineData(2, false)]
        [InlineData(3, true)]
        public async Task FailedRefreshesAreRetriedThenReported(int failures, bool reported)
        {
            var service = new TokenService { Failures = failures };
            var timer = new Timer();
            var delay = new Delay();
            var core = new UserPoolSessionAuthCore(service, timer, delay);
            UserpoolSessionAuth.UserPoolAuthRefreshFailedEventArgs failure = null;
            core.RefreshFailed += (sender, args) => failure = args;

            await core.InitUserpoolRefresh(null, "https://appstream2.us-east-1.aws.amazon.com/portal", Info, "us-east-1");

            // Both rows make three calls with two 60-second waits between them. With two failures,
            // the third call succeeds and the timer runs. With three, every call fails, the timer
            // stays off and RefreshFailed fires.
            Assert.Equal(3, service.Calls);
            Assert.Equal(new[] { TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60) }, delay.Delays);
            Assert.Equal(!reported, timer.Enabled);
            Assert.Equal(reported, failure != null);
        }

        [Fact]
        public async Task NoRefreshWithoutUserpoolInfo()
        {
            var service = new TokenService();
            var core = new UserPoolSessionAuthCore(service, new Timer(), new Delay());

            // Only Username is set, so without pool, client and refresh data no request is made.
            await core.InitUserpoolRefresh(null, "https://appstream2.us-east-1.aws.amazon.com/portal", new UserPoolInfo { Username = "user" }, "us-east-1");

            Assert.Equal(0, service.Calls);
        }

        /// <summary>
        /// Builds an unsigned token (alg none, empty signature) whose payload holds only exp in
        /// Unix seconds. It is encoded as base64url by trimming padding and swapping + and /. For
        /// Now plus one hour, exp is 1893459600.
        /// </summary>
        private static string Jwt(DateTime expires)
        {
            string Encode(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            long exp = new DateTimeOffset(expires).ToUnixTimeSeconds();
            return Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Encode("{\"exp\":" + exp + "}") + ".";
        }
    }
}
