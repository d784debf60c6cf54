namespace WorkSpacesApps.Windows.Common.Api
{
    using System;
    using WorkSpacesApps.Windows.Common.Model;

    /// <summary>
    /// Interface for client API client.
    /// </summary>
    public interface IClientInsightsApiClient
    {
        /// <summary>
        /// Get Client Insights API parameters for S3 file uploads.
        /// </summary>
        /// <param name="clientId">Client identifier.</param>
        /// <param name="uploadType">Type of the upload.</param>
        /// <param name="lastWriteTimeUtc">Last write time UTC of the source.</param>
        /// <param name="processId">Process identifier.</param>
        /// <param name="requestType">Request type root/diagnostic.</param>
        /// <param name="fileExtensionName">File extension name if required.</param>
        /// <returns> S3 presigned upload URl.</returns>
        S3PresignedPostResponse GetClientUploadParams(
            string clientId,
            UploadType uploadType,
            DateTime lastWriteTimeUtc,
            string processId,
            RequestType requestType = RequestType.Root,
            string fileExtensionName = "");
    }
}
