using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ViewerCommon;
using DcvWpf;

namespace WAdapter
{
    /// TokenRefresher manages periodic token refresh for DCV sessions.
    public class TokenRefresher : INotifyPropertyChanged, IDisposable
    {
        private string _token;

        /// Gets the current authentication token.
        public string GatewayToken
        {
            get { return _token; }
            private set
            {
                _token = value;
                NotifyPropertyChanged("GatewayToken");
            }
        }

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private WspGatewayTokenRefresher refresher;

        // Flag: Dispose has already been called 
        private bool disposed;
        private IDcvConnection Connection;

        // Event Property Changed
        public event PropertyChangedEventHandler PropertyChanged;

        /// Initializes a new instance of the TokenRefresher class.
        /// <param name="connection">The DCV connection.</param>
        /// <param name="configuration">The DCV configuration.</param>
        public TokenRefresher(IDcvConnection connection, DcvConfiguration configuration)
        {
            Connection = connection;
            // Refresher_NewTokenAvailable is handed to the refresher here, and the refresher calls
            // it whenever a new gateway token arrives.
            refresher = new WspGatewayTokenRefresher(configuration.Host, configuration.WebPort, configuration.Proxy.WebProxy, configuration.SessionID,
                configuration.ClientExtensionData, Refresher_NewTokenAvailable);

            // Seeded from the configuration so GatewayToken has a value before the first refresh.
            // The backing field is set directly, so construction raises no change notification.
            _token = configuration.ClientExtensionData;

            logger.Info("Token Refresher initialized");
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            try
            {
                // Handler exceptions are logged and not rethrown, so a failing listener cannot
                // break the refresh callback.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error notifying property {0} change", propertyName);
            }
        }

        private void Refresher_NewTokenAvailable(string token)
        {
            // The connection is updated before GatewayToken, so listeners notified of the change
            // already find the new token on the connection.
            Connection.ClientExtensionData = token;
            GatewayToken = token;
        }

        /// Releases all resources used by this object.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// Implements a protected dispose pattern.
        /// <param name="disposing">Specify if managed resource has to be disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // The refresher is disposed before the connection reference is dropped.
                refresher?.Dispose();
                refresher = null;
                Connection = null;
                logger.Info("TokenRefresher disposed");
            }

            disposed = true;
        }
    }
}
