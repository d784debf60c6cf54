/*
 * Gathers the cookies CefSharp passes to Visit into a locked list, and signals a wait handle when
 * the last one arrives or when the visitor is disposed. Callers wait with WaitForAllCookies, then
 * copy the set into CookieJar with PublishCookies. A timeout sets a flag under the lock. The flag
 * stops further collection and turns publishing into a no-op, so a partial set is not published.
 */
using System.Collections.Generic;
using System.Threading;
using CefSharp;

namespace AppStream.Api.Auth
{
    public class CefCookieVisitor : ICookieVisitor
    {
        private readonly ManualResetEvent _allCookiesVisited = new ManualResetEvent(false);
        private readonly Lock _cookiesLock = new Lock();
        private readonly List<Cookie> _cookies = new List<Cookie>();
        private bool _timedOut;

        public void Dispose()
        {
            // Setting the event here releases WaitForAllCookies even if Visit never reached a last
            // cookie, such as when there are none.
            _allCookiesVisited.Set();
        }

        public bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            deleteCookie = false;
            using (_cookiesLock.EnterScope())
            {
                if (_timedOut)
                {
                    return false;
                }
                _cookies.Add(cookie);
            }

            // count is zero-based: with total 3, the call with count 2 is the last one and sets
            // the event.
            if (count == (total - 1))
            {
                _allCookiesVisited.Set();
            }

            return true;
        }

        public bool WaitForAllCookies(int millisecondsTimeout)
        {
            var allVisited = _allCookiesVisited.WaitOne(millisecondsTimeout);
            if (!allVisited)
            {
                using (_cookiesLock.EnterScope())
                {
                    _timedOut = true;
                }
            }
            return allVisited;
        }

        internal void PublishCookies()
        {
            List<Cookie> cookies;
            using (_cookiesLock.EnterScope())
            {
                if (_timedOut)
                {
                    return;
                }
                cookies = new List<Cookie>(_cookies);
            }

            foreach (var cookie in cookies)
            {
                CookieJar.AddCookie(cookie);
            }
        }
    }
}
