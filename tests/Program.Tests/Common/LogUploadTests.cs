/*
 * Exercises AppStreamLogFileHandler.UploadAndArchiveFile against a loopback server that plays both
 * the insights API and the upload bucket. The handler asks the insights endpoint for presigned
 * upload parameters and posts the file as a form to the returned URL. It then moves the file into
 * an archive folder, or instead deletes or keeps it, by the rules in the rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WorkSpacesApps.Windows.Common.Api;
using WorkSpacesApps.Windows.Common.Log;
using WorkSpacesApps.Windows.Common.Model;
using WorkSpacesApps.Windows.Common.Store;
using WorkSpacesApps.Windows.Common.Utils;
using Xunit;

namespace Program.Tests.Common
{
    public class LogUploadTests
    {
        private const string ClientId = "0b7f8e52-3c1d-4f6a-a2b9-7d5e4c3b2a10";

        // What CustomRollingFileAppender does when a file rolls, against a loopback insights API and S3.
        // Rows: a rolled log (diagnostics allowed), a file over 20 MB, a log without consent, a metric file without consent.
        [Theory]
        [InlineData(UploadType.Log, 1000L, true, "uploaded")]
        [InlineData(UploadType.Log, 20L * 1024 * 1024 + 1, true, "deleted")]
        [InlineData(UploadType.Log, 1000L, false, "kept")]
        [InlineData(UploadType.Metric, 1000L, false, "uploaded")]
        public async Task UploadAndArchiveFile_UploadsRolledFilesByTheRules(UploadType uploadType, long length, bool diagnosticsAllowed, string outcome)
        {
            using var tree = new TempTree();
            tree.WriteViewerFiles(tree.Path("local"), ClientId, "us-east-1", DateTime.UtcNow);
            string baseUrl = null;
            // Insights requests get presigned parameters pointing back at this server's /bucket,
            // with key and policy fields. A POST to /bucket answers 204 and anything else 404.
            // baseUrl is filled in after construction because the port is known only once the
            // server starts.
            using var server = new LoopbackServer(request => request.Target.StartsWith("/insights?")
                ? new LoopbackServer.Response(200, Encoding.UTF8.GetBytes(
                    $"{{\"presignedUploadParams\":{{\"url\":\"{baseUrl}/bucket\",\"fields\":{{\"key\":\"uploads/{ClientId}\",\"policy\":\"cG9saWN5\"}}}}}}"), "application/json")
                : new LoopbackServer.Response(request.Method == "POST" && request.Target == "/bucket" ? 204 : 404));
            baseUrl = server.BaseUrl;
            var settings = new TestSettingsProvider(tree.Path("Data")) { DiagnosticInfoCollectionAllowed = diagnosticsAllowed };
            var handler = new AppStreamLogFileHandler(new ClientInsightsApiClient(server.BaseUrl + "/insights"), settings,
                new UserProfileClientIdDiscovery(tree.Path("local"), null), new S3Uploader());

            // Metric and log files live in different folders, each with its own archive folder
            // beneath it.
            var dir = uploadType == UploadType.Metric ? settings.MetricsDir : settings.LogFileDir;
            // The 4242 in the name is the value the query's processIdentifier is expected to
            // carry.
            var name = $"service-4242-{Guid.NewGuid():N}.log";
            var file = Path.Combine(dir, name);
            using (var stream = File.Create(file))
            {
                stream.Write(Encoding.ASCII.GetBytes("2026-12-10 INFO rolled line\n"));
                // SetLength pads the one text line with zero bytes up to the row's size; the
                // oversized row is 20 × 1024 × 1024 + 1 = 20,971,521 bytes.
                stream.SetLength(length);
            }

            await handler.UploadAndArchiveFile(file, uploadType, CancellationToken.None);

            var archived = Path.Combine(dir, "archive", name);
            // Uploaded files move to archive, deleted ones are gone from both places, and kept
            // ones stay where they were.
            Assert.Equal(outcome == "kept", File.Exists(file));
            Assert.Equal(outcome == "uploaded", File.Exists(archived));
            var requests = server.Requests.ToArray();
            if (outcome != "uploaded")
            {
                Assert.Empty(requests);
                return;
            }
            var fileType = uploadType == UploadType.Metric ? "metric" : "log";
            // The query is compared only up to lastWriteTimestamp, whose value depends on the
            // file's write time.
            Assert.Equal($"/insights?clientIdentifier={ClientId}&fileType={fileType}&processIdentifier=4242", requests[0].Target.Substring(0, requests[0].Target.IndexOf("&lastWriteTimestamp")));
            Assert.EndsWith("&requestType=root&fileExtensionName=log", requests[0].Target);
            var form = Encoding.ASCII.GetString(requests[1].Body);
            // The form sends key, then policy, then the file, and carries both the presigned key
            // and the file's text.
            Assert.True(form.IndexOf("name=key") < form.IndexOf("name=policy") && form.IndexOf("name=policy") < form.IndexOf("name=file"));
            Assert.Contains($"uploads/{ClientId}", form);
            Assert.Contains("rolled line", form);
        }
    }
}
