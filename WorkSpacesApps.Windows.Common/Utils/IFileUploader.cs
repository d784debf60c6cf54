namespace WorkSpacesApps.Windows.Common.Utils
{
    using System.Threading;
    using System.Threading.Tasks;
    using WorkSpacesApps.Windows.Common.Model;

    /// <summary>
    /// HTTP based file uploader.
    /// </summary>
    public interface IFileUploader
    {
        /// <summary>
        /// Sends multipart/form-data POST request to S3 using presigned POST responses.
        /// </summary>
        /// <param name="filePath">Full file path of file to upload to S3.</param>
        /// <param name="presignedPostResponse">S3 presigned POST response model.</param>
        /// <param name="cancellationToken">An optional cancellation token.</param>
        /// <returns>True if the upload completes with expected status code of 204, otherwise false.</returns>
        Task<bool> Upload(
            string filePath,
            S3PresignedPostResponse presignedPostResponse,
            CancellationToken cancellationToken = default);
    }
}
