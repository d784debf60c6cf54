/*
 * Runs an OAuth consent flow in a modal consent window and passes each access token the window
 * reports on to OnOAuthComplete subscribers, with this client as sender. PerformOAuth logs and
 * returns when either URL is blank. Otherwise it blocks on the window, and Dispose can close a
 * window that is still open by raising CleanupOAuthWindows.
 */
using System;
using AppStream.OAuth.View;
using AppStream.OAuth.Model;
using log4net;

namespace AppStream.OAuth
{
    /// <summary>
    /// IOAuthClient implementation which provides OAuth Authentication capabilities using a CefWindow
    /// </summary>
    public class CefOAuthClient : IOAuthClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OAuthConsentWindow));

        /// <inheritdoc />
        public event EventHandler<AccessTokenArgs> OnOAuthComplete;

        /// <inheritdoc />
        public event EventHandler<EventArgs> CleanupOAuthWindows;

        /// <inheritdoc />
        public void PerformOAuth(PerformOAuthRequest request)
        {
            // The check short-circuits: when the initiate URL is blank, only that error is logged
            // and the complete URL is not checked.
            if (IsNullOrWhiteSpaceLogError(request.OAuthInitiateUrl, nameof(request.OAuthInitiateUrl))
                || IsNullOrWhiteSpaceLogError(request.OAuthCompleteUrl, nameof(request.OAuthCompleteUrl)))
            {
                return;
            }
            
            OAuthConsentWindow oAuthConsentWindow = new OAuthConsentWindow(request.OAuthInitiateUrl, request.OAuthCompleteUrl);
            oAuthConsentWindow.OnAccessTokenRetrieved += RaiseOAuthCompleteEvent;
            // The lambda captures the window, so raising CleanupOAuthWindows from Dispose closes
            // it while the dialog is still showing.
            EventHandler<EventArgs> closeConsentWindow = (sender,args) => oAuthConsentWindow?.Close();
            CleanupOAuthWindows += closeConsentWindow;
            oAuthConsentWindow.ShowDialog();
            // ShowDialog blocks until the window closes, so the handler is removed only then, and
            // a later Dispose no longer reaches this closed window.
            CleanupOAuthWindows -= closeConsentWindow;

        }

        /// <summary>
        /// Raise the OAuthComplete Event
        /// </summary>
        protected void RaiseOAuthCompleteEvent(object sender, AccessTokenArgs e)
        {
            OnOAuthComplete?.Invoke(this, e);
        }

        /// <summary>
        /// Check if a parameter is null or whitespace and log the event
        /// </summary>
        private static bool IsNullOrWhiteSpaceLogError(String parameter, String nameOfParameter)
        {
            if (String.IsNullOrWhiteSpace(parameter))
            {
                Log.Error($"{nameOfParameter} cannot be null");
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Log.Info($"Disposing {nameof(CefOAuthClient)}. Closing open auth windows");
            CleanupOAuthWindows?.Invoke(this, new EventArgs());
        }
    }

}
