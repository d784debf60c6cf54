/*
 * Posts time metrics and count events to the portal and tracks its own health. Each send first
 * ensures that an access token is held, fetching it with a GET on the metrics route under a lock,
 * then POSTs a JSON payload; a 401 or 403 triggers one forced token refresh and one repeat.
 * Failures are counted with Interlocked, each successful send resets the count, and any other 4xx
 * status sets the count straight to the limit, so IsDisabled becomes true after three failures in
 * a row or after one such client error. Every request reuses a single cookie container seeded from
 * CookieJar and extended by the token response.
 */
using AppStream.Api.Auth;
using AppStream.Api.Http;
using AppStream.Log;
using AppStream.Model;
using AppStream.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace AppStream.Api
{
    /// <summary>
    /// Client for sending metrics directly to the Portal via /ctrl/metrics and /ctrl/metrics/log.
    /// GET to obtain an access token, then include it as a header on subsequent POST requests.
    /// </summary>
    public class PortalMetricsClient : IPortalMetricsClient
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PortalMetricsClient));

        private const string MetricsRoute = "/ctrl/metrics";
        private const string MetricsLogRoute = "/ctrl/metrics/log";
        /// <summary>
        /// Sent as the payload's url field.
        /// </summary>
        private const string ClientUrl = "native-client";
        private const string ClientBrowserName = "WindowsNativeClient";
        private const string ClientPlatform = "Windows";
        /// <summary>
        /// Used as both the request timeout and the read-write timeout.
        /// </summary>
        private const int TimeoutMs = 5000;
        private const int MaxConsecutiveFailures = 3;

        private readonly string _endpoint;
        /// <summary>
        /// Seeded once at construction and reused by every request, so cookies added to CookieJar
        /// later are not seen here.
        /// </summary>
        private readonly CookieContainer _cookies;
        private readonly IHttpClient _httpClient;
        /// <summary>
        /// Guards every read and write of _accessToken.
        /// </summary>
        private readonly object _tokenLock = new object();
        private string _accessToken;
        /// <summary>
        /// Changed only through Interlocked and read through Volatile, so sends on different
        /// threads keep a consistent count.
        /// </summary>
        private int _consecutiveFailures;

        public PortalMetricsClient(string portalEndpoint) : this(portalEndpoint, new WebRequestHttpClient()) { }

        public PortalMetricsClient(string portalEndpoint, IHttpClient httpClient)
        {
            _endpoint = portalEndpoint;
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

            _cookies = new CookieContainer();
            // portalEndpoint must be an absolute URI, or this constructor throws.
            var endpointUri = new Uri(portalEndpoint);
            _cookies.Add(CookieJar.GetCookies().GetCookies(endpointUri));
        }

        /// <summary>
        /// True once the count reaches 3, whether reached step by step or set directly after a
        /// client error.
        /// </summary>
        public bool IsDisabled => Volatile.Read(ref _consecutiveFailures) >= MaxConsecutiveFailures;

        public void SendTimeMetrics(List<PortalMetricContext> contexts)
        {
            // A null or empty list returns without touching the token or the failure count.
            if(contexts == null || contexts.Count == 0)
            {
                return;
            }

            // A failed token fetch throws here, after EnsureAccessToken has counted it, and
            // nothing is posted.
            EnsureAccessToken();

            // Newtonsoft.Json writes these member names as-is as the JSON keys.
            var payload = new
            {
                url = ClientUrl,
                metrics = contexts,
                browserName = ClientBrowserName,
                version = AppStreamUtils.GetClientVersion(),
                platform = ClientPlatform
            };

            PostJson(MetricsRoute, payload);
            // Reached only after the POST succeeds.
            Interlocked.Exchange(ref _consecutiveFailures, 0);

            Log.Info("PortalMetricsClient: sent " + contexts.Count + " time metric(s)");
        }

        public void SendCountMetrics(List<PortalCountEvent> events)
        {
            if(events == null || events.Count == 0)
            {
                return;
            }

            EnsureAccessToken();

            var payload = new
            {
                url = ClientUrl,
                metrics = events,
                browserName = ClientBrowserName,
                version = AppStreamUtils.GetClientVersion(),
                platform = ClientPlatform
            };

            // Count events go to the log route, while time metrics go to the base route.
            PostJson(MetricsLogRoute, payload);
            Interlocked.Exchange(ref _consecutiveFailures, 0);

            Log.Info("PortalMetricsClient: sent " + events.Count + " count metric(s)");
        }

        /// <summary>
        /// Holding the lock across the GET makes concurrent callers wait for one fetch instead of
        /// fetching in parallel; an existing token returns at once unless forceRefresh is set.
        /// </summary>
        private void EnsureAccessToken(bool forceRefresh = false)
        {
            lock(_tokenLock)
            {
                if(!forceRefresh && !string.IsNullOrEmpty(_accessToken))
                {
                    return;
                }

                // Cleared first, so if the GET fails or lacks a token, requests go without the
                // accessToken header and the next send fetches again.
                _accessToken = null;
                var uri = new Uri(new Uri(_endpoint), MetricsRoute);

                try
                {
                    var response = _httpClient.Send(BuildRequest(uri, method: "GET"));
                    // A 3xx response becomes an HttpClientException and is counted below.
                    ValidateResponseStatus(response);

                    if(response.Cookies != null)
                    {
                        // Cookies set by the token response join the shared container, so the
                        // following POST carries them.
                        _cookies.Add(response.Cookies);
                    }

                    // Try to parse accessToken from response body.
                    var body = response.Body;
                    if(!string.IsNullOrEmpty(body))
                    {
                        try
                        {
                            // A body that does not fit a string-to-string map is logged at debug
                            // level and leaves no token.
                            var tokenObj = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                            if(tokenObj != null && tokenObj.ContainsKey("accessToken"))
                            {
                                _accessToken = tokenObj["accessToken"];
                            }
                        }
                        catch(Exception ex)
                        {
                            Log.Debug("PortalMetricsClient: could not parse access token from response body", ex);
                        }
                    }

                    if(!string.IsNullOrEmpty(_accessToken))
                    {
                        Log.Info("PortalMetricsClient: obtained access token, status=" + response.StatusCode);
                    }
                    else
                    {
                        // A missing token is only a warning, and the send goes ahead without the
                        // header.
                        Log.Warn("PortalMetricsClient: access token not found in response, status=" + response.StatusCode);
                    }
                }
                catch(HttpClientException)
                {
                    // Only HttpClientException is counted; any other exception escapes uncounted.
                    Interlocked.Increment(ref _consecutiveFailures);
                    throw;
                }
            }
        }

        /// <summary>
        /// Trace: a 401 on the first POST refreshes the token and retries, after which a 400 sets
        /// the count to 3 and a 500 adds one; a 404 on the first POST sets it to 3, and a 500 or a
        /// non-HTTP error adds one.
        /// </summary>
        private void PostJson(string route, object payload)
        {
            try
            {
                PostJsonInternal(route, payload);
            }
            catch(HttpClientException ex) when(IsAuthError(ex))
            {
                Log.Info("PortalMetricsClient: access token expired, refreshing and retrying");
                // A failure here is counted inside EnsureAccessToken and propagates without the
                // repeat POST.
                EnsureAccessToken(forceRefresh: true);
                try
                {
                    PostJsonInternal(route, payload);
                }
                catch(HttpClientException retryEx)
                {
                    if(IsClientError(retryEx))
                    {
                        Interlocked.Exchange(ref _consecutiveFailures, MaxConsecutiveFailures);
                        Log.Warn("PortalMetricsClient: non-retryable client error on retry, disabling metrics client");
                    }
                    else
                    {
                        Interlocked.Increment(ref _consecutiveFailures);
                    }
                    throw;
                }
            }
            catch(HttpClientException ex) when(IsClientError(ex))
            {
                Interlocked.Exchange(ref _consecutiveFailures, MaxConsecutiveFailures);
                Log.Warn("PortalMetricsClient: non-retryable client error, disabling metrics client");
                throw;
            }
            catch(HttpClientException)
            {
                Interlocked.Increment(ref _consecutiveFailures);
                throw;
            }
            catch(Exception)
            {
                Interlocked.Increment(ref _consecutiveFailures);
                throw;
            }
        }

        private void PostJsonInternal(string route, object payload)
        {
            var uri = new Uri(new Uri(_endpoint), route);
            var request = BuildRequest(uri, method: "POST");

            // The payload is sent as a JSON string with a UTF-8 charset.
            request.ContentType = "application/json;charset=UTF-8";
            request.Body = JsonConvert.SerializeObject(payload);

            var response = _httpClient.Send(request);
            ValidateResponseStatus(response);

            // The response body may contain a new accessToken — parse it if present
            var body = response.Body;
            if(!string.IsNullOrEmpty(body))
            {
                try
                {
                    var tokenObj = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                    if(tokenObj != null && tokenObj.ContainsKey("newAccessToken"))
                    {
                        // The new token replaces the old one under the lock, so the next request
                        // built sends it.
                        lock(_tokenLock)
                        {
                            _accessToken = tokenObj["newAccessToken"];
                        }
                    }
                }
                catch(Exception ex)
                {
                    Log.Debug("PortalMetricsClient: could not parse token from POST response", ex);
                }
            }
        }

        private static bool IsAuthError(HttpClientException ex)
            => ex.StatusCode == 401 || ex.StatusCode == 403;

        private static bool IsClientError(HttpClientException ex)
            => ex.StatusCode >= 400 && ex.StatusCode < 500 && !IsAuthError(ex);

        private static void ValidateResponseStatus(HttpClientResponse response)
        {
            // Redirect responses must not be treated as successful API success
            if(response.StatusCode >= 300 && response.StatusCode < 400)
            {
                throw new HttpClientException(
                    response.StatusCode,
                    response.Body,
                    "Unexpected redirect status: " + response.StatusCode, null);
            }
        }

        /// <summary>
        /// Snapshots the token under the lock, then adds the CSRF header and X-User-Session-Id from
        /// the current start-streaming request when each is present.
        /// </summary>
        private HttpClientRequest BuildRequest(Uri uri, string method)
        {
            var headers = new Dictionary<string, string>();

            lock(_tokenLock)
            {
                if(!string.IsNullOrEmpty(_accessToken))
                {
                    headers["accessToken"] = _accessToken;
                }
            }

            var request = AppStreamClientMetadataFactory.StartStreamingRequest;
            if(request != null)
            {
                var csrfToken = request.CSRFToken;
                if(csrfToken?.TokenName != null)
                {
                    headers[csrfToken.TokenName] = csrfToken.TokenValue;
                }
            }

            var sessionId = request?.SessionId;
            if(!string.IsNullOrEmpty(sessionId))
            {
                headers["X-User-Session-Id"] = sessionId;
            }

            return new HttpClientRequest
            {
                Uri = uri,
                Method = method,
                Accept = "application/json",
                TimeoutMs = TimeoutMs,
                ReadWriteTimeoutMs = TimeoutMs,
                ResponseBodyMode = ResponseBodyMode.Optional,
                ShouldReadErrorResponseBody = (_) => false,
                AllowAutoRedirect = false,
                Cookies = _cookies,
                UserAgent = "WindowsClient/" + AppStreamUtils.GetClientVersion() + " ClientId:" + AppStreamClientIdFactory.GetClientId(),
                Headers = headers
            };
        }
    }
}
