/*
 * Calls the portal's JSON HTTP API for stack, catalog, theme, session, storage, regional-settings
 * and certificate data. Each public method runs inside AppStreamMetricHandler.Instrument under its
 * own metric name and, apart from Ping, goes through MakeApiRequest, which resolves the route
 * against the endpoint, sends through MakeHttpRequest and deserializes the body with
 * Newtonsoft.Json. MakeHttpRequest allows up to three retries after the first attempt for timeouts
 * and for 5xx, 401 and 403 responses, and it tags each attempt with one shared GUID plus the
 * attempt number. BuildRequest attaches cookies from the shared CookieJar, the CSRF header from
 * the current start-streaming request, and a JSON body for POST calls.
 */
#nullable disable
using AppStream.Api.Auth;
using AppStream.Api.Http;
using AppStream.Api.Model;
using AppStream.Api.Model.RegionalSettings;
using AppStream.Api.Model.Storage;
using AppStream.Log;
using AppStream.Model;
using AppStream.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace AppStream.Api
{
    public class PhotonPortalApiClient : IPhotonPortalApiClient
    {
        /// <summary>
        /// Passed as the response body buffer size on every request.
        /// </summary>
        private const int ReadBufferSize = 8192;
        /// <summary>
        /// Per-attempt timeout: if all four attempts time out, one call blocks for about 80 s of
        /// sends plus 3 s of pauses, 83 s in total.
        /// </summary>
        private const int WebRequestTimeoutMillis = 20000;
        /// <summary>
        /// Counts retries, not attempts, so the loop sends at most four times.
        /// </summary>
        private const int apiRetries = 3;
        private const int apiRetryDelayMs = 1000;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PhotonPortalApiClient));

        private readonly string _endpoint;
        private readonly string _clientVersion;
        private readonly string _userAgent;

        /// <summary>
        /// Read once at construction and copied into each request's DisableProxy.
        /// </summary>
        private readonly bool SystemProxyDisabled;

        private readonly IHttpClient _httpClient;

        /// <summary>
        /// Uses WebRequestHttpClient; the other overload accepts any IHttpClient.
        /// </summary>
        public PhotonPortalApiClient(string endpoint) : this(endpoint, new WebRequestHttpClient())
        {
        }

        /// <summary>
        /// Sent with session launch and lookup calls so that HTTP caches return fresh session
        /// state.
        /// </summary>
        private readonly Dictionary<string, string> NoCacheHeaders = new Dictionary<string, string>(){{"Cache-Control", "no-cache"}, {"Pragma", "no-cache"}};

        public PhotonPortalApiClient(string endpoint, IHttpClient httpClient)
        {
            _endpoint = endpoint;
            // _clientVersion has to be set before GetUserAgent runs, because the User-Agent string
            // embeds it.
            _clientVersion = AppStreamUtils.GetClientVersion();
            _userAgent = GetUserAgent();
            SystemProxyDisabled = AppConfigurationManager.Instance.IsSystemProxyDisabled();
            // A null client fails here at construction, not on the first request.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public Stack GetStack()
        {
            return AppStreamMetricHandler.Instrument(() =>
            {
                // The check runs before any network call, so a builder session throws without
                // contacting the portal.
                ValidateFleetRequest();
                Log.Info("Making GetStack request to portal");
                return MakeApiRequest<Stack>("/api/stack", HttpMethod.Get);
            }, "PhotonPortalApi.GetStack");
        }

        /// <summary>
        /// Throws when the current start-streaming request is for an image builder or an app block
        /// builder; with no start-streaming request, the check passes.
        /// </summary>
        private static void ValidateFleetRequest()
        {
            if(AppStreamClientMetadataFactory.StartStreamingRequest != null)
            {
                if(AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder ||
                   AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder)
                {
                    throw new Exception("Bad Request. Invalid call is made for an ImageBuilder or AppBlockBuilder streaming session.");
                }
            }
        }

        public List<CatalogModel> GetCatalog()
        {
            return AppStreamMetricHandler.Instrument(() =>
            {
                ValidateFleetRequest();
                Log.Info("Making GetCatalog request to portal");
                var portalMetrics = PortalMetricsManager.Instance;
                // The timer starts before the request; success stops it and records a success
                // event, while failure aborts it, records a failure event and rethrows the
                // original exception.
                portalMetrics.StartTimer("getCatalogTime:windows");
                try
                {
                    var result = MakeApiRequest<List<CatalogModel>>("/api/catalog", HttpMethod.Get);
                    portalMetrics.StopTimer("getCatalogTime:windows");
                    portalMetrics.AddEvent("getCatalogSuccess:windows");
                    return result;
                }
                catch(Exception)
                {
                    portalMetrics.AbortTimer("getCatalogTime:windows");
                    portalMetrics.AddEvent("getCatalogFailed:windows");
                    throw;
                }
            }, "PhotonPortalApi.GetCatalog");
        }

        public Theme GetTheme()
        {
            return AppStreamMetricHandler.Instrument(() =>
            {
                ValidateFleetRequest();
                Log.Info("Making GetTheme request to portal");
                return MakeApiRequest<Theme>("/api/stack/theme", HttpMethod.Get);
            }, "PhotonPortalApi.GetTheme");
        }

        /// <summary>
        /// isFleet selects the fleet route, which embeds fleetName; otherwise the /api/ib/session
        /// route is used and fleetName is ignored.
        /// </summary>
        public UserSessionModel LaunchUserSession(bool isFleet, string fleetName = null)
        {
            return AppStreamMetricHandler.Instrument<UserSessionModel>(() =>
            {
                Log.Info("Making GetSession request to portal");

                string url;
                if(isFleet)
                {
                    url = $"/api/fleet/{fleetName}/session";
                }
                else
                {
                    url = "/api/ib/session";
                }

                // readErrorResponseBody is true only on this call, so its final or non-retryable
                // error response body is requested for callers such as
                // GetErrorResponseMessageOrNull.
                return MakeApiRequest<UserSessionModel>(url, HttpMethod.Get, null, NoCacheHeaders, true);
            }, "PhotonPortalApi.LaunchUserSession");
        }

        public UserSessionModel DescribeUserSession(string userSessionId)
        {
            return AppStreamMetricHandler.Instrument<UserSessionModel>(() =>
            {
                Log.Info("Making getSessionDescription request to portal");

                // Builds /api/session/ followed by the given id.
                var resource = $"{"/api/session"}/{userSessionId}";
                return MakeApiRequest<UserSessionModel>(resource, HttpMethod.Get, null, NoCacheHeaders);
            }, "PhotonPortalApi.DescribeUserSession");
        }

        public GetSessionsModel GetSessions()
        {
            return AppStreamMetricHandler.Instrument<GetSessionsModel>(() =>
            {
                Log.Info("Making GetSessions request to portal");
                // GET lists sessions on the same route that EndSession calls with DELETE.
                return MakeApiRequest<GetSessionsModel>("/api/session", HttpMethod.Get, null, NoCacheHeaders);
            }, "PhotonPortalApi.GetSessions");
        }

        public EndSessionModel EndSession()
        {
            return AppStreamMetricHandler.Instrument<EndSessionModel>(() =>
            {
                Log.Info("Making EndSession request to portal");
                return MakeApiRequest<EndSessionModel>("/api/session", HttpMethod.Delete);
            }, "PhotonPortalApi.EndSession");
        }

        public GetFeedBackUrlResponseModel GetFeedBackUrl()
        {
            return AppStreamMetricHandler.Instrument<GetFeedBackUrlResponseModel>(() =>
            {
                Log.Info("Making GetFeedBackUrl request to portal");
                return MakeApiRequest<GetFeedBackUrlResponseModel>(
                    $"/api/session/feedbackUrl",
                    HttpMethod.Get);
            }, "PhotonPortalApi.GetFeedbackUrl");
        }

        public GetStorageConnectorsResponse GetStorageConnectors()
        {
            return AppStreamMetricHandler.Instrument(() =>
            {
                // Storage connectors are fleet-only, so builder sessions are rejected first.
                ValidateFleetRequest();
                Log.Info("Making GetStorageConnectors request to portal");
                return MakeApiRequest<GetStorageConnectorsResponse>(
                    $"/api/session/storageConnectors",
                    HttpMethod.Get);
            }, "PhotonPortalApi.GetStorageConnectors");
        }

        public RegionalSettingsResponse SetPersistedRegionalSettings(RegionalSettingsRequest regionalSettingsRequest)
        {
            return AppStreamMetricHandler.Instrument(() =>
            {
                ValidateFleetRequest();
                Log.Info("Making PersistRegionalSettings request to portal");
                return MakeApiRequest<RegionalSettingsResponse>(
                    $"/api/enduser/regionalSettings",
                    HttpMethod.Post,
                    regionalSettingsRequest);
            }, "PhotonPortalApi.PersistRegionalSettings");
        }
        
        /// <summary>
        /// Unlike the stack, catalog, theme, storage and regional-settings calls, this one runs no
        /// builder-session check.
        /// </summary>
        public GetUserLogonCertificateResult GetCertificate(GetCertificateRequest getCertificateRequest)
        {
            return AppStreamMetricHandler.Instrument(() =>
            {
                Log.Info("Making GetCertificate request to portal");
                return MakeApiRequest<GetUserLogonCertificateResult>(
                    $"/api/certificate",
                    HttpMethod.Post,
                    getCertificateRequest);
            }, "PhotonPortalApi.GetCertificate");
        }

        /// <summary>
        /// Sends directly through MakeHttpRequest with the response body ignored, keeping the retry
        /// loop, and returns the raw response rather than a deserialized model.
        /// </summary>
        public HttpClientResponse Ping(Dictionary<string, string> headers = null)
        {
            return AppStreamMetricHandler.Instrument(() =>
            {
                var uri = new Uri(new Uri(_endpoint), "/api/sping");

                HttpClientResponse httpClientResponse = MakeHttpRequest(uri, HttpMethod.Get, headers: headers, responseBodyMode: ResponseBodyMode.Ignore);

                // Cookies saved here for the endpoint are read back by BuildRequest, so later
                // calls carry them.
                CookieJar.UpdateCookies(httpClientResponse.Cookies, uri);

                return httpClientResponse;
            }, "PhotonPortalApi.Ping");
        }

        private T MakeApiRequest<T>(
            string route,
            HttpMethod httpMethod,
            object requestObject = null,
            Dictionary<string, string> headers = null,
            bool readErrorResponseBody = false)
        {
            // A route starting with '/' replaces any path on the endpoint, so an endpoint path of
            // /portal plus /api/stack resolves to /api/stack on the same host.
            var uri = new Uri(new Uri(_endpoint), route);
            var res = MakeHttpRequest(uri, httpMethod: httpMethod, requestObject: requestObject, headers: headers, readErrorResponseBody: readErrorResponseBody);

            // Throws after logging if the body does not deserialize into T.
            return DeserializeObjectWithErrorLogging<T>(res.Body);
        }

        private HttpClientResponse MakeHttpRequest(
            Uri uri,
            HttpMethod httpMethod,
            object requestObject = null,
            Dictionary<string, string> headers = null,
            ResponseBodyMode responseBodyMode = ResponseBodyMode.Required,
            bool readErrorResponseBody = false)
        {
            // Attempt index: the loop runs for 0, 1, 2 and 3.
            int retry = 0;
            // One GUID per call gives request ids such as <guid>-0 and <guid>-1, so log lines from
            // one call can be grouped.
            var guid = Guid.NewGuid();
            var requestId = "";
            HttpClientException lastException = null;

            while(retry <= apiRetries)
            {
                // Cleared on each attempt so the finally block never logs a header taken from an
                // earlier attempt's exception.
                lastException = null;

                requestId = guid + $"-{retry}";
                HttpClientResponse httpClientResponse = null;

                try
                {
                    HttpClientRequest httpClientRequest = BuildRequest(uri, httpMethod, requestId, requestObject, headers);
                    httpClientRequest.ResponseBodyMode = responseBodyMode;

                    // Captured per attempt for the callback below.
                    bool isFinalAttempt = retry >= apiRetries;
                    // Asks for the error body only when the caller opted in and no retry will
                    // follow; for example, a 404 on attempt 0 reads the body, a 503 on attempt 0
                    // does not, and a 503 on attempt 3 does.
                    httpClientRequest.ShouldReadErrorResponseBody = (int statusCode) => readErrorResponseBody && (isFinalAttempt || !IsRetryableStatusCode(statusCode));

                    httpClientResponse = _httpClient.Send(httpClientRequest);
                    // Returning here still runs the finally block, which logs the portal request
                    // id.
                    return httpClientResponse;
                }
                catch (HttpClientException ex)
                {
                    lastException = ex;

                    // On the last attempt every HttpClientException leaves the loop, to be logged
                    // below as a failure of all retries and thrown.
                    if (retry >= apiRetries)
                    {
                        break;
                    }

                    // Errors that cannot be retried, such as a 404, are rethrown at once with no
                    // pause.
                    if (IsRetryableHttpFailure(ex))
                    {
                        Log.Warn($"Caught retryable exception while making portal API request '{requestId}'. Retrying.", ex);
                        retry++;
                        // Pauses 1 s before the next attempt.
                        WaitBeforeRetry(apiRetryDelayMs);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Unexpected exception thrown during MakeHttpRequest.", ex);
                    // Don't retry + don't try to use portal response header as exception type unknown
                    throw;
                }
                finally
                {
                    // Runs after every attempt; it takes the portal request id from the response,
                    // otherwise from the exception's headers, and logs null when neither carries
                    // it.
                    string portalRequestIdHeaderValue = null;
                    if (httpClientResponse?.Headers != null)
                    {
                        httpClientResponse.Headers.TryGetValue("photon-portal-request-id", out portalRequestIdHeaderValue);
                    }
                    else if (lastException?.ResponseHeaders != null)
                    {
                        lastException.ResponseHeaders.TryGetValue("photon-portal-request-id", out portalRequestIdHeaderValue);
                    }

                    Log.Info($"Received response for request '{requestId}'. HttpResponse {"photon-portal-request-id"}: '{portalRequestIdHeaderValue}'");
                }
            }

            Log.Error($"Failed all retries. Final retry: '{requestId}'.", lastException);
            // Reached only after a failure on the final attempt.
            throw lastException;
        }

        /// <summary>
        /// Blocks the calling thread; because the method is virtual, an override can change or skip
        /// the pause.
        /// </summary>
        internal virtual void WaitBeforeRetry(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        private HttpClientRequest BuildRequest(Uri uri, HttpMethod httpMethod, string requestId, object requestObject = null, Dictionary<string, string> headers = null)
        {
            // A fresh container per request, seeded with CookieJar's cookies for this URI.
            var cookieContainer = new CookieContainer();
            cookieContainer.Add(CookieJar.GetCookies().GetCookies(uri));

            var request = new HttpClientRequest
            {
                Uri = uri,
                Method = httpMethod.ToString(),
                Cookies = cookieContainer,
                DisableProxy = SystemProxyDisabled,
                TimeoutMs = WebRequestTimeoutMillis,
                ResponseBodyBufferSize = ReadBufferSize,
                AllowAutoRedirect = false,
                UserAgent = _userAgent ?? "",
                Headers = new Dictionary<string, string>()
            };
            Log.Info("Reporting User-Agent as " + _userAgent);

            // The CSRF header name and value come from the current start-streaming request; no
            // header is added when there is no request or the token has no name.
            var csrfToken = AppStreamClientMetadataFactory.StartStreamingRequest?.CSRFToken;
            if(csrfToken != null && csrfToken.TokenName != null)
            {
                string csrfTokenHeaderName = csrfToken.TokenName;
                string csrfTokenHeaderValue = csrfToken.TokenValue;
                Log.Debug($"Setting request header with header name : {csrfTokenHeaderName}");
                request.Headers[csrfTokenHeaderName] = csrfTokenHeaderValue;
            }

            // Caller headers are copied after this, so one with the same name replaces the request
            // id or the CSRF header.
            request.Headers["photon-portal-request-id"] = requestId;

            if(headers != null)
            {
                foreach(var header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }

            try
            {
                // Only POST calls with a request object get a body; GET and DELETE calls send
                // none.
                if(httpMethod == HttpMethod.Post && requestObject != null)
                {
                    request.ContentType = "application/json";

                    using(MemoryStream ms = new MemoryStream())
                    {
                        // Serialized with DataContractJsonSerializer using the object's runtime
                        // type, not with Newtonsoft.Json as responses are, so data-contract rules
                        // decide the field names.
                        new DataContractJsonSerializer(requestObject.GetType()).WriteObject(ms, requestObject);
                        request.BodyBytes = ms.ToArray();
                    }
                }
            }
            catch(Exception e)
            {
                // After a serialization failure the request still goes out, with the JSON content
                // type but no body.
                Log.Error($"Error during serializing request to Json: '{e}' for RequestId: '{requestId}'");
            }

            Log.Info($"Created request: Uri: '{uri}'. HttpMethod: '{httpMethod}'. RequestId: '{requestId}'");
            return request;
        }

        /// <summary>
        /// Returns null for a null exception, an empty body, or a body that fails to parse or
        /// parses to null; otherwise it returns the body's Message, which is null when that field
        /// is absent.
        /// </summary>
        public static string GetErrorResponseMessageOrNull(HttpClientException ex)
        {
            try
            {
                if(ex == null || string.IsNullOrEmpty(ex.ResponseBody))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<ErrorResponse>(ex.ResponseBody).Message;
            }
            catch(Exception e)
            {
                Log.Warn("Failed to parse HttpClientException ErrorResponse.", e);
                return null;
            }
        }

        private static bool IsRetryableHttpFailure(HttpClientException ex)
        {
            // A timeout counts as retryable whatever its status code; otherwise the status
            // decides.
            if (ex.WebExceptionStatus == WebExceptionStatus.Timeout)
            {
                return true;
            }

            return IsRetryableStatusCode(ex.StatusCode);
        }

        private static bool IsRetryableStatusCode(int statusCode)
        {
            // For example, 500 and 503 retry, and so do 401 and 403, while 400 and 404 do not.
            return statusCode >= 500 || statusCode == 401 || statusCode == 403;
        }

        private static T DeserializeObjectWithErrorLogging<T>(string inputString)
        {
            try
            {
                var jsonSerializerSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                return JsonConvert.DeserializeObject<T>(inputString, jsonSerializerSettings);
            }
            catch(Exception exception)
            {
                Log.Error($"Failed to deserialize {inputString}.", exception);
                throw;
            }
        }

        private string GetUserAgent()
        {
            try
            {
                // Builds WindowsClient/<version> (<OS name>; <OS version string>; x64 or x86)
                // ClientId:<id>.
                var osVersionName = OsVersionInfo.GetVersionName();
                var vString = Environment.OSVersion.VersionString;
                // Reflects the process, so a 32-bit process on 64-bit Windows reports x86.
                var architecture = Environment.Is64BitProcess ? "x64" : "x86";

                return $"WindowsClient/{_clientVersion} ({osVersionName}; {vString}; {architecture}) ClientId:{AppStreamClientIdFactory.GetClientId()}";

            }
            catch(Exception e)
            {
                Log.Error("Error while generating User-Agent string", e);
                // If any part fails, the fallback carries only the client version.
                return "WindowsClient/" + _clientVersion;
            }
        }
    }
}
