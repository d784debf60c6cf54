using System;
using System.Windows;
using System.Windows.Controls;
using AppStream.Cef;
using CefSharp;
using log4net;

namespace AppStream.Components
{
    /// <summary>
    /// Interaction logic for ChromeCreditsControl.xaml
    /// </summary>
    public partial class ChromeCreditsControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ChromeCreditsControl));

        public event EventHandler<EventArgs> OnOkButtonClick;

        public ChromeCreditsControl()
        {
            InitializeComponent();
            // The lifespan handler is attached before the address is assigned.
            Browser.LifeSpanHandler = new LifespanHandler();
            Browser.Address = "chrome://credits";
        }

        public void DisposeBrowser()
        {
            // Disposal happens only for an initialized, not yet disposed browser. A second call,
            // or a call before initialization, does nothing.
            if (Browser.IsBrowserInitialized)
            {
                Log.Info("Disposing ChromeCreditsControl browser");
                if (!Browser.IsDisposed)
                {
                    Browser.Dispose();
                }
            }
        }
    }
}
