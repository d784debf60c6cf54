/*
 * Result of a successful HTTP call; Body stays null when the request ignores the body or when an
 * optional body could not be read.
 */
using System.Collections.Generic;
using System.Net;

namespace AppStream.Api.Http
{
    public class HttpClientResponse
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }
        public CookieCollection Cookies { get; set; }
        public IDictionary<string, string> Headers { get; set; }
    }
}
