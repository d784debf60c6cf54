using System;
using System.Collections.Generic;
using System.Net;

namespace AppStream.Api.Http
{
    /// <summary>
    /// Controls how HttpClientRequest treats bytes returned from a remote service.
    /// </summary>
    public enum ResponseBodyMode
    {
        /// <summary>
        /// Reads the response body and fails the request when it cannot be read.
        /// </summary>
        Required,
        /// <summary>
        /// Reads the response body and returns null when it cannot be read.
        /// </summary>
        Optional,
        /// <summary>
        /// Ignores response bytes and leaves Body null.
        /// </summary>
        Ignore
    }

    /// <summary>
    /// Input to IHttpClient.Send.
    /// </summary>
    public class HttpClientRequest
    {
        public Uri Uri { get; set; }
        public string Method { get; set; } = "GET";
        public IDictionary<string, string> Headers { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// BodyBytes takes precedence over Body; Body is sent as UTF-8.
        /// </summary>
        public byte[] BodyBytes { get; set; }
        public string ContentType { get; set; }
        public string UserAgent { get; set; }
        public string Accept { get; set; }
        /// <summary>
        /// Zero or negative timeouts keep the HttpWebRequest defaults.
        /// </summary>
        public int TimeoutMs { get; set; }
        public int ReadWriteTimeoutMs { get; set; }
        public ResponseBodyMode ResponseBodyMode { get; set; }
        /// <summary>
        /// Zero or less uses the StreamReader default; applies to success bodies only.
        /// </summary>
        public int ResponseBodyBufferSize { get; set; }
        /// <summary>
        /// Returning false for a status skips reading that error body; null means always read.
        /// </summary>
        internal Predicate<int> ShouldReadErrorResponseBody { get; set; }
        public bool DisableProxy { get; set; }
        public bool AllowAutoRedirect { get; set; } = true;
        public CookieContainer Cookies { get; set; }
    }
}
