using DcvWpf;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ViewerCommon;

namespace WAdapter
{

    /// Wraps a WspAdapterComponent created from a connection token and exposes its authentication token,
    /// notifying listeners when the adapter reports a token change.
    public class TokenProvider : INotifyPropertyChanged, IDisposable
    {
        private DcvWpf.WspAdapterComponent wspAdapterComponent;

        /// Gets the underlying Viewer Component
        public DcvWpf.CustomComponent Component { get { return wspAdapterComponent.Component; } }

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        private bool disposed;

        /// Gets or sets authentication token
        public string AuthenticationToken
        {
            get
            {
                // Valid only before Dispose; afterwards the component field is null and this
                // access throws.
                return wspAdapterComponent.Adapter.AuthenticationToken;
            }
            set
            {
                wspAdapterComponent.Adapter.AuthenticationToken = value;
                // Raised on every set, even when the value is unchanged.
                NotifyPropertyChanged("AuthenticationToken");
            }
        }

        /// Raised when a property on this object has a new value
        public event PropertyChangedEventHandler PropertyChanged;

        /// TokenProvider constructor
        /// <param name="connectionToken">Connection token</param>
        public TokenProvider(string connectionToken)
        {
            wspAdapterComponent = new DcvWpf.WspAdapterComponent(connectionToken);
            // The adapter can change the token on its own, so its TokenChanged event is forwarded
            // as an AuthenticationToken change to keep bound listeners current.
            wspAdapterComponent.Adapter.TokenChanged += OnTokenChanged;
            logger.Info("Token Provider initialized");
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // A failing subscriber is logged and swallowed, so it cannot break the setter or the
            // adapter's TokenChanged callback.
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error notifying property {0} change", propertyName);
            }
        }

        private void OnTokenChanged(object sender, string token)
        {
            NotifyPropertyChanged("AuthenticationToken");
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
            // Repeated calls do nothing after the first.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                wspAdapterComponent?.Dispose();
                wspAdapterComponent = null;

                logger.Info("TokenProvider disposed");
            }

            disposed = true;
        }
    }
}
