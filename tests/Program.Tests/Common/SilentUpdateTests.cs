/*
 * Runs one update check of SilentUpdateScheduler against a TLS loopback server that serves an RSS
 * feed and an installer, then reads the captured log and metrics. The feed's enclosure names the
 * version, the DSA signature and the installer URL. SilentUpdateWorker compares the feed version
 * with the product version, downloads the installer, and checks it with DsaSignatureFileValidator
 * and an Authenticode check. The certificate trusted for the server is removed again in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WorkSpacesApps.Windows.Common.AutoUpdate;
using WorkSpacesApps.Windows.Common.Metric;
using WorkSpacesApps.Windows.Common.Store;
using WorkSpacesApps.Windows.Common.Utils;
using Xunit;

namespace Program.Tests.Common
{
    /// <summary>
    /// In the LogCollection collection because it reads LogCapture.
    /// </summary>
    [Collection(LogCollection.Name)]
    public class SilentUpdateTests
    {
        /// <summary>
        /// The client id written into alice's viewer files and expected as the heartbeat's CID.
        /// </summary>
        private const string ClientId = "6f1c2c1e-8d7a-4b7e-9a51-3f0c5d2b9e10";

        // The service's update check (AutoUpdateService) with a feed and an installer on loopback over TLS;
        // the regional feed is unreachable, so every check falls over to the default feed.
        [Theory]
        [InlineData("2.0.0.0", true, "Permanent failure", new[] { "FeedUrlUnreachable", "DownloadSuccess", "InstallerNotAuthenticodeSigned", "InvalidInstallerSignature" }, "CheckForUpdatesSuccess")]
        [InlineData("1.0.0.0", true, "result=AlreadyLatest", new[] { "FeedUrlUnreachable", "CheckForUpdatesSuccess" }, "DownloadStarted")]
        [InlineData("2.0.0.0", false, "Permanent failure", new[] { "FeedUrlUnreachable", "DownloadSuccess", "InvalidInstallerSignature" }, "InstallerNotAuthenticodeSigned")]
        public async Task CheckForUpdates_DownloadsAndVerifiesTheFeedsInstaller(string feedVersion, bool validSignature, string expectedLog, string[] expectedMetrics, string absentMetric)
        {
            // In the first row, a newer version downloads and is refused as a permanent failure,
            // with both the Authenticode and signature metrics. In the second, the product's own
            // version stops as already latest before any download starts. In the third, a bad DSA
            // signature fails without the Authenticode metric being emitted.
            using var tree = new TempTree();
            // The installer is 200,000 random bytes.
            var installer = RandomNumberGenerator.GetBytes(200_000);
            using var dsa = DSA.Create(1024);
            File.WriteAllText(tree.Path("dsa_pub.pem"), dsa.ExportSubjectPublicKeyInfoPem());
            // For the bad-signature row the reversed bytes are signed, so the signature does not
            // match the served installer.
            var signed = validSignature ? installer : installer.Reverse().ToArray();
            // The signature is made over the SHA-1 digest of the bytes, which SignData hashes once
            // more with SHA-1, in DER sequence format; the validator reads the public key from
            // dsa_pub.pem.
            var signature = Convert.ToBase64String(dsa.SignData(SHA1.HashData(signed), HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence));

            var certificate = LoopbackServer.CreateTrustedCertificate();
            try
            {
                string baseUrl = null;
                // The feed sets no initial delay and a 100 MBps download limit. The installer path
                // serves the random bytes, and anything else gets 404. baseUrl is set after
                // construction because the port is known only then.
                using var server = new LoopbackServer(request => request.Target switch
                {
                    "/installers/windows/wsappsupdate.xml" => new LoopbackServer.Response(200, Encoding.UTF8.GetBytes(
                        $"<rss version=\"2.0\"><channel><title>Updates</title><item><title>{feedVersion}</title>" +
                        $"<enclosure url=\"{baseUrl}/installer.msi\" version=\"{feedVersion}\" dsaSignature=\"{signature}\" length=\"{installer.Length}\" type=\"application/octet-stream\" />" +
                        "<maxInitialDelayMinutes>0</maxInitialDelayMinutes><downloadRateLimitMBps>100</downloadRateLimitMBps></item></channel></rss>"), "application/xml"),
                    "/installer.msi" => new LoopbackServer.Response(200, installer),
                    _ => new LoopbackServer.Response(404),
                }, certificate);
                baseUrl = server.BaseUrl;

                tree.WriteViewerFiles(tree.Path("Users", "alice", "AppData", "Local"), ClientId, "us-west-2", DateTime.UtcNow);
                var settings = new TestSettingsProvider(tree.Path("Data"))
                {
                    AppStreamInstallerUri = server.BaseUrl + "/installers/windows/wsappsupdate.xml",
                    AppStreamRegionalUri = LoopbackServer.ClosedUrl() + "/installers/windows/{0}/wsappsupdate.xml",
                };
                // The system folder has no viewer files, so the region and client id come from
                // alice's profile under Users.
                var userPreferenceStore = new UserProfileRegionDiscovery(tree.Path("system"), tree.Path("Users"));
                var metricHandler = new AppStreamMetricHandler(settings, userPreferenceStore, new UserProfileClientIdDiscovery(tree.Path("system"), tree.Path("Users")));
                var worker = new SilentUpdateWorker(new TestAppConfig { ProductVersion = "1.0.0.0" }, new DsaSignatureFileValidator(tree.Path("dsa_pub.pem")), settings, metricHandler);
                LogCapture.Start();

                await new SilentUpdateScheduler(userPreferenceStore, settings, metricHandler, worker).CheckForUpdates();

                Assert.True(LogCapture.Logged(expectedLog));
                var metricNames = LogCapture.MetricNames;
                Assert.All(expectedMetrics, name => Assert.Contains(name, metricNames));
                Assert.DoesNotContain(absentMetric, metricNames);
                // The installer is fetched only when the feed offers a version other than 1.0.0.0.
                Assert.Equal(feedVersion != "1.0.0.0", server.Requests.Any(r => r.Method == "GET" && r.Target == "/installer.msi"));
                // Every row emits the heartbeat, tagged with the client id from alice's files.
                var heartBeat = LogCapture.Metrics.First(m => (string)m["MetricName"] == "CheckForUpdatesHeartBeat");
                Assert.Contains(heartBeat["Dimensions"], d => (string)d["Name"] == "CID" && (string)d["Value"] == ClientId);
            }
            finally
            {
                // Removes the certificate from the Root store even when an assertion fails.
                LoopbackServer.Untrust(certificate);
            }
        }
    }
}
