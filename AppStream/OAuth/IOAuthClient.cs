using AppStream.OAuth.Model;
using System;

namespace AppStream.OAuth
{
    /// <summary>
    /// Client to perform the OAuth flow to obtain an access token.
    /// </summary>
    public interface IOAuthClient
    {
        /// <summary>
        /// Event handler for asynchronous notifications of a successful token exchange.
        /// </summary>
        event EventHandler<AccessTokenArgs> OnOAuthComplete;

        /// <summary>
        /// Event handler to clean up OAuth windows
        /// </summary>
        event EventHandler<EventArgs> CleanupOAuthWindows;

        /// <summary>
        /// Trigger the OAuth flow to obtain an access token.
        /// </summary>
        void PerformOAuth(PerformOAuthRequest request);

        /// <summary>
        /// Dispose is declared here directly rather than by inheriting IDisposable. A variable of
        /// this interface type therefore cannot be used in a using statement.
        /// </summary>
        void Dispose();
    }
}
