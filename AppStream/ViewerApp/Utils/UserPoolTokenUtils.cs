using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Threading.Tasks;
using Amazon;
using AppStream.Model;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.CognitoIdentityProvider;
using log4net;

namespace ViewerApp.Utils
{
    /// <summary>
    /// Helpers for refreshing the user pool id token, exchanging it for a session-encoded token,
    /// and keeping it in the shared cookie jar.
    /// </summary>
    public static class UserPoolTokenUtils
    {
        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(UserPoolTokenUtils));

        // Copied from PhotonPortalDataClient
        private static readonly string cognitoIdTokenCookieName = "photon-cognito-id-token";
        /// <summary>
        /// The request header that carries the plain id token to the Ping call.
        /// </summary>
        private static readonly string cognitoIdTokenHeaderName = "idToken";
        /// <summary>
        /// Shared by every call made through the public overload.
        /// </summary>
        private static readonly ICognitoClient cognitoClient = new CognitoClient();
        public static async Task<AuthFlowResponse> MakeUserpoolTokenRefreshCall(UserPoolInfo userpoolInfo, string region)
        {
            return await MakeUserpoolTokenRefreshCall(userpoolInfo, region, cognitoClient).ConfigureAwait(false);
        }

        // Internal (not private) in case we would like to test without switching global config
        internal static Task<AuthFlowResponse> MakeUserpoolTokenRefreshCall(UserPoolInfo userpoolInfo, string region, ICognitoClient client)
        {
            // Checked before region parsing so a missing pool fails with its own message.
            if (userpoolInfo == null)
            {
                throw new Exception("Attempting userpool refresh with null userPoolInfo.");
            }

            // Get region endpoint
            RegionEndpoint regionEndpoint;
            try
            {
                regionEndpoint = RegionEndpoint.GetBySystemName(region);
            }
            catch (Exception e)
            {
                // Logged and rethrown unchanged.
                Log.Warn("Caught exception while parsing portal region to AWS region endpoint.", e);
                throw;
            }

            // Returned without awaiting. The public overload awaits it with ConfigureAwait(false),
            // so the continuation does not need the caller's context.
            return client.RefreshTokenAsync(userpoolInfo, regionEndpoint);
        }

        /*
         * Fetch the session encoded id token from Ping endpoint of respective pipeline
         */
        public static string GetEncryptedIdToken(AppStream.Api.PhotonPortalApiClient apiClient, string idToken)
        {
            // The id token goes out as a header; the encoded token comes back as a cookie.
            Dictionary<string, string> headers = new Dictionary<string, string>() {
                {cognitoIdTokenHeaderName, idToken}
            };

            return GetUserpoolCookieFromResponse(apiClient.Ping(headers));
        }

        public static string GetUserpoolCookieFromResponse(AppStream.Api.Http.HttpClientResponse response)
        {
            // Exact, case-sensitive name match; the first matching cookie wins.
            foreach (Cookie cookie in response.Cookies)
            {
                if (cookie.Name == cognitoIdTokenCookieName)
                {
                    return cookie.Value;
                }
            }

            throw new Exception("Response had no cookie named " + cognitoIdTokenCookieName);
        }

        public static void SetCookieJarUserpoolCookies(string cookieDomain, string idToken)
        {
            //Set user pool id token, used for checking if ping token request needs refreshing.
            AppStream.Api.Auth.CookieJar.AddCookie(new CefSharp.Cookie() {
                Domain = cookieDomain,
                HttpOnly = true,
                Name = cognitoIdTokenCookieName,
                Path = "/",
                Secure = true,
                Value = idToken
            });
        }

        /*
         * Due to nuances of the CefSharp cookie jar, get the current user pool token by calling Get Cookies
         * rather than maintaining a static variable
         */
        public static string GetCurrentUserpoolToken(string currentEndpoint)
        {
            // currentEndpoint must be an absolute URI or the Uri constructor throws. Only cookies
            // whose domain and path match it are returned.
            CookieCollection cookies = AppStream.Api.Auth.CookieJar.GetCookies().GetCookies(new Uri(currentEndpoint));
            foreach (Cookie cookie in cookies)
            {
                if (cookie.Name == cognitoIdTokenCookieName)
                {
                    return cookie.Value;
                }
            }

            throw new Exception("Couldn't find a cognito id token in the cookies.");
        }

        /*
         * Calculate how long the current in-use token has until it needs an update
         */
        public static double GetUserpoolTokenRefreshTimeMs(string idToken)
        {
            // The overload taking the current time lets a fixed clock be supplied.
            return GetUserpoolTokenRefreshTimeMs(idToken, DateTime.UtcNow);
        }

        internal static double GetUserpoolTokenRefreshTimeMs(string idToken, DateTime utcNow)
        {
            if (string.IsNullOrEmpty(idToken))
            {
                throw new Exception("GetUserpoolTokenRefreshTimeMs with idToken that is null or empty");
            }

            // Only decodes the token; the signature is not validated here, and malformed input
            // throws.
            JwtSecurityToken decodedCurrentToken = new JwtSecurityToken(idToken);

            // Tokens refreshed 5 mins before token expiration
            double refreshTimeMs = (decodedCurrentToken.ValidTo - utcNow).TotalMilliseconds - (1000 * 60 * 5);

            return refreshTimeMs;
        }
    }
}
