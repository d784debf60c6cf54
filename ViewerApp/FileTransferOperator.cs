/*
 * Runs file downloads and uploads through the session's file storage and gives each one a
 * notification that shows its progress and outcome. Download first asks where to save the file.
 * Download and Upload then both start TransferAsync without awaiting it, passing in the storage
 * call, the messages to show and an action to run at the end. TransferAsync turns a successful
 * result into Complete, and turns a failed result, a cancellation or any other exception into
 * Fail. It runs the end action in finally. For downloads, that action clears downloadInProgress,
 * which blocks a second download until the first one ends. For uploads, it raises RefreshNeeded
 * with the remote directory.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DcvWpf;
using Forms = System.Windows.Forms;

namespace ViewerApp
{
    /// <summary>
    /// Uploads and downloads files through the session's file storage, showing each transfer
    /// as a notification with its progress. One download runs at a time.
    /// </summary>
    public class FileTransferOperator
    {
        private readonly Logger logger = new Logger("");
        private readonly IFileStorageComponent fileStorage;
        private readonly NotificationManager notificationManager;
        /// <summary>
        /// Read and written only by Download and by the end action that TransferAsync runs for a
        /// download.
        /// </summary>
        private bool downloadInProgress;

        /// <summary>
        /// Raised with the remote directory whose content has changed.
        /// </summary>
        public event Action<string> RefreshNeeded;

        public FileTransferOperator(IFileStorageComponent fileStorage, NotificationManager notificationManager)
        {
            this.fileStorage = fileStorage;
            this.notificationManager = notificationManager;
        }

        public void Download(IStorageObject item)
        {
            // Only files can be downloaded; a null item or a non-file item is ignored without a
            // message.
            if (item == null || !item.IsFile)
            {
                return;
            }
            // A download requested while another is running only shows an error; it is not queued.
            if (downloadInProgress)
            {
                notificationManager.CreateError(Properties.Resources.NotificationDownloadInProgressMessage, true);
                return;
            }

            string localPath;
            using (var dialog = new Forms.SaveFileDialog() { FileName = item.DisplayName })
            {
                if (dialog.ShowDialog() != Forms.DialogResult.OK)
                {
                    return;
                }
                localPath = dialog.FileName;
            }

            // Set only after the user confirms a path, so a canceled dialog leaves the flag clear.
            downloadInProgress = true;
            var notification = notificationManager.CreateDownload(item.PathOnRemote);
            _ = TransferAsync(notification, $"{item.DisplayName} downloaded to {localPath}", $"Download of {item.DisplayName}",
                progress => fileStorage.DownloadAsync(item, localPath, progress, notification.CancellationToken),
                () => downloadInProgress = false);
        }

        public void Upload(string localPath, string remoteDir)
        {
            string fileName = Path.GetFileName(localPath);
            var notification = notificationManager.CreateUpload(remoteDir, fileName);
            _ = TransferAsync(notification, $"{fileName} uploaded", $"Upload of {fileName}",
                progress => fileStorage.UploadAsync(localPath, remoteDir, progress, notification.CancellationToken),
                () => RefreshNeeded?.Invoke(remoteDir));
        }

        private async Task TransferAsync(FileTransferNotification notification, string doneMessage, string what,
            Func<IProgress<double>, Task<FileStorageResult>> transfer, Action after)
        {
            try
            {
                // Progress<double> posts each report to the synchronization context present when
                // it is created, so ReportProgress runs on that context rather than on the storage
                // component's thread.
                var result = await transfer(new Progress<double>(notification.ReportProgress));
                if (result.Success)
                {
                    logger.Info("{0} completed", what);
                    notification.Complete(doneMessage);
                }
                else
                {
                    logger.Warn("{0} failed: {1}", what, result.Message);
                    notification.Fail($"{what} failed: {result.Message}");
                }
            }
            catch (OperationCanceledException)
            {
                logger.Info("{0} canceled", what);
                // Reached when the notification's Cancel link trips the token; the transfer is
                // shown as failed with a canceled message.
                notification.Fail($"{what} canceled");
            }
            catch (Exception e)
            {
                logger.Warn(e, "{0} failed", what);
                notification.Fail($"{what} failed: {e.Message}");
            }
            finally
            {
                // Runs whatever the outcome, so a failed or canceled download still frees the slot
                // and an upload still asks for a refresh.
                after();
            }
        }
    }
}
