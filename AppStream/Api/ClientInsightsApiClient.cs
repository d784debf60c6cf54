/*
 * Builds a GET query from a client id, upload type, file timestamp, process id, request type and
 * file extension. It sends the query through an IHttpClient and deserializes the JSON body into an
 * S3PresignedPostResponse. Fixed maps turn the enum values into query strings, and each free-form
 * value is escaped by EncodeQueryValue.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using log4net;
using Newtonsoft.Json;
using AppStream.Api.Http;
using AppStream.Api.Model;
using WorkSpacesApps.Windows.Common.Model;

namespace AppStream.Api
{
    /// <summary>
    /// Encapsulates the ClientInsights service.
    /// </summary>
    public class ClientInsightsApiClient : IClientInsightsApiClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ClientInsightsApiClient));
        private readonly string _endpoint;
        private readonly IHttpClient _httpClient;

        public ClientInsightsApiClient(string endpoint) : this(endpoint, new WebRequestHttpClient())
        {
        }

        /// <summary>
        /// Wire names per UploadType; an unmapped value makes the indexer throw
        /// KeyNotFoundException before any request is sent, and outside the logging try block.
        /// </summary>
        private readonly Dictionary<UploadType, string> _uploadTypeToString = new Dictionary<UploadType, string>
        {
            { UploadType.Log, "log" },
            { UploadType.CrashDump, "crash_dump" },
            { UploadType.Metric, "metric"}
        };

        /// <summary>
        /// Default extension per UploadType, used only when the caller passes a null or empty
        /// fileExtensionName; metric uploads share the log extension.
        /// </summary>
        private readonly Dictionary<UploadType, string> _uploadTypeToFileExtensionName = new Dictionary<UploadType, string>
        {
            { UploadType.Log, "log" },
            { UploadType.CrashDump, "dmp" },
            { UploadType.Metric, "log"}
        };

        private readonly Dictionary<RequestType, string> _requestTypeToString = new Dictionary<RequestType, string>
        {
            { RequestType.Root, "root" },
            { RequestType.DiagnosticLogs, "diagnostic-logs" }
        };
        
        public ClientInsightsApiClient(string endpoint, IHttpClient httpClient)
        {
            _endpoint = endpoint;
            // The endpoint is stored unchecked, so a null or malformed value only fails when new
            // Uri parses the built string inside the try block.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public S3PresignedPostResponse GetClientUploadParams(string clientId,
                                                             UploadType uploadType,
                                                             DateTime lastWriteTimeUtc,
                                                             string processId,
                                                             RequestType requestType = RequestType.Root,
                                                             string fileExtensionName = "")
        {
            // Whole seconds since the Unix epoch, fraction dropped; the epoch has no Kind, so the
            // caller must pass a UTC time, e.g. 1970-01-02 00:00:30 UTC gives 86430.
            var unixSeconds = (int)lastWriteTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            if (string.IsNullOrEmpty(fileExtensionName))
            {
                fileExtensionName = _uploadTypeToFileExtensionName[uploadType];
            }
            
            // The endpoint goes in raw while every value is escaped; the timestamp needs no
            // escaping since it is an integer.
            var uri = $"{_endpoint}?clientIdentifier={EncodeQueryValue(clientId)}" +
                              $"&fileType={EncodeQueryValue(_uploadTypeToString[uploadType])}" +
                              $"&processIdentifier={EncodeQueryValue(processId)}" +
                              $"&lastWriteTimestamp={unixSeconds}" +
                              $"&requestType={EncodeQueryValue(_requestTypeToString[requestType])}" +
                              $"&fileExtensionName={EncodeQueryValue(fileExtensionName)}";

            Log.InfoFormat("Sending S3 presigned url generation request.");

            try
            {
                // Request and deserialization share one try, so URI, transport and JSON errors are
                // logged and rethrown with their original stack trace.
                return JsonConvert.DeserializeObject<S3PresignedPostResponse>(_httpClient.Send(new HttpClientRequest
                {
                    Uri = new Uri(uri),
                    Method = HttpMethod.Get.ToString(),
                    ShouldReadErrorResponseBody = _ => false
                }).Body);
            }
            catch (Exception exception)
            {
                Log.Error("Failed to get presigned URL.", exception);
                throw;
            }
        }

        private static string EncodeQueryValue(string value)
        {
            // Null becomes an empty parameter value instead of throwing; e.g. "a b/c" becomes
            // "a%20b%2Fc".
            return Uri.EscapeDataString(value ?? string.Empty);
        }
    }
}
