/*
 * Keeps one process-wide CookieContainer that is filled from CefSharp cookies and from HTTP
 * responses, and is handed out to requests. Clear swaps in a fresh container rather than emptying
 * the old one, so a reference obtained earlier from GetCookies keeps the old cookies.
 */
using System;
using System.Net;

namespace AppStream.Api.Auth
{
    public static class CookieJar
    {
        private static CookieContainer _cookies = new CookieContainer();

        public static void AddCookie(CefSharp.Cookie cookie)
        {
            // Copies each field across; a null Expires becomes DateTime.MinValue, the System.Net
            // value for a cookie with no expiry.
            var newCookie = new System.Net.Cookie
            {
                Domain = cookie.Domain,
                Expires = cookie.Expires.GetValueOrDefault(),
                HttpOnly = cookie.HttpOnly,
                Name = cookie.Name,
                Path = cookie.Path,
                Secure = cookie.Secure,
                Value = cookie.Value
            };
            _cookies.Add(newCookie);
        }

        public static void Clear()
        {
            _cookies = new CookieContainer();
        }

        public static CookieContainer GetCookies()
        {
            return _cookies;
        }

        public static void UpdateCookies(CookieCollection cookies, Uri uri)
        {
            foreach (Cookie cookie in cookies)
            {
                // Stored cookies for this URI that share a name with any incoming cookie are
                // marked expired before the new collection is added.
                var cookiesToExpire = _cookies.GetCookies(uri);

                foreach (Cookie cookieToExpire in cookiesToExpire)
                {
                    if (cookie.Name == cookieToExpire.Name)
                    {
                        cookieToExpire.Expired = true;
                    }
                }
            }
            _cookies.Add(uri, cookies);
        }
    }
}
