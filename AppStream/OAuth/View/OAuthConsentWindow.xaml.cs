/*
 * Hosts an embedded Chromium browser that opens the OAuth start URL and waits for navigation to
 * reach the completion URL. The token, expiry, error and provider are then read from that URL's
 * query string. Subscribers receive them through OnAccessTokenRetrieved, and the window closes
 * itself whether parsing succeeds or fails.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using AppStream.OAuth.Model;
using log4net;
using AppStream.Cef;
using CefSharp;

namespace AppStream.OAuth.View
{
    /// <summary>
    /// Create a consent window for performing OAuth Authorization
    /// </summary>
    public partial class OAuthConsentWindow : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OAuthConsentWindow));

        public event EventHandler<AccessTokenArgs> OnAccessTokenRetrieved;

        public OAuthConsentWindow(string oAuthInitiateUrl, string oAuthCompleteUrl)
        {
            InitializeComponent();
            Browser.LifeSpanHandler = new LifespanHandler();
            Browser.Address = oAuthInitiateUrl;
            // The lambda captures the completion URL. The handler runs on every loading-state
            // change, not once per page.
            Browser.LoadingStateChanged += (sender, args) =>
                RetrieveOAuthResponse(sender, args, oAuthCompleteUrl);
        }

        private void RetrieveOAuthResponse(object sender, LoadingStateChangedEventArgs args, string oAuthCompleteUrl)
        {
            // Acts only after loading has finished and the main frame's URL begins with the
            // completion URL. Pages loaded earlier in the flow are ignored.
            if (!args.IsLoading && args.Browser.MainFrame.Url.StartsWith(oAuthCompleteUrl))
            {
                try
                {
                    Uri urlMain = new Uri(args.Browser.MainFrame.Url);
                    // Query values come back URL-decoded, and absent keys yield null.
                    NameValueCollection qscoll = System.Web.HttpUtility.ParseQueryString(urlMain.Query);
                    string accessToken = qscoll.Get("accessToken");
                    string expirationTimeInMillis = qscoll.Get("expirationTime");
                    string error = qscoll.Get("error");
                    string storageProvider = qscoll.Get("type");

                    // The value counts milliseconds from the Unix epoch. For example,
                    // expirationTime=1000 gives 1970-01-01 00:00:01 UTC. A non-numeric value
                    // throws and is caught below, so no event is raised.
                    DateTime? expirationTime = expirationTimeInMillis != null
                        ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(
                            Convert.ToDouble(expirationTimeInMillis))
                        : null;

                    var args1 = new AccessTokenArgs
                    {
                        AccessToken = accessToken,
                        ExpirationTimeInMillis = expirationTime,
                        Error = error,
                        StorageProviderName = storageProvider
                    };
                    // Handlers run synchronously before the window closes. With no subscribers,
                    // the result is silently dropped.
                    OnAccessTokenRetrieved?.Invoke(this, args1);

                }
                catch (Exception e)
                {
                    Log.Error("Received exception while retrieving access token", e);
                }
                finally
                {
                    // Dispatcher.Invoke runs Close on the window's own thread, as WPF requires,
                    // whatever thread raised the event.
                    Dispatcher.Invoke(Close);
                }
            }
        }
    }
}
