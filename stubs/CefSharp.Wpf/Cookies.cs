// Stand-in for the Chromium browser engine's cookie types and global cookie store (CefSharp).
using System;

namespace CefSharp
{
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public DateTime? Expires { get; set; }
    }

    public interface ICookieVisitor : IDisposable
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface ICookieManager
    {
        bool DeleteCookies(string url, string name);
        bool VisitAllCookies(ICookieVisitor visitor);
        bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor);
    }

    /// <summary>Cookie store of the stand-in engine: it loads no pages, so it holds no cookies.</summary>
    internal sealed class CookieManager : ICookieManager
    {
        public bool DeleteCookies(string url, string name)
        {
            return true;
        }

        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            return Finish(visitor);
        }

        public bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out _) && Finish(visitor);
        }

        // With no cookies to visit the engine only releases the visitor, which tells it the enumeration is over.
        private static bool Finish(ICookieVisitor visitor)
        {
            if (visitor == null) return false;
            visitor.Dispose();
            return true;
        }
    }
}
