// Stand-in for the Chromium browser engine's WPF control (CefSharp.Wpf): holds its address and handlers and raises its events; it renders nothing.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).OnAddressChanged((string)e.NewValue)));

        public static readonly DependencyProperty IsBrowserInitializedProperty = DependencyProperty.Register(
            nameof(IsBrowserInitialized), typeof(bool), typeof(ChromiumWebBrowser),
            new PropertyMetadata(false, (d, e) => ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e)));

        private readonly Browser _browser;
        private readonly BrowserHost _browserHost = new BrowserHost();

        public ChromiumWebBrowser()
        {
            _browser = new Browser(this);
            // The flag turns true on WPF's Loaded event, not when an engine browser is created as
            // in CefSharp.
            Loaded += (sender, args) => IsBrowserInitialized = true;
        }

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public bool IsBrowserInitialized
        {
            get => (bool)GetValue(IsBrowserInitializedProperty);
            private set => SetValue(IsBrowserInitializedProperty, value);
        }

        public bool IsDisposed { get; private set; }

        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new ObjectRepository();

        public void Load(string url)
        {
            Address = url;
        }

        public void Reload()
        {
            OnAddressChanged(Address);
        }

        public IBrowser GetBrowser()
        {
            return _browser;
        }

        public IBrowserHost GetBrowserHost()
        {
            return IsDisposed ? null : _browserHost;
        }

        /// <summary>
        /// Opens nothing, while CefSharp shows the developer tools window.
        /// </summary>
        public void ShowDevTools()
        {
        }

        /// <summary>
        /// Every call fails with a fixed message, while CefSharp runs the script in the main frame
        /// and returns its result.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "The stand-in browser runs no scripts." });
        }

        public void Dispose()
        {
            // Only marks the control disposed, whereas CefSharp's Dispose also closes the engine
            // browser.
            IsDisposed = true;
        }

        // Navigation without an engine: the frame takes the address, loading starts and ends, and an address
        // that is not an absolute URL fails the way the engine reports it.
        private void OnAddressChanged(string url)
        {
            if (IsDisposed || url == null)
            {
                return;
            }

            _browser.Frame.Url = url;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_browser, true));
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                LoadError?.Invoke(this, new LoadErrorEventArgs(CefErrorCode.Failed, "Invalid URL", url));
            }
            else
            {
                // The status is always 0, where CefSharp reports the page's HTTP status.
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(0));
            }
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_browser, false));
        }

        private sealed class Browser : IBrowser
        {
            private readonly ChromiumWebBrowser _owner;

            public Browser(ChromiumWebBrowser owner)
            {
                _owner = owner;
            }

            public Frame Frame { get; } = new Frame();
            public IFrame MainFrame => Frame;
            public bool IsDisposed => _owner.IsDisposed;

            public bool IsSame(IBrowser that)
            {
                return ReferenceEquals(this, that);
            }

            public void CloseBrowser(bool forceClose)
            {
                // forceClose is ignored, and closing just disposes the owner.
                _owner.Dispose();
            }

            public void Dispose()
            {
                _owner.Dispose();
            }
        }

        private sealed class Frame : IFrame
        {
            public string Url { get; set; } = string.Empty;
        }

        private sealed class BrowserHost : IBrowserHost
        {
            public void WasHidden(bool hidden)
            {
            }
        }

        // No scripts run here, so no page asks for an object and nothing is bound.
        private sealed class ObjectRepository : IJavascriptObjectRepository
        {
#pragma warning disable CS0067 // Raised when a page's script asks for a bound object.
            public event EventHandler<CefSharp.Event.JavascriptBindingEventArgs> ResolveObject;
#pragma warning restore CS0067

            public void Register(string name, object objectToBind, BindingOptions options)
            {
            }
        }
    }
}
