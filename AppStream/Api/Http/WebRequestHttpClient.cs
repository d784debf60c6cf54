/*
 * Sends an HttpClientRequest through HttpWebRequest and maps the outcome to an HttpClientResponse
 * or an HttpClientException. Send applies the settings and the body, then reads the response as
 * ResponseBodyMode directs. A WebException that carries an HTTP response is rethrown with its
 * status, its headers and possibly its error body. A WebException without a response becomes a
 * transport failure with status 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using log4net;

namespace AppStream.Api.Http
{
    public class WebRequestHttpClient : IHttpClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WebRequestHttpClient));

        public HttpClientResponse Send(HttpClientRequest request)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(request.Uri);
            // Options, headers and the body length must all be set before GetRequestStream or
            // GetResponse, which lock the request against further changes.
            ConfigureRequest(webRequest, request);

            try
            {
                var body = ConfigureBody(webRequest, request);
                if (body != null)
                {
                    using (var requestStream = webRequest.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }

                // GetResponse throws WebException for error statuses such as 404 or 500, so those
                // responses reach the catch block.
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    var responseHeaders = ToHeaderDictionary(response.Headers);
                    return new HttpClientResponse
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = request.ResponseBodyMode == ResponseBodyMode.Ignore
                            ? null
                            : ReadResponseBody(request, response.GetResponseStream(), responseHeaders),
                        Cookies = response.Cookies,
                        Headers = responseHeaders
                    };
                }
            }
            catch (WebException ex)
            {
                // Timeouts and connection failures leave Response null and take the transport path
                // below; only failures that have an HTTP response carry a status code.
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    var statusCode = (int)errorResponse.StatusCode;
                    string responseBody;
                    IDictionary<string, string> responseHeaders;
                    using (errorResponse)
                    {
                        responseHeaders = ToHeaderDictionary(errorResponse.Headers);
                        // The method group is passed so the stream is opened only if ReadErrorBody
                        // decides to read it.
                        responseBody = ReadErrorBody(request, statusCode, errorResponse.GetResponseStream);
                    }
                    throw TranslateHttpFailure(request, ex, statusCode, responseBody, responseHeaders);
                }

                throw TranslateTransportFailure(request, ex);
            }
        }

        /// <summary>
        /// Zero or negative timeouts keep the HttpWebRequest defaults, and null or empty optional
        /// values leave the matching property untouched.
        /// </summary>
        internal static void ConfigureRequest(HttpWebRequest webRequest, HttpClientRequest request)
        {
            webRequest.Method = request.Method;
            webRequest.AllowAutoRedirect = request.AllowAutoRedirect;
            if (request.TimeoutMs > 0)
            {
                webRequest.Timeout = request.TimeoutMs;
            }

            if (request.ReadWriteTimeoutMs > 0)
            {
                webRequest.ReadWriteTimeout = request.ReadWriteTimeoutMs;
            }

            if (request.DisableProxy)
            {
                // A null Proxy sends the request directly, without any system proxy.
                webRequest.Proxy = null;
            }

            if (request.Cookies != null)
            {
                webRequest.CookieContainer = request.Cookies;
            }
            if (!string.IsNullOrEmpty(request.UserAgent))
            {
                webRequest.UserAgent = request.UserAgent;
            }

            if (!string.IsNullOrEmpty(request.Accept))
            {
                webRequest.Accept = request.Accept;
            }

            if (request.Headers != null)
            {
                foreach (var header in request.Headers)
                {
                    webRequest.Headers[header.Key] = header.Value;
                }
            }
        }

        /// <summary>
        /// BodyBytes wins over Body. Body is encoded as UTF-8 without a byte order mark, so Body
        /// "é" gives two bytes and ContentLength 2. When both are null it returns null and sets
        /// nothing. An empty array still writes an empty body with ContentLength 0.
        /// </summary>
        internal static byte[] ConfigureBody(HttpWebRequest webRequest, HttpClientRequest request)
        {
            var body = request.BodyBytes;
            if (body == null && request.Body != null)
            {
                body = Encoding.UTF8.GetBytes(request.Body);
            }

            if (body == null)
            {
                return null;
            }

            webRequest.ContentType = request.ContentType;
            webRequest.ContentLength = body.Length;
            return body;
        }

        internal static HttpClientException TranslateHttpFailure(HttpClientRequest request, WebException exception,
            int statusCode, string responseBody, IDictionary<string, string> responseHeaders)
        {
            return new HttpClientException(statusCode,
                responseBody,
                $"HTTP {request.Method} failed with status {statusCode}.",
                exception,
                responseHeaders,
                exception.Status);
        }

        /// <summary>
        /// Used when no HTTP response exists: a timeout on a GET gives StatusCode 0, no body or
        /// headers, and the message "HTTP GET failed: Timeout.".
        /// </summary>
        internal static HttpClientException TranslateTransportFailure(HttpClientRequest request, WebException exception)
        {
            return new HttpClientException(0,
                null,
                $"HTTP {request.Method} failed: {exception.Status}.",
                exception,
                webExceptionStatus: exception.Status);
        }

        /// <summary>
        /// Reads the whole stream as UTF-8 unless a byte order mark names another encoding, and a
        /// positive bufferSize sets the reader buffer. Disposing the reader also closes the stream,
        /// and a null stream yields null.
        /// </summary>
        internal static string ReadBody(Stream stream, int bufferSize = 0)
        {
            if (stream == null)
            {
                return null;
            }

            using (var reader = bufferSize > 0
                ? new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: bufferSize)
                : new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// In Optional mode, any read exception becomes a debug log entry and a null result. In
        /// Required mode, only IOException is translated, into status 0 with ReceiveFailure and the
        /// headers already read; other exceptions propagate unchanged.
        /// </summary>
        internal static string ReadResponseBody(HttpClientRequest request, Stream stream,
            IDictionary<string, string> responseHeaders)
        {
            if (request.ResponseBodyMode == ResponseBodyMode.Ignore)
            {
                return null;
            }

            try
            {
                return ReadBody(stream, request.ResponseBodyBufferSize);
            }
            catch (Exception ex) when (request.ResponseBodyMode == ResponseBodyMode.Optional)
            {
                Log.Debug($"Failed to read optional response body for HTTP {request.Method}.", ex);
                return null;
            }
            catch (IOException ex)
            {
                throw new HttpClientException(0,
                    null,
                    $"HTTP {request.Method} failed while reading the response body.",
                    ex,
                    responseHeaders,
                    WebExceptionStatus.ReceiveFailure);
            }
        }

        /// <summary>
        /// Skips the body when the mode is Ignore or when the predicate returns false for the
        /// status; a null predicate means the body is read. Any failure, even while opening the
        /// stream, is logged and gives null, so the HTTP error is still reported.
        /// </summary>
        internal static string ReadErrorBody(HttpClientRequest request, int statusCode, Func<Stream> openStream)
        {
            if (request.ResponseBodyMode == ResponseBodyMode.Ignore || request.ShouldReadErrorResponseBody?.Invoke(statusCode) == false)
            {
                return null;
            }

            try
            {
                return ReadBody(openStream());
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to read error response body for HTTP {request.Method}.", ex);
                return null;
            }
        }

        /// <summary>
        /// Keys are case-insensitive, so "content-type" finds "Content-Type"; a repeated header
        /// keeps the comma-joined value the collection returns.
        /// </summary>
        internal static IDictionary<string, string> ToHeaderDictionary(WebHeaderCollection headers)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in headers.AllKeys)
            {
                result[key] = headers[key];
            }

            return result;
        }
    }
}
