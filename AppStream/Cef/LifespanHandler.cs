using AppStream.Utils;
using CefSharp;

namespace AppStream.Cef
{
    /// <summary>
    /// Called when a browser has been created, closed, or when a popup window should be created
    /// </summary>
    public class LifespanHandler : ILifeSpanHandler
    {
        /// <summary>
        /// Returning true cancels Cef's own popup window; false lets Cef create it. Empty or
        /// invalid URLs take the false path.
        /// </summary>
        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;

            // Nothing more to do
            if (string.IsNullOrEmpty(targetUrl) || !AppStreamUtils.IsValidUrl(targetUrl))
            {
                return false;
            }

            // If from valid appstream domain, then open the url in external browser
            if (AppStreamUtils.IsValidAppStreamDomain(frame.Url))
            {
                AppStreamUtils.OpenUrlInLocalBrowserConsumeException(targetUrl);
            }
            // else load the url
            else
            {
                browserControl.Load(targetUrl);
            }

            return true;
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
            // Also fires for the main browser; AddPopup ignores it once it has been set as main.
            OpenBrowserWindowTracker.AddPopup(browser, browserControl);
        }

        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            // False lets the close proceed normally.
            return false;
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
            OpenBrowserWindowTracker.BrowserClosed(browser);
        }
    }
}
