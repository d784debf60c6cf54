/*
 * Posts a file as multipart form data to a presigned S3 URL. Upload returns true only on a 204 No
 * Content reply. Any other status, an I/O error or a cancellation is logged as a warning and gives
 * false.
 */
namespace WorkSpacesApps.Windows.Common.Utils
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using log4net;
    using WorkSpacesApps.Windows.Common.Model;

    /// <summary>
    /// Uploads files to S3 with a presigned POST.
    /// </summary>
    public class S3Uploader : IFileUploader
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(S3Uploader));

        /// <summary>
        /// One HttpClient is shared by all instances and calls, so connections can be reused across
        /// uploads.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <inheritdoc />
        public async Task<bool> Upload(string filePath, S3PresignedPostResponse presignedPostResponse, CancellationToken cancellationToken = default)
        {
            try
            {
                var uploadParams = presignedPostResponse.presignedUploadParams;
                using (var content = new MultipartFormDataContent())
                using (var fileStream = File.OpenRead(filePath))
                {
                    // S3 requires the policy fields before the file part.
                    foreach (var field in uploadParams.fields)
                    {
                        // A null field value is sent as an empty string rather than left out.
                        var fieldContent = new StringContent(field.Value ?? string.Empty);
                        // StringContent adds a text/plain Content-Type by default; clearing it
                        // sends each field as a bare form value.
                        fieldContent.Headers.ContentType = null;
                        content.Add(fieldContent, field.Key);
                    }
                    content.Add(new StreamContent(fileStream), "file", Path.GetFileName(filePath));

                    using (var response = await _httpClient.PostAsync(uploadParams.url, content, cancellationToken).ConfigureAwait(false))
                    {
                        // Only 204 counts as success; a 200 or 201 reply returns false.
                        if (response.StatusCode == HttpStatusCode.NoContent)
                        {
                            return true;
                        }

                        _log.Warn($"Upload of {Path.GetFileName(filePath)} returned {(int)response.StatusCode}");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Warn($"Upload of {Path.GetFileName(filePath)} failed", e);
                return false;
            }
        }
    }
}
