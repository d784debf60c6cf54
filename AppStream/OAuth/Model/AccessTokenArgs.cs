/*
 * Plain data holders for the OAuth flow. AccessTokenArgs carries the result read from the
 * completion URL, and PerformOAuthRequest carries a provider and its two URLs.
 */
using System;

namespace AppStream.OAuth.Model
{
    public class AccessTokenArgs
    {
        public string StorageProviderName { get; set; }
        public string AccessToken { get; set; }
        /// <summary>
        /// Despite its name, this holds a UTC DateTime, not a millisecond count.
        /// </summary>
        public DateTime? ExpirationTimeInMillis { get; set; }
        public string Error { get; set; }
    }

    public class PerformOAuthRequest
    {
        public string StorageProvider { get; set; }
        public string OAuthInitiateUrl;
        public string OAuthCompleteUrl;
    }
}
