using WorkSpacesApps.Windows.Common.Api;
using WorkSpacesApps.Windows.Common.Model;
using WorkSpacesApps.Windows.Common.Settings;
using WorkSpacesApps.Windows.Common.Store;
using WorkSpacesApps.Windows.Common.Utils;

using log4net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WorkSpacesApps.Windows.Common.Log
{
    /// <summary>
    /// AppStream log file handler
    /// </summary>
    public class AppStreamLogFileHandler : IAppStreamLogFileHandler
    {
        /// <summary>
        /// Service logger
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(AppStreamLogFileHandler));

        /// <summary>
        /// API client instance
        /// </summary>
        private readonly IClientInsightsApiClient _clientInsightsApiClient;

        /// <summary>
        /// Settings provider instance
        /// </summary>
        private readonly ISettingsProvider _settingsProvider;

        /// <summary>
        /// Client id provider instance
        /// </summary>
        private readonly IClientIdProvider _clientIdProvider;

        /// <summary>
        /// File uploader instance
        /// </summary>
        private readonly IFileUploader _fileUploader;

        /// <summary>
        /// Max upload length bytes
        /// </summary>
        private const int MaxUploadLengthBytes = 1024 * 1024 * 20; //20mb

        /// <summary>
        /// File retention time in days
        /// </summary>
        private const int FileRetentionTimeInDays = 14;

        /// <summary>
        /// Max upload task thread count
        /// </summary>
        private const int MaxUploadTaskThreadCount = 20;

        /// <summary>
        /// Lock object
        /// </summary>
        private readonly object _lockLogsUpload = new object();

        /// <summary>
        /// Diagnostic logs upload status
        /// </summary>
        private bool _diagnosticLogsUploadStatus = false;

        /// <summary>
        /// Max upload retry count
        /// </summary>
        private const int MaxUploadRetryCount = 3;

        /// <summary>
        /// Wait time between upload retry
        /// </summary>
        private const int WaitBetweenRetrySec = 2;

        /// <summary>
        /// Archive folder
        /// </summary>
        private const string ArchiveFolder = "archive";

        /// <summary>
        /// Temp folder single file uploads
        /// </summary>
        private const string TempFolder = "tmp";

        /// <summary>
        /// Crash dump temp directory
        /// </summary>
        private readonly string crashDumpTmpDir;

        /// <summary>
        /// Crash dump archive directory
        /// </summary>
        private readonly string crashDumpArchiveDir;

        /// <summary>
        /// Log file archive directory
        /// </summary>
        private readonly string logFileArchiveDir;

        /// <summary>
        /// Log file temp directory
        /// </summary>
        private readonly string logFileTmpDir;

        /// <summary>
        /// Metrics archive directory
        /// </summary>
        private readonly string metricsArchiveDir;

        /// <summary>
        /// Dictionary that returns archive directories for respective upload types
        /// </summary>
        private readonly Dictionary<UploadType, string> uploadTypeToArchiveDirDict;

        /// <summary>
        /// Dictionary that returns temp folders for upload types
        /// </summary>
        private readonly Dictionary<UploadType, string> uploadTypeToTempFolder;

        /// <summary>
        /// Class AppStreamLogFileHandler Constructor
        /// </summary>
        /// <param name="clientInsightsApiClient">AppStream API client instance.</param>
        /// <param name="settingsProvider">The client settings.</param>
        /// <param name="clientIdProvider">The client ID.</param>
        /// <param name="fileUploader">The FileUploader instance to handle uploading of the files</param>
        public AppStreamLogFileHandler(IClientInsightsApiClient clientInsightsApiClient, ISettingsProvider settingsProvider, IClientIdProvider clientIdProvider, IFileUploader fileUploader)
        {
            _clientInsightsApiClient = clientInsightsApiClient;
            _settingsProvider = settingsProvider;
            _clientIdProvider = clientIdProvider;
            _fileUploader = fileUploader;

            // Log files and crash dumps each get a tmp and an archive subfolder. Metrics get only
            // an archive folder.
            var crashDumpDir = settingsProvider.CrashDumpDir;
            crashDumpTmpDir = Path.Combine(crashDumpDir, TempFolder);
            crashDumpArchiveDir = Path.Combine(crashDumpDir, ArchiveFolder);

            logFileTmpDir = Path.Combine(settingsProvider.LogFileDir, TempFolder);
            logFileArchiveDir = Path.Combine(settingsProvider.LogFileDir, ArchiveFolder);
            
            metricsArchiveDir = Path.Combine(settingsProvider.MetricsDir, ArchiveFolder);

            uploadTypeToArchiveDirDict = new Dictionary<UploadType, string>
            {
                { UploadType.CrashDump, crashDumpArchiveDir},
                { UploadType.Log, logFileArchiveDir },
                { UploadType.Metric, metricsArchiveDir}
            };

            // Metric has no temp folder entry, so ClearTempFiles never touches the metrics
            // directory.
            uploadTypeToTempFolder = new Dictionary<UploadType, string>
            {
                { UploadType.Log, logFileTmpDir },
                { UploadType.CrashDump, crashDumpTmpDir }
            };

            Initialize();
        }
        
        /// <summary>
        /// Initializes the instance
        /// </summary>
        private void Initialize()
        {
            // The archive directories must exist before they are cleared. Otherwise GetFiles
            // throws and the retention sweep for that directory is skipped.
            SetUpArchiveDirectories();

            ClearArchivedFiles(logFileArchiveDir);
            ClearArchivedFiles(crashDumpArchiveDir);
            ClearArchivedFiles(metricsArchiveDir);
            ClearTempFiles();
        }

        /// <summary>
        /// Uploads a file to the cloud and moves it to the right directory in archive
        /// </summary>
        /// <param name="filePath">The path of the file to upload</param>
        /// <param name="uploadType">The type of upload</param>
        /// <param name="cancellationToken">The token to know if a shutdown has been issued</param>
        /// <returns>A Task that denotes the asynchronous execution of this function</returns>
        public async Task UploadAndArchiveFile(string filePath, UploadType uploadType, CancellationToken cancellationToken)
        {
            try
            {
                // With CancellationToken.None, as passed by the appender, this check never returns
                // early.
                if (cancellationToken.IsCancellationRequested)
                {
                    _log.Warn("Cancelling log upload process");
                    return;
                }

                var file = new FileInfo(filePath);
                // The out value reports whether this call created the named mutex. If a mutex with
                // that name already exists, another caller in any process is handling the same
                // file name, so this one backs off. Disposing at the end of the method releases
                // the name for later attempts.
                using var mutex = new Mutex(false, GetMutexName(file.Name), out var acquired);
                if (!acquired) // Means the file is being already uploaded
                {
                    return;
                }

                // Runs after the mutex check, so only one caller probes the file with an exclusive
                // open.
                if (IsFileLocked(file))
                {
                    _log.Warn($"File {file.Name} is locked by another process");
                    return;
                }

                // Removed files which are empty or > 20MB
                var fileLength = file.Length;
                // Empty files and files over 20 MiB (20,971,520 bytes) are deleted without being
                // uploaded.
                if ((fileLength == 0) || (fileLength > MaxUploadLengthBytes))
                {
                    file.Delete();
                    return;
                }

                var clientId = _clientIdProvider.GetClientId();
                // Metrics are always uploaded. Logs and crash dumps need diagnostic collection to
                // be allowed; otherwise they stay in place until the 14-day retention removes
                // them.
                if (uploadType == UploadType.Metric || _settingsProvider.IsDiagnosticInfoCollectionAllowed())
                {
                    var lastModifiedTimestampUtc = file.LastWriteTimeUtc;
                    // The file name must contain a '-', and the text after the first one is sent
                    // as the timestamp. A name without a dash throws here, and the catch below
                    // logs it.
                    var fileNameTimestampStr = file.Name.Split('-')[1];
                    _log.Info($"Uploading file: {file.Name} (type={uploadType})");
                    var s3PreSignedPostResponse = _clientInsightsApiClient.GetClientUploadParams(clientId, uploadType, lastModifiedTimestampUtc, fileNameTimestampStr);
                    
                    var fileToArchive = new FileInfo(filePath);
                    // Throws for an upload type without an archive entry; the outer catch logs it.
                    var destinationArchiveDir = uploadTypeToArchiveDirDict[uploadType];

                    // Crash dumps are moved to archive without calling the uploader.
                    if (uploadType != UploadType.CrashDump)
                    {
                        var success = await _fileUploader.Upload(filePath, s3PreSignedPostResponse, cancellationToken).ConfigureAwait(false);
                        if (success)
                        {
                            ArchiveFile(fileToArchive, destinationArchiveDir);
                            _log.Info($"Upload succeeded: {file.Name} archived (type={uploadType})");
                        }
                        else
                        {
                            // The file stays in its original location and is not archived.
                            _log.Warn($"Upload failed: {file.Name} (type={uploadType})");
                        }
                    }
                    else
                    {
                        ArchiveFile(fileToArchive, destinationArchiveDir);
                    }
                }
                else
                {
                    DeleteIfPastRetention(file);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Caught exception while uploading and archiving file.", ex);
            }
        }

        /// <summary>
        /// Clears temp files
        /// </summary>
        private void ClearTempFiles()
        {
            // Deletes each temp folder recursively at startup. Folders that do not exist are
            // skipped.
            var tempFolderPaths = uploadTypeToTempFolder.Values.ToList().Where(Directory.Exists);
            foreach (var tempFolderPath in tempFolderPaths)
            {
                try
                {
                    _log.Info("Deleting temp directory path");
                    Directory.Delete(tempFolderPath, true);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Received error while deleting temp path", ex);
                }
            }
        }

        /// <summary>
        /// Clears archived files
        /// </summary>
        /// <param name="archiveDir">Archive directory path</param>
        private void ClearArchivedFiles(string archiveDir)
        {
            try
            {
                // Only top-level files are checked. Subdirectories are left alone.
                var archiveDirectoryInfo = new DirectoryInfo(archiveDir);

                var allFiles = archiveDirectoryInfo.GetFiles();
                foreach (var logFile in allFiles)
                {
                    DeleteIfPastRetention(logFile);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to clear archived files.", ex);
            }
        }

        /// <summary>
        /// Deletes a file if it is past retention date
        /// </summary>
        /// <param name="file">Handle to the file</param>
        private void DeleteIfPastRetention(FileInfo file)
        {
            var logFileCreationTime = file.CreationTime;
            // Age uses local creation time. For example, a file created 14.5 days ago is deleted,
            // but one created exactly 14 days ago is kept.
            var logFileAge = (DateTime.Now - logFileCreationTime).TotalDays;
            if (logFileAge > FileRetentionTimeInDays)
            {
                try
                {
                    File.Delete(file.FullName);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Failed to delete file past retention date.", ex);
                }
            }
        }

        /// <summary>
        /// Moves a file to archive.
        /// </summary>
        /// <param name="file">Handle to the file.</param>
        /// <param name="archiveDir">Archive directory path</param>
        private void ArchiveFile(FileInfo file, string archiveDir)
        {
            try
            {
                // The archive keeps the original file name, so a later file with the same name
                // replaces the older archived copy.
                var newLogFilePath = Path.Combine(archiveDir, file.Name);

                if (!File.Exists(newLogFilePath))
                {
                    file.MoveTo(newLogFilePath);
                }
                else
                {
                    // MoveTo without overwrite throws if the destination exists, so the old copy
                    // is deleted first.
                    var oldArchivedFile = new FileInfo(newLogFilePath);
                    oldArchivedFile.Delete();

                    file.MoveTo(newLogFilePath); //Rename the file
                }
            }
            catch (IOException ex)
            {
                _log.Warn($"Failed to move {file.Name} to archive.", ex);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to move {file.Name} to archive.", ex);
            }
        }
        
        /// <summary>
        /// Initializes the archive directories
        /// </summary>
        private void SetUpArchiveDirectories()
        {
            try
            {
                _log.Info("Setting up archive directories");
                Directory.CreateDirectory(logFileArchiveDir);
                Directory.CreateDirectory(crashDumpArchiveDir);

                Directory.CreateDirectory(metricsArchiveDir);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to set up archive directories.", ex);
            }
        }

        /// <summary>
        /// Get mutex name
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns>mutex name</returns>
        private string GetMutexName(string filePath)
        {
            /*
                 * To avoid overriding and duplicating a file uploaded by different monitors in process
                 * we need to utilize unique file name. The following helps us in doing that.
                 * The following logic also helps to bypass 260 character path limitations in the file system.
                */
            return filePath?[Math.Max(0, filePath.Length - 260) ..];
        }

        /// <summary>
        /// Check if the file is locked by another process
        /// </summary>
        /// <param name="file">file information</param>
        /// <returns>true-> if file is locked, false-> if the file is not locked</returns>
        private bool IsFileLocked(FileInfo file)
        {
            try
            {
                // An exclusive read-write open fails while any other handle is open.
                // FileNotFoundException is an IOException, so a missing file is also reported as
                // locked.
                using var stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                return false;
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being posted to S3 or has been moved or was deleted.
                return true;
            }
        }
    }
}
