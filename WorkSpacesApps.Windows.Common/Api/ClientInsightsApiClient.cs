namespace WorkSpacesApps.Windows.Common.Api
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Net;
    using System.Net.Http;
    using log4net;
    using Newtonsoft.Json;
    using WorkSpacesApps.Windows.Common.Model;
    using WorkSpacesApps.Windows.Common.Utils;

    /// <summary>
    /// Client insight API client types.
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// Root request type.
        /// </summary>
        [Display(Name = "root")]
        Root = 0,

        /// <summary>
        /// Diagnostic request type.
        /// </summary>
        [Display(Name = "diagnostic-logs")]
        DiagnosticLogs = 1,
    }

    /// <summary>
    /// Client API to get presigned urls for file uploads.
    /// </summary>
    public class ClientInsightsApiClient : IClientInsightsApiClient
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ClientInsightsApiClient));

        private readonly string _endpoint;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientInsightsApiClient"/> class.
        /// </summary>
        /// <param name="endpoint">The API endpoint.</param>
        public ClientInsightsApiClient(string endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// Get the S3 presigned upload params from the API.
        /// </summary>
        /// <param name="clientId">Client identifier.</param>
        /// <param name="uploadType">Type of the upload.</param>
        /// <param name="lastWriteTimeUtc">File last write time.</param>
        /// <param name="processId">Process identifier.</param>
        /// <param name="requestType">Diagnostic or root.</param>
        /// <param name="fileExtensionName">File extension name.</param>
        /// <returns>The presigned upload details.</returns>
        public S3PresignedPostResponse GetClientUploadParams(
            string clientId,
            UploadType uploadType,
            DateTime lastWriteTimeUtc,
            string processId,
            RequestType requestType = RequestType.Root,
            string fileExtensionName = "")
        {
            // Whole seconds since the Unix epoch, with the fraction cut off; 90.7 seconds after
            // 1970-01-01 gives 90. Kind is not checked, so callers must pass a UTC time. Times
            // before the epoch give a negative value.
            var timestamp = (int)lastWriteTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            // An explicit extension wins. Otherwise it comes from the upload type, so Log and
            // Metric both send "log" and CrashDump sends "dmp".
            if (string.IsNullOrEmpty(fileExtensionName))
            {
                fileExtensionName = uploadType.GetAttribute<FileExtensionAttribute>()?.FileExtension ?? string.Empty;
            }

            // An enum member without a Display attribute sends an empty value rather than failing.
            var uploadTypeString = uploadType.GetAttribute<DisplayAttribute>()?.Name ?? string.Empty;
            var requestTypeString = requestType.GetAttribute<DisplayAttribute>()?.Name ?? string.Empty;

            // Values are inserted as given, without URL escaping, so ids must already be URL-safe.
            var request =
                $"{_endpoint}?clientIdentifier={clientId}&fileType={uploadTypeString}&processIdentifier={processId}&lastWriteTimestamp={timestamp}&requestType={requestTypeString}&fileExtensionName={fileExtensionName}";

            _log.Info($"Sending S3 presigned url generation request (type={uploadTypeString}, processId={processId}).");

            try
            {
                var webRequest = WebRequest.Create(request) as HttpWebRequest;
                webRequest.Method = HttpMethod.Get.ToString();

                // GetResponse throws WebException for non-success status codes, so only success
                // bodies reach deserialization.
                using (var webResponse = webRequest.GetResponse())
                {
                    using (var stream = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    {
                        var responseContent = stream.ReadToEnd();

                        // An empty response body deserializes to null, not an exception.
                        return JsonConvert.DeserializeObject<S3PresignedPostResponse>(responseContent);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so callers still get the original exception and stack trace.
                _log.Error("Failed to get presigned URL.", ex);

                throw;
            }
        }
    }
}
