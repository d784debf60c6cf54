namespace WorkSpacesApps.Windows.Common.Log
{
    using System.Threading;
    using System.Threading.Tasks;
    using WorkSpacesApps.Windows.Common.Model;

    /// <summary>
    /// The log file uploader interface.
    /// </summary>
    public interface IAppStreamLogFileHandler
    {
        /// <summary>
        /// Uploads and archives a log file.
        /// </summary>
        /// <param name="filePath">Path of the file to upload.</param>
        /// <param name="uploadType">Log, crash dump, or metric.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task UploadAndArchiveFile(string filePath, UploadType uploadType, CancellationToken cancellationToken);
    }
}
