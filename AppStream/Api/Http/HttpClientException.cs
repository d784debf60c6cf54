/*
 * Carries the details of a failed HTTP call: the status code, any error body and headers that were
 * read, and the transport status. StatusCode is 0 when no HTTP response arrived, and ResponseBody
 * and ResponseHeaders may be null.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace AppStream.Api.Http
{
    public class HttpClientException : Exception
    {
        public int StatusCode { get; }

        public string ResponseBody { get; }

        public IDictionary<string, string> ResponseHeaders { get; }

        public WebExceptionStatus? WebExceptionStatus { get; }

        public HttpClientException(int statusCode, string responseBody, string message, Exception innerException,
            IDictionary<string, string> responseHeaders = null, WebExceptionStatus? webExceptionStatus = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
            ResponseHeaders = responseHeaders;
            WebExceptionStatus = webExceptionStatus;
        }
    }
}
