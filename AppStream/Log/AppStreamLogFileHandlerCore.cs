/*
 * Sends the client's log, metric and crash dump files to an upload service, moves each sent file
 * into an archive folder for its type, and deletes archived and unsent files once they are old
 * enough. Each public entry point passes files to the private UploadAndArchiveFile. That method
 * skips files still in use, deletes files of an unusable size, checks consent, and archives a file
 * only after a successful upload. UploadFile fetches upload parameters once per file and retries
 * the post. Initialize should run first so the archive folders exist and stale temp copies are
 * gone. Diagnostic log uploads share a counter and lock with WaitForDiagnosticLogsCountDown, which
 * lets shutdown wait for them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch;
using AppStream.Api;
using log4net;

namespace AppStream.Log
{
    /// <summary>
    /// Uploads the client's log, metric and crash dump files and keeps their archive.
    /// </summary>
    internal sealed class AppStreamLogFileHandlerCore
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamLogFileHandlerCore));

        // Names of the file appenders in Log4Net.config whose current files are still being written.
        internal const string LogAppenderName = "LogFileAppender";
        internal const string MetricsAppenderName = "MetricsFileAppender";

        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes; a file of exactly that length is still uploaded,
        /// but one byte more and it is deleted instead.
        /// </summary>
        private const int MaxUploadLengthBytes = 1024 * 1024 * 20; //20mb
        /// <summary>
        /// Compared against fractional days, so a file must be strictly older than 14 days (for
        /// example 14.5) before DeleteIfPastRetention removes it.
        /// </summary>
        private const int FileRetentionTimeInDays = 14;
        /// <summary>
        /// Counts attempts, not retries: one try plus two more, with WaitBetweenRetry only between
        /// attempts, so at most 4 s of waiting per file.
        /// </summary>
        private const int MaxUploadRetryCount = 3;
        private static readonly TimeSpan WaitBetweenRetry = TimeSpan.FromSeconds(2);
        /// <summary>
        /// A single bound for WaitForDiagnosticLogsCountDown, measured from its call and not reset
        /// per upload.
        /// </summary>
        private static readonly TimeSpan DiagnosticLogsWaitTimeout = TimeSpan.FromSeconds(30);
        private const string ArchiveFolder = "archive";
        private const string TempFolder = "tmp";

        private readonly IClientInsightsApiClient _clientInsightsApiClient;
        private readonly IAppStreamLogFileUploader _uploader;
        private readonly IAppStreamLogFileEnvironment _environment;
        private readonly IAppStreamLogFileMetrics _metrics;

        private readonly string _logFileDir;
        private readonly string _metricsDir;
        private readonly string _crashDumpDir;
        private readonly string _logFileTmpDir;
        /// <summary>
        /// Every upload type has an archive folder, so the indexer in UploadAndArchiveFile finds a
        /// key for any type passed to it.
        /// </summary>
        private readonly Dictionary<UploadType, string> _uploadTypeToArchiveDir;
        /// <summary>
        /// Metric has no entry, so ClearTempFiles only deletes the log and crash dump temp folders.
        /// </summary>
        private readonly Dictionary<UploadType, string> _uploadTypeToTempDir;

        private readonly object _diagnosticLogsLock = new object();
        /// <summary>
        /// Guarded by _diagnosticLogsLock; it goes up at the start of each diagnostic upload and
        /// down in its finally, so it returns to zero even when the upload throws.
        /// </summary>
        private int _diagnosticLogsUploadsInProgress;

        internal AppStreamLogFileHandlerCore(IClientInsightsApiClient clientInsightsApiClient,
            IAppStreamLogFileUploader uploader,
            IAppStreamLogFileEnvironment environment,
            IAppStreamLogFileMetrics metrics,
            string logFileDir,
            string metricsDir,
            string crashDumpDir)
        {
            _clientInsightsApiClient = clientInsightsApiClient;
            _uploader = uploader;
            _environment = environment;
            _metrics = metrics;
            _logFileDir = logFileDir;
            _metricsDir = metricsDir;
            _crashDumpDir = crashDumpDir;
            _logFileTmpDir = Path.Combine(logFileDir, TempFolder);

            _uploadTypeToArchiveDir = new Dictionary<UploadType, string>
            {
                { UploadType.Log, Path.Combine(logFileDir, ArchiveFolder) },
                { UploadType.Metric, Path.Combine(metricsDir, ArchiveFolder) },
                { UploadType.CrashDump, Path.Combine(crashDumpDir, ArchiveFolder) }
            };

            _uploadTypeToTempDir = new Dictionary<UploadType, string>
            {
                { UploadType.Log, _logFileTmpDir },
                { UploadType.CrashDump, Path.Combine(crashDumpDir, TempFolder) }
            };
        }

        /// <summary>
        /// If creating one folder throws, the remaining folders are not created, but pruning still
        /// runs for each folder and ClearArchivedFiles logs the error for one that is missing.
        /// </summary>
        public void Initialize()
        {
            try
            {
                Log.Info("Setting up archive directories");
                foreach (var archiveDir in _uploadTypeToArchiveDir.Values)
                {
                    Directory.CreateDirectory(archiveDir);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to set up archive directories.", ex);
            }

            foreach (var archiveDir in _uploadTypeToArchiveDir.Values)
            {
                ClearArchivedFiles(archiveDir);
            }

            ClearTempFiles();
        }

        public Task UploadAndArchiveFile(string filePath, UploadType uploadType, CancellationToken cancellationToken)
        {
            return UploadAndArchiveFile(filePath, uploadType, false, cancellationToken);
        }

        public Task AsyncUploadAndArchiveOldFiles(CancellationToken cancellationToken)
        {
            // Because the token is also passed to Task.Run, a token that is already cancelled
            // gives a cancelled task without scanning any folder.
            return Task.Run(() => UploadAndArchiveLogAndMetricFiles(cancellationToken), cancellationToken);
        }

        public void UploadAndArchiveFilesOnAppClose(CancellationToken cancellationToken)
        {
            // Closes the current files so that they are uploaded too.
            _environment.ShutdownLogging();
            // Blocks the caller until every log file and then every metric file has been tried
            // once in turn; errors for each file are logged inside UploadAndArchiveFile.
            UploadAndArchiveLogAndMetricFiles(cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uploads a copy of the current log file on the user's request.
        /// </summary>
        public async Task UploadDiagnosticLogsAsync(CancellationTokenSource cancellationTokenSource)
        {
            // Incremented before the try, so the decrement in the finally always has a matching
            // increment.
            lock (_diagnosticLogsLock)
            {
                _diagnosticLogsUploadsInProgress++;
            }

            var stopwatch = Stopwatch.StartNew();
            var success = false;
            try
            {
                var currentLogFile = _environment.GetCurrentAppenderFile(LogAppenderName);
                // Returning here still runs the finally, so a missing current file is emitted as
                // one error and zero successes.
                if (string.IsNullOrEmpty(currentLogFile) || !File.Exists(currentLogFile))
                {
                    Log.Warn("No current log file to upload as diagnostic logs");
                    return;
                }

                Directory.CreateDirectory(_logFileTmpDir);
                // The process id must follow the first hyphen because UploadFile takes index 1 of
                // the name split on '-', e.g. "diagnostic_logs-1234-..." gives "1234".
                var tmpFile = Path.Combine(_logFileTmpDir,
                    $"diagnostic_logs-{_environment.ProcessId}-{_environment.UtcNow:yyyy-MM-dd-HH.mm.ss}.log");
                // FileShare.ReadWrite lets the copy open the log while the appender still holds it
                // for writing; the copy, not the live file, is what gets uploaded.
                using (var source = new FileStream(currentLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var destination = new FileStream(tmpFile, FileMode.Create, FileAccess.Write))
                {
                    await source.CopyToAsync(destination, cancellationTokenSource.Token).ConfigureAwait(false);
                }

                // Sent as a DiagnosticLogs request and deleted afterwards, never archived.
                success = await UploadFile(new FileInfo(tmpFile), UploadType.Log, RequestType.DiagnosticLogs,
                    cancellationTokenSource.Token).ConfigureAwait(false);
                // Runs whether or not the upload succeeded; if an exception skips it, the copy
                // stays until ClearTempFiles deletes the tmp folder.
                File.Delete(tmpFile);
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to upload diagnostic logs.", ex);
            }
            finally
            {
                _metrics.EmitCount("DiagnosticLogsUpload." + Constants.MetricSuccessSuffix, success ? 1 : 0);
                _metrics.EmitCount("DiagnosticLogsUpload." + Constants.MetricErrorSuffix, success ? 0 : 1);
                _metrics.EmitTime("DiagnosticLogsUpload." + Constants.MetricTimeSuffix, stopwatch.ElapsedMilliseconds, StandardUnit.Milliseconds);
                // PulseAll wakes every waiter in WaitForDiagnosticLogsCountDown, and each one
                // rechecks the count.
                lock (_diagnosticLogsLock)
                {
                    _diagnosticLogsUploadsInProgress--;
                    Monitor.PulseAll(_diagnosticLogsLock);
                }
            }
        }

        /// <summary>
        /// Waits (bounded) until the diagnostic log uploads in progress are done.
        /// </summary>
        public void WaitForDiagnosticLogsCountDown()
        {
            // The deadline is fixed once, so repeated wakeups share one 30 s budget.
            var deadline = _environment.UtcNow + DiagnosticLogsWaitTimeout;
            lock (_diagnosticLogsLock)
            {
                while (_diagnosticLogsUploadsInProgress > 0)
                {
                    var remaining = deadline - _environment.UtcNow;
                    // Monitor.Wait releases the lock while waiting and returns false when the time
                    // runs out. Example: with two uploads in progress, the first finishes at 10 s,
                    // the count drops to 1, and the loop waits again for at most the remaining 20
                    // s.
                    if (remaining <= TimeSpan.Zero || !Monitor.Wait(_diagnosticLogsLock, remaining))
                    {
                        Log.Warn("Timed out waiting for diagnostic logs upload");
                        return;
                    }
                }
            }
        }

        public void ClearTempFiles()
        {
            // Each folder is deleted recursively and a failure is only logged, so one locked
            // folder does not stop the other.
            foreach (var tempDir in _uploadTypeToTempDir.Values.Where(Directory.Exists))
            {
                try
                {
                    Log.Info("Deleting temp directory path");
                    Directory.Delete(tempDir, true);
                }
                catch (Exception ex)
                {
                    Log.Warn("Received error while deleting temp path", ex);
                }
            }
        }

        /// <summary>
        /// Uploads the crash dumps; the user agreed to it.
        /// </summary>
        public async Task UploadCrashDumpFilesAsync(CancellationTokenSource cancellationTokenSource)
        {
            // Files are uploaded one at a time; userAgreed true sends crash dumps even when
            // diagnostic collection is off in configuration.
            foreach (var file in GetFiles(_crashDumpDir))
            {
                await UploadAndArchiveFile(file, UploadType.CrashDump, true, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        private async Task UploadAndArchiveLogAndMetricFiles(CancellationToken cancellationToken)
        {
            // Log files are awaited in turn before any metric file starts.
            foreach (var file in GetFiles(_logFileDir))
            {
                await UploadAndArchiveFile(file, UploadType.Log, false, cancellationToken).ConfigureAwait(false);
            }

            foreach (var file in GetFiles(_metricsDir))
            {
                await UploadAndArchiveFile(file, UploadType.Metric, false, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// All exceptions are caught and logged here, including cancellation raised during the
        /// upload. Callers looping over files therefore move on, and later files stop at the
        /// cancellation check.
        /// </summary>
        private async Task UploadAndArchiveFile(string filePath, UploadType uploadType, bool userAgreed, CancellationToken cancellationToken)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Warn("Cancelling log upload process");
                    return;
                }

                var file = new FileInfo(filePath);
                // The appenders' current files are still being written, so they are left for a
                // later pass.
                if (IsCurrentAppenderFile(file))
                {
                    return;
                }

                // acquired is false when a mutex of that name already exists, such as one held
                // open by another upload of the same file. The mutex is never waited on; its
                // existence alone marks the file, and disposing it at the end of the method frees
                // the name.
                using var mutex = new Mutex(false, GetMutexName(file.Name), out var acquired);
                if (!acquired) // Means the file is being already uploaded
                {
                    return;
                }

                // A file that is locked is left in place for a later pass.
                if (IsFileLocked(file))
                {
                    Log.Warn($"File {file.Name} is locked by another process");
                    return;
                }

                // Removed files which are empty or > 20MB
                var fileLength = file.Length;
                if ((fileLength == 0) || (fileLength > MaxUploadLengthBytes))
                {
                    file.Delete();
                    return;
                }

                // Metric files are sent regardless of consent; log and crash dump files need
                // either the caller's userAgreed or the configuration setting.
                if (uploadType == UploadType.Metric || userAgreed || _environment.IsDiagnosticInfoCollectionAllowed())
                {
                    Log.Info($"Uploading file: {file.Name} (type={uploadType})");
                    if (await UploadFile(file, uploadType, RequestType.Root, cancellationToken).ConfigureAwait(false))
                    {
                        // Archiving happens only after success; a failed file stays where it is
                        // and is tried again on the next pass.
                        ArchiveFile(file, _uploadTypeToArchiveDir[uploadType]);
                        Log.Info($"Upload succeeded: {file.Name} archived (type={uploadType})");
                    }
                    else
                    {
                        Log.Warn($"Upload failed: {file.Name} (type={uploadType})");
                    }
                }
                else
                {
                    // Without consent the file is not sent; it is kept until it is past the
                    // retention age, then deleted.
                    DeleteIfPastRetention(file);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Caught exception while uploading and archiving file.", ex);
            }
        }

        private async Task<bool> UploadFile(FileInfo file, UploadType uploadType, RequestType requestType, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            // Takes the token after the first hyphen of the name, e.g. "diagnostic_logs-1234-..."
            // gives "1234".
            var processId = file.Name.Split('-')[1];
            // Fetched once per file and reused for every attempt.
            var uploadParameters = _clientInsightsApiClient.GetClientUploadParams(
                _environment.GetClientId(), uploadType, file.LastWriteTimeUtc, processId, requestType);

            var success = false;
            // The loop ends at the first success or after the third attempt.
            for (var attempt = 1; attempt <= MaxUploadRetryCount && !success; attempt++)
            {
                success = await _uploader.Upload(file.FullName, uploadParameters, cancellationToken).ConfigureAwait(false);
                if (!success && attempt < MaxUploadRetryCount)
                {
                    await _environment.Delay(WaitBetweenRetry, cancellationToken).ConfigureAwait(false);
                }
            }

            // One count per file rather than per attempt, e.g. "LogFileUpload." plus the success
            // or error suffix; the time includes the retry waits.
            var metricName = $"{uploadType}FileUpload.";
            _metrics.EmitCount(metricName + (success ? Constants.MetricSuccessSuffix : Constants.MetricErrorSuffix), 1);
            _metrics.EmitTime(metricName + Constants.MetricTimeSuffix, stopwatch.ElapsedMilliseconds, StandardUnit.Milliseconds);
            return success;
        }

        private bool IsCurrentAppenderFile(FileInfo file)
        {
            // Path.GetFullPath turns relative appender paths into full ones before a
            // case-insensitive comparison; an appender that is missing yields null and matches
            // nothing.
            return new[] { LogAppenderName, MetricsAppenderName }
                .Select(_environment.GetCurrentAppenderFile)
                .Any(current => !string.IsNullOrEmpty(current)
                                && string.Equals(Path.GetFullPath(current), file.FullName, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> GetFiles(string directory)
        {
            // Lists only the folder's own files and not its subfolders, so the archive and tmp
            // contents are not picked up again; a missing folder gives an empty list.
            return Directory.Exists(directory) ? Directory.GetFiles(directory) : Enumerable.Empty<string>();
        }

        private void ClearArchivedFiles(string archiveDir)
        {
            try
            {
                foreach (var file in new DirectoryInfo(archiveDir).GetFiles())
                {
                    DeleteIfPastRetention(file);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to clear archived files.", ex);
            }
        }

        private void DeleteIfPastRetention(FileInfo file)
        {
            // Local Now is compared with the local CreationTime, so age is counted from creation,
            // not from the last write.
            var fileAge = (_environment.Now - file.CreationTime).TotalDays;
            if (fileAge > FileRetentionTimeInDays)
            {
                try
                {
                    File.Delete(file.FullName);
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to delete file past retention date.", ex);
                }
            }
        }

        private static void ArchiveFile(FileInfo file, string archiveDir)
        {
            try
            {
                Directory.CreateDirectory(archiveDir);
                // Overwrite true replaces an earlier archived file of the same name; if the move
                // fails, the file stays and is uploaded again on the next pass.
                file.MoveTo(Path.Combine(archiveDir, file.Name), true);
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to move {file.Name} to archive.", ex);
            }
        }

        /// <summary>
        /// Keeps the last 260 characters: a 300-character name uses characters 40 to 299.
        /// </summary>
        private static string GetMutexName(string fileName)
        {
            // A unique name per file keeps two uploads of the same file apart, within the length limit of names.
            return fileName?[Math.Max(0, fileName.Length - 260) ..];
        }

        private static bool IsFileLocked(FileInfo file)
        {
            try
            {
                // Opening for read-write with no sharing succeeds only when no other handle has
                // the file open; the stream is closed right away.
                using var stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                // Still being written or posted, moved or deleted.
                return true;
            }
        }
    }
}
