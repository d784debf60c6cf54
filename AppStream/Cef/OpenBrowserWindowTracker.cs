/*
 * Keeps a lock-guarded map from each popup's IBrowser to its control so popups can be
 * force-closed, while the main browser is recorded separately and kept out of the map.
 * LifespanHandler adds browsers after creation and removes them before close.
 */
using System.Collections.Generic;
using System.Linq;
using CefSharp;

namespace AppStream.Cef
{
    /// <summary>
    /// Keeps track of opened popups and currently active browser tab.
    /// All the popups and tabs are owned by WindowsClient core process
    /// and should be terminated when the core process goes down.
    /// </summary>
    public static class OpenBrowserWindowTracker
    {
        private static readonly object SyncLock = new object();
        private static readonly Dictionary<IBrowser, IWebBrowser> OpenBrowsers = new Dictionary<IBrowser, IWebBrowser>();
        private static IBrowser _mainBrowser;

        /// <summary>
        /// Once set, AddPopup ignores this browser, and any existing entry for it is removed.
        /// </summary>
        public static void SetMainBrowser(IBrowser browser)
        {
            lock (SyncLock)
            {
                _mainBrowser = browser;

                if (OpenBrowsers.ContainsKey(browser))
                {
                    OpenBrowsers.Remove(browser);
                }
            }
        }

        public static void AddPopup(IBrowser browser, IWebBrowser webBrowser)
        {
            lock (SyncLock)
            {
                // The main browser is skipped, and Dictionary.Add throws ArgumentException if the
                // same IBrowser is added twice.
                if (_mainBrowser?.IsSame(browser) == true)
                {
                    return;
                }

                OpenBrowsers.Add(browser, webBrowser);
            }
        }

        public static void CloseBrowser(IBrowser browser)
        {
            lock (SyncLock)
            {
                if (!OpenBrowsers.ContainsKey(browser))
                {
                    return;
                }

                // A browser that is already disposed is only dropped from the map.
                if (!browser.IsDisposed)
                {
                    browser.CloseBrowser(true);
                    browser.Dispose();
                }

                OpenBrowsers.Remove(browser);
            }
        }

        public static void BrowserClosed(IBrowser browser)
        {
            lock (SyncLock)
            {
                if (OpenBrowsers.ContainsKey(browser))
                {
                    OpenBrowsers.Remove(browser);
                }
            }
        }

        public static void CloseAll()
        {
            // The keys are copied because CloseBrowser removes entries, which would break
            // enumeration of the live collection; each CloseBrowser call takes the lock itself.
            var browsers = OpenBrowsers.Keys.ToList();

            foreach (var browser in browsers)
            {
                CloseBrowser(browser);
            }
        }
    }
}
