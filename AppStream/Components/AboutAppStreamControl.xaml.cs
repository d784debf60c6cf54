/*
 * Code-behind for the about page. The constructor builds the version label from the running
 * assembly. Each button or link click is logged and then forwarded as a parameterless event, so
 * the hosting window decides what happens next. Hyperlinks inside the page open in the system
 * shell, but only after a URL check. A constructor failure is logged and rethrown, while
 * exceptions from event subscribers are logged and swallowed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using AppStream.Utils;
using log4net;

namespace AppStream.Components
{
    public partial class AboutAppStreamControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AboutAppStreamControl));

        /// <summary>
        /// Raised with this control as sender and EventArgs.Empty. An exception thrown by a
        /// subscriber is caught in the click handler and never propagates into WPF.
        /// </summary>
        public event EventHandler<EventArgs> OnOkButtonClick;
        public event EventHandler<EventArgs> OnThirdPartyNoticeLinkClick;
        public event EventHandler<EventArgs> OnChromeCreditsLinkClick;

        /// <summary>
        /// The registered default is the bare resource text without a version. It shows only if the
        /// constructor never reaches the assignment that appends the version.
        /// </summary>
        public static DependencyProperty AppVersionTextProperty = DependencyProperty.Register(
            "AppVersionText", typeof(string), typeof(AboutAppStreamControl),
            new UIPropertyMetadata(Properties.Resources.AboutAppStreamControlVersionText));

        private string AppVersionText
        {
            get => (string)GetValue(AppVersionTextProperty);
            set => SetValue(AppVersionTextProperty, value);
        }

        public AboutAppStreamControl()
        {
            try
            {
                InitializeComponent();
                // Ignore the besides 4 digit of the version number
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.').Take(3);
                AppVersionText = Properties.Resources.AboutAppStreamControlVersionText + " " + string.Join(".", version);
            }
            catch (Exception ex)
            {
                Log.Error("Error while initializing AboutAppStreamControl", ex);
                // Rethrowing after logging means the creator of the control sees the failure.
                // AboutWindow's constructor, by contrast, swallows its own errors.
                throw;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Info("User clicked AboutAppStreamControl - Ok button");
                // The null-conditional invoke turns a click with no subscriber into a logged
                // no-op.
                OnOkButtonClick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error("Error while handling  AboutAppStreamControl - Ok button action", ex);
            }
        }

        private void ThirdPartyNotice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Info("User clicked AboutAppStreamControl - Third Party Notice link");
                OnThirdPartyNoticeLinkClick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error("Error while handling AboutAppStreamControl - Third Party Notice link click", ex);
            }
        }

        private void ChromeCredits_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Info("User clicked AboutAppStreamControl - Chromium Credits link");
                OnChromeCreditsLinkClick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error("Error while handling AboutAppStreamControl - Chrome Credits link click", ex);
            }
        }

        private void Hyperlink_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Links should be relative URLs, but keep this check for safety
            string url = e.Uri?.AbsoluteUri;
            // A null Uri yields a null url, which is passed to IsValidUrl as is. A process starts
            // only when that check returns true.
            if (AppStreamUtils.IsValidUrl(url))
            {
                // UseShellExecute hands the URL to the shell's registered handler instead of
                // treating it as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
        }
    }
}
