/*
 * Runs the log upload engine against a loopback server that plays both the insights API, which
 * hands out presigned upload parameters, and the S3 endpoint that receives multipart posts. A fake
 * environment and a metrics recorder stand in for the rest. Each test writes files into fresh
 * temporary log, metric and crash-dump folders, creates and initializes a handler, then checks the
 * recorded server calls, which files ended up archived, kept or deleted, and which metrics were
 * emitted. The environment's Age moves Now forward to simulate elapsed days, and its Delay returns
 * at once, so retries run without waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch;
using AppStream.Api;
using AppStream.Log;
using Xunit;

namespace Program.Tests.AppStream
{
    // The engine behind the AppStreamLogFileHandler facade, built as the facade's factory builds it but pointed at a
    // loopback insights API and S3 (the facade's endpoint is a constant) and at temporary folders.
    public class LogFileHandlerTests : IDisposable
    {
        private const string ClientId = "6f1d2c3b-4a5e-4f60-8a7b-9c0d1e2f3a4b";

        private sealed class TestEnvironment : IAppStreamLogFileEnvironment
        {
            public bool DiagnosticsAllowed { get; set; }
            public string CurrentLogFile { get; set; }
            public TimeSpan Age { get; set; }
            /// <summary>
            /// Only local time is shifted by Age; UtcNow stays real.
            /// </summary>
            public DateTime Now => DateTime.Now + Age;
            public DateTime UtcNow => DateTime.UtcNow;
            /// <summary>
            /// 4321 matches the process id in the current log file names, which the diagnostic-logs
            /// test expects in the query.
            /// </summary>
            public int ProcessId => 4321;
            public bool IsDiagnosticInfoCollectionAllowed() => DiagnosticsAllowed;
            public string GetClientId() => ClientId;

            /// <summary>
            /// Only the handler's own appender name maps to the current log file; any other name
            /// gets null.
            /// </summary>
            public string GetCurrentAppenderFile(string appenderName)
                => appenderName == AppStreamLogFileHandlerCore.LogAppenderName ? CurrentLogFile : null;

            public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;

            public void ShutdownLogging()
            {
            }
        }

        private sealed class RecordedMetrics : IAppStreamLogFileMetrics
        {
            public List<string> Names { get; } = new List<string>();
            /// <summary>
            /// Counts are recorded as name=value so tests can assert strings like
            /// LogFileUpload.success=1; times record only the name.
            /// </summary>
            public void EmitCount(string metricName, double value) => Names.Add($"{metricName}={value}");
            public void EmitTime(string metricName, double value, StandardUnit unit) => Names.Add(metricName);
        }

        private readonly string _root = Path.Combine(Path.GetTempPath(), "appstream-logs-" + Guid.NewGuid().ToString("N"));
        private readonly TestEnvironment _environment = new TestEnvironment();
        private readonly RecordedMetrics _metrics = new RecordedMetrics();
        private readonly PortalServer _server;
        /// <summary>
        /// Status returned for every non-insights call. It is read when a call arrives, so a test
        /// can change it after the server starts, as the refused-upload test does with 403.
        /// </summary>
        private int _s3Status = 204;

        public LogFileHandlerTests()
        {
            // The insights reply points the upload URL back at this server's /s3 path and supplies
            // the key and policy form fields that the S3 post must carry.
            _server = new PortalServer(call => call.Path == "/insights"
                ? new PortalServer.Reply(200, $"{{\"presignedUploadParams\":{{\"url\":\"{BaseUrl}/s3\",\"fields\":{{\"key\":\"uploads/k1\",\"policy\":\"p1\"}}}}}}")
                : new PortalServer.Reply(_s3Status));
        }

        private string BaseUrl => _server.BaseUrl;
        private string LogDir => Path.Combine(_root, "logs");
        private string MetricsDir => Path.Combine(_root, "metrics");
        private string CrashDumpDir => Path.Combine(_root, "crash_dumps");

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_root, true);
        }

        private AppStreamLogFileHandlerCore CreateHandler()
        {
            var handler = new AppStreamLogFileHandlerCore(new ClientInsightsApiClient(BaseUrl + "/insights"), new S3PresignedPostUploader(),
                _environment, _metrics, LogDir, MetricsDir, CrashDumpDir);
            // Initialize runs before any test work; the retention test relies on it to clear old
            // archives and temp files.
            handler.Initialize();
            return handler;
        }

        private static string WriteFile(string dir, string name, long length)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            using (var file = File.Create(path))
            {
                // SetLength gives the file its size without writing data; the single 'L' byte goes
                // at the start only for non-empty files, so length 0 yields an empty file.
                file.SetLength(length);
                if (length > 0)
                {
                    file.WriteByte((byte)'L');
                }
            }
            return path;
        }

        private PortalServer.Call[] Calls(string path) => _server.Calls.Where(c => c.Path == path).ToArray();

        [Fact]
        public async Task OldFiles_AreUploadedAndArchived_ButNotTheFileBeingWritten()
        {
            _environment.DiagnosticsAllowed = true;
            // Both old files carry process id 1234; the current log carries 4321 and must stay
            // where it is.
            var log = WriteFile(LogDir, "appstreamclient-1234-2026-01-01.log", 100);
            var metric = WriteFile(MetricsDir, "metrics-1234-2026-01-01.log", 100);
            _environment.CurrentLogFile = WriteFile(LogDir, "appstreamclient-4321-2026-01-02.log", 100);

            await CreateHandler().AsyncUploadAndArchiveOldFiles(CancellationToken.None);

            var presigns = Calls("/insights");
            // Two presign calls, log first and metric second, show that the current log was not
            // uploaded.
            Assert.Equal(2, presigns.Length);
            Assert.Contains($"clientIdentifier={ClientId}", presigns[0].Query);
            // The process identifier is taken from the file name, 1234 here.
            Assert.Contains("fileType=log&processIdentifier=1234", presigns[0].Query);
            Assert.Contains("fileType=metric&processIdentifier=1234", presigns[1].Query);
            Assert.Contains("requestType=root", presigns[0].Query);
            var post = Calls("/s3")[0];
            Assert.StartsWith("multipart/form-data", post.ContentType);
            Assert.Contains("uploads/k1", post.Body);
            // The multipart body carries both the presigned key field and the file part named
            // after the uploaded log.
            Assert.Contains("name=file; filename=appstreamclient-1234-2026-01-01.log", post.Body);
            Assert.True(File.Exists(Path.Combine(LogDir, "archive", Path.GetFileName(log))));
            Assert.True(File.Exists(Path.Combine(MetricsDir, "archive", Path.GetFileName(metric))));
            Assert.True(File.Exists(_environment.CurrentLogFile));
            Assert.Contains("LogFileUpload.success=1", _metrics.Names);
        }

        // Metric files always go up; logs only with the user's diagnostics consent, otherwise they stay until retention;
        // empty files and files over 20 MB are deleted.
        [Theory]
        [InlineData(UploadType.Log, 100L, false, "kept")]
        [InlineData(UploadType.Metric, 100L, false, "uploaded")]
        [InlineData(UploadType.Log, 20L * 1024 * 1024 + 1, true, "deleted")]
        public async Task UploadAndArchiveFile_FollowsTheUploadRules(UploadType uploadType, long length, bool diagnosticsAllowed, string outcome)
        {
            // Example: the third case writes 20 * 1024 * 1024 + 1 = 20971521 bytes, one byte over
            // 20 MiB, and expects deletion even with consent.
            _environment.DiagnosticsAllowed = diagnosticsAllowed;
            var dir = uploadType == UploadType.Log ? LogDir : MetricsDir;
            var file = WriteFile(dir, "file-77-x.log", length);

            await CreateHandler().UploadAndArchiveFile(file, uploadType, CancellationToken.None);

            // The outcome is read back from disk: archived means uploaded, still in place means
            // kept, and neither means deleted.
            var archived = File.Exists(Path.Combine(dir, "archive", "file-77-x.log"));
            var actual = archived ? "uploaded" : File.Exists(file) ? "kept" : "deleted";
            Assert.Equal(outcome, actual);
            // Exactly one S3 post when the file was archived, none otherwise.
            Assert.Equal(archived ? 1 : 0, Calls("/s3").Length);
        }

        [Fact]
        public async Task RefusedUpload_IsRetriedThenTheFileIsKept()
        {
            // Every S3 post now gets 403, while the insights call still succeeds.
            _s3Status = 403;
            var file = WriteFile(MetricsDir, "metrics-1234-x.log", 100);

            await CreateHandler().UploadAndArchiveFile(file, UploadType.Metric, CancellationToken.None);

            // Three posts reach the server, and because Delay returns at once the retries take no
            // wall time.
            Assert.Equal(3, Calls("/s3").Length);
            // The refused file stays in place unarchived, and an error metric is recorded.
            Assert.True(File.Exists(file));
            Assert.Contains("MetricFileUpload.error=1", _metrics.Names);
        }

        [Fact]
        public async Task DiagnosticLogs_UploadACopyOfTheCurrentLog()
        {
            _environment.CurrentLogFile = WriteFile(LogDir, "appstreamclient-4321-2026-01-02.log", 100);
            var handler = CreateHandler();

            // DiagnosticsAllowed is left at false here, yet the diagnostic upload is expected to
            // go ahead.
            await handler.UploadDiagnosticLogsAsync(new CancellationTokenSource());
            handler.WaitForDiagnosticLogsCountDown();

            var presign = Assert.Single(Calls("/insights"));
            Assert.Contains("fileType=log&processIdentifier=4321", presign.Query);
            Assert.Contains("requestType=diagnostic-logs", presign.Query);
            Assert.Single(Calls("/s3"));
            Assert.True(File.Exists(_environment.CurrentLogFile));
            // Directory.GetFiles throws if tmp is missing, so this also requires the tmp folder to
            // exist, and its emptiness shows the copy was removed after upload.
            Assert.Empty(Directory.GetFiles(Path.Combine(LogDir, "tmp")));
            Assert.Contains("DiagnosticLogsUpload.success=1", _metrics.Names);
        }

        [Fact]
        public async Task CrashDumps_AreUploadedWithTheUsersAgreement()
        {
            // Diagnostics consent is off, yet the dump is expected to be uploaded and archived.
            _environment.DiagnosticsAllowed = false;
            var dump = WriteFile(CrashDumpDir, "crash_dump-[42]-2026-01-01-10-00-00.dmp", 100);

            await CreateHandler().UploadCrashDumpFilesAsync(new CancellationTokenSource());

            var presign = Assert.Single(Calls("/insights"));
            // The bracketed process id [42] from the dump name is URL-encoded as %5B42%5D in the
            // query.
            Assert.Contains("fileType=crash_dump&processIdentifier=%5B42%5D", presign.Query);
            Assert.Contains("fileExtensionName=dmp", presign.Query);
            Assert.True(File.Exists(Path.Combine(CrashDumpDir, "archive", Path.GetFileName(dump))));
        }

        [Fact]
        public void Initialize_DropsArchivesPastRetentionAndTempFiles()
        {
            var fresh = WriteFile(Path.Combine(LogDir, "archive"), "a-1-x.log", 10);
            WriteFile(Path.Combine(LogDir, "tmp"), "t-1-x.log", 10);
            // With Now moved 13 days ahead the archive is still within retention, but the tmp
            // folder is removed whatever its age.
            _environment.Age = TimeSpan.FromDays(13);
            CreateHandler();
            Assert.True(File.Exists(fresh));
            Assert.False(Directory.Exists(Path.Combine(LogDir, "tmp")));

            // At 15 days the same archive is past retention, so the limit lies between 13 and 15
            // days.
            _environment.Age = TimeSpan.FromDays(15);
            CreateHandler();
            Assert.False(File.Exists(fresh));
        }
    }
}
