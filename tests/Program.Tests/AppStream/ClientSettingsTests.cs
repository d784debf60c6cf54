/*
 * Exercises the client's settings and start-up helpers against real files in a per-test temporary
 * folder, or against small in-memory fakes of the configuration store and the CefSharp cookie
 * manager. File-backed tests create a fresh provider or store on the same path to show that values
 * survive a reload. The class joins the AppStreamStaticState collection, which xUnit runs
 * serially, because the cookie test works on the static CookieJar and clears it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AppStream;
using AppStream.Api.Auth;
using AppStream.Api.Auth.Saml.Pkce;
using AppStream.Cef;
using AppStream.Infrastructure;
using AppStream.Log;
using AppStream.Model;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Xunit;

namespace Program.Tests.AppStream
{
    [Collection(AppStreamStaticState.Name)]
    public class ClientSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; only code
        /// that writes into it creates it, hence the existence check in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "appstream-settings-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        [Theory]
        [InlineData("amazonappstream:", "https://portal.example/start?fleet=f1", "https://portal.example/start?fleet=f1")]
        [InlineData("amazonappstream:", null, null)]
        [InlineData("appstream:", "https://portal.example/start", null)]
        public void CommandLine_DecodesTheProtocolStreamingUrl(string scheme, string url, string expected)
        {
            // A null url means input that is not valid base64, since '*' is outside the base64
            // alphabet; for example "amazonappstream:not*base64" must parse to a null URL.
            var value = scheme + (url == null ? "not*base64" : Convert.ToBase64String(Encoding.UTF8.GetBytes(url)));

            var configuration = AppStreamCommandLineParser.Parse(new[] { "--protocol-streaming-url", value });

            // Only the amazonappstream: prefix yields a URL; in the third case the same kind of
            // valid base64 behind appstream: gives null.
            Assert.Equal(expected, configuration.ProtocolStreamingUrl);
        }

        [Fact]
        public void ClientId_IsCreatedOnceKeptAndRenewedWhenMalformed()
        {
            // The file does not exist yet, so the first provider has to create it.
            var file = Path.Combine(_dir, ".client_id");

            var clientId = new AppStreamClientIdProvider(new AppStreamFileSystem(), _dir, file).GetClientId();
            var again = new AppStreamClientIdProvider(new AppStreamFileSystem(), _dir, file).GetClientId();
            // Overwriting the file with a non-GUID value makes the third provider treat it as
            // malformed and write a new GUID.
            File.WriteAllText(file, "not-a-client-id-value\n");
            var renewed = new AppStreamClientIdProvider(new AppStreamFileSystem(), _dir, file).GetClientId();

            Assert.True(Guid.TryParse(clientId, out _));
            Assert.Equal(clientId, again);
            Assert.True(Guid.TryParse(renewed, out _));
            Assert.NotEqual(clientId, renewed);
            // Trim tolerates a trailing newline in the stored file.
            Assert.Equal(renewed, File.ReadAllText(file).Trim());
        }

        [Fact]
        public void UserPreferences_AreSavedAndReadBack()
        {
            // The preferences subfolder does not exist beforehand, so the save has to create it
            // for the reload to find anything.
            var file = Path.Combine(_dir, "preferences", "user_preferences.json");
            var store = new UserPreferenceStore(new AppStreamFileSystem(), file);

            store.Put(Constants.LastAccessedRegion, "eu-west-1");
            store.PutSubKey("drives", "C:", "shared");
            store.Put("removed", "x");
            store.Remove("removed");

            // A second store on the same file sees only what the first one persisted.
            var reloaded = new UserPreferenceStore(new AppStreamFileSystem(), file);
            // Reading back with the literal "lastAccessedRegion" also pins the value of
            // Constants.LastAccessedRegion.
            Assert.Equal("eu-west-1", reloaded.Get("lastAccessedRegion"));
            Assert.Equal("shared", reloaded.GetSubKey("drives", "C:"));
            Assert.False(reloaded.Contains("removed"));
        }

        // The installed client keeps its marker beside the client id; without an updater installed the legacy marker is used.
        [Theory]
        [InlineData(true, "installed")]
        [InlineData(false, "legacy")]
        public void FirstRunMarker_IsSetAndRemoved(bool updaterInstalled, string expectedMarker)
        {
            Directory.CreateDirectory(_dir);
            // Only the presence of this file differs between the two cases; the none.exe path is
            // never created.
            var updater = Path.Combine(_dir, "updater.exe");
            if (updaterInstalled)
            {
                File.WriteAllText(updater, "");
            }
            var provider = new AppFirstRunProvider(new AppStreamFileSystem(), Path.Combine(_dir, "none.exe"), updater,
                Path.Combine(_dir, "installed"), Path.Combine(_dir, "legacy"));

            // The marker is absent at first, present after Set and gone again after Remove.
            Assert.False(provider.IsFirstRunAfterInstallation());
            provider.SetFirstRunAfterInstallationFlag();
            Assert.True(provider.IsFirstRunAfterInstallation());
            Assert.True(File.Exists(Path.Combine(_dir, expectedMarker)));
            provider.RemoveFirstRunAfterInstallationFlag();
            Assert.False(provider.IsFirstRunAfterInstallation());
        }

        /// <summary>
        /// Keeps current-user values in a dictionary and answers null for every local-machine
        /// lookup; Region feeds GetLastAccessedRegion for the installer URI test.
        /// </summary>
        private sealed class MemoryConfigurationStore : IAppConfigurationStore
        {
            public Dictionary<string, string> CurrentUser { get; } = new Dictionary<string, string>();
            public string Region { get; set; }
            public void SetCurrentUserValue(string name, string value) => CurrentUser[name] = value;
            public string GetCurrentUserValue(string name) => CurrentUser.TryGetValue(name, out var value) ? value : null;
            public string GetLocalMachineValue(string name) => null;
            public IAppConfigurationKey OpenLocalMachineSubkey() => null;
            public string GetLastAccessedRegion() => Region;
            public bool IsUsbDriverUptoDate() => true;
        }

        // EULA acceptance holds for the accepted version and older ones; a newer EULA has to be accepted again.
        [Theory]
        [InlineData("1.0", "1.0", true)]
        [InlineData("1.0", "2.0", false)]
        public void Eula_IsAcceptedUpToTheAcceptedVersion(string acceptedVersion, string currentVersion, bool accepted)
        {
            var store = new MemoryConfigurationStore();
            var configuration = new AppConfigurationManager(store);
            // Nothing is stored yet, so no version counts as accepted.
            Assert.False(configuration.IsEulaAccepted(currentVersion));

            configuration.SaveEulaAcceptance(acceptedVersion);

            // Example: accepting 1.0 and then asking about 2.0 gives false.
            Assert.Equal(accepted, configuration.IsEulaAccepted(currentVersion));
        }

        [Fact]
        public void DiagnosticsConsent_IsConfiguredOnlyOnceSaved()
        {
            var configuration = new AppConfigurationManager(new MemoryConfigurationStore());
            // An unsaved choice counts as neither configured nor allowed.
            Assert.False(configuration.IsDiagnosticInfoCollectionConfigured());
            Assert.False(configuration.IsDiagnosticInfoCollectionAllowed());

            configuration.SaveDiagnosticInfoCollectionConfiguration(true);

            Assert.True(configuration.IsDiagnosticInfoCollectionConfigured());
            Assert.True(configuration.IsDiagnosticInfoCollectionAllowed());
        }

        [Theory]
        [InlineData(null, 1)]
        [InlineData("eu-west-1", 2)]
        [InlineData("us-isob-east-1", 1)]
        public void InstallerUris_FollowTheLastAccessedRegion(string region, int count)
        {
            // A null region expects one URI containing "windows", eu-west-1 expects two with the
            // region in the first, and us-isob-east-1 expects one that still contains the region
            // name.
            var uris = new AppConfigurationManager(new MemoryConfigurationStore { Region = region }).GetAppStreamInstallerUris();

            Assert.Equal(count, uris.Length);
            Assert.Contains(region ?? "windows", uris[0]);
        }

        [Fact]
        public void Pkce_S256ChallengeMatchesRfc7636()
        {
            var verifier = PkceCodeGenerator.GenerateRandomCodeVerifier();

            // 43 characters is the length of 32 bytes in unpadded base64url, whose URL-safe
            // alphabet uses '-' and '_' in place of '+' and '/'.
            Assert.Equal(43, verifier.Length);
            Assert.DoesNotContain('+', verifier);
            Assert.DoesNotContain('/', verifier);
            // The S256 challenge is the unpadded base64url SHA-256 of the verifier, checked here
            // against a fixed verifier and challenge pair.
            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
                PkceCodeGenerator.GenerateCodeChallenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk", PkceCodeGenerator.CodeChallengeMethod.S256));
        }

        /// <summary>
        /// When Answer is true the visitor sees two cookies, at indexes 0 and 1 of a total of 2,
        /// the second one HttpOnly. When false the visitor is never called, so the visit never
        /// reports completion.
        /// </summary>
        private sealed class TwoCookieManager : ICookieManager
        {
            public bool Answer { get; set; } = true;
            public bool DeleteCookies(string url, string name) => true;
            public bool VisitAllCookies(ICookieVisitor visitor) => VisitUrlCookies(null, true, visitor);

            public bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor)
            {
                if (Answer)
                {
                    var delete = false;
                    visitor.Visit(new Cookie { Name = "a", Value = "1", Domain = "portal.example", Path = "/" }, 0, 2, ref delete);
                    visitor.Visit(new Cookie { Name = "b", Value = "2", Domain = "portal.example", Path = "/", HttpOnly = true }, 1, 2, ref delete);
                }
                return true;
            }
        }

        // The browser's cookies are copied into the jar the portal API sends; a visit that never ends leaves the jar empty.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RevisitAuthCookies_CopiesTheBrowserCookiesIntoTheJar(bool browserAnswers)
        {
            var request = new StartStreamingRequest { ApiEndpoint = "https://portal.example/" };

            // 200 bounds the wait; with browserAnswers false the visitor is never called and the
            // call is expected to return false.
            var copied = AppStreamBrowserUtils.RevisitAuthCookies(request, new TwoCookieManager { Answer = browserAnswers }, 200);

            // The jar is queried for a URL under the request's ApiEndpoint host, where the
            // cookies' domain and "/" path both match.
            var cookies = CookieJar.GetCookies().GetCookies(new Uri("https://portal.example/api"));
            Assert.Equal(browserAnswers, copied);
            Assert.Equal(browserAnswers ? 2 : 0, cookies.Count);
            // b is the HttpOnly cookie, so finding it shows that HttpOnly cookies are copied as
            // well.
            Assert.Equal(browserAnswers ? "2" : null, cookies["b"]?.Value);
            // CookieJar is static, so it is cleared for the tests that follow.
            CookieJar.Clear();
        }

        [Fact]
        public void StartStreamingRequest_FromThePortalKeepsTheChosenApp()
        {
            var portalJson = "{\"appId\":\"notepad\",\"appLaunchClickTimeInUtc\":1700000000000,\"userName\":\"jane\",\"region\":\"eu-west-1\"," +
                             "\"csrfToken\":{\"tokenName\":\"x-csrf\",\"tokenValue\":\"secret\"}}";
            // The portal JSON names (appId, appLaunchClickTimeInUtc, csrfToken) differ from the
            // property names, so the mapping has to come from the StartStreamingRequest type
            // itself rather than from the default resolver.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, ContractResolver = new DefaultContractResolver() };

            var request = JsonConvert.DeserializeObject<StartStreamingRequest>(portalJson, settings);
            // The loggable form keeps the app id but must leave out the CSRF token value and the
            // user name.
            var loggable = request.ToLoggableString();

            Assert.Equal("notepad", request.ApplicationId);
            Assert.Equal(1700000000000d, request.ApplicationClickTimeInUtc);
            Assert.Equal("x-csrf", request.CSRFToken.TokenName);
            Assert.Contains("\"appId\":\"notepad\"", loggable);
            Assert.DoesNotContain("secret", loggable);
            Assert.DoesNotContain("jane", loggable);
        }
    }
}
