/*
 * Shows the third-party notices HTML from a static resource in a WebBrowser and raises
 * OnOkButtonClick when OK is pressed. Links in the page are not followed inside the control; they
 * are handed to the shell, which opens them with the system's default handler. If the component or
 * the HTML cannot be loaded, construction fails after logging the error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using log4net;

namespace AppStream.Components
{
    /// <summary>
    /// Interaction logic for ThirdPartyNoticeControl.xaml
    /// </summary>
    public partial class ThirdPartyNoticeControl : UserControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ThirdPartyNoticeControl));

        public event EventHandler<EventArgs> OnOkButtonClick;

        public ThirdPartyNoticeControl()
        {
            try
            {
                InitializeComponent();
                LoadFile();
            }
            catch (Exception exception)
            {
                Log.Error("Error while initializing ThirdPartyNoticeControl", exception);
                // Rethrows after logging, so a control that could not load its content is not
                // created.
                throw;
            }
        }

        private void LoadFile()
        {
            string html = PhotonNativeClientStaticResource.ThirdPartyNotice.GetHtmlContent();
            // A null or empty resource is treated as a failure rather than shown as a blank page.
            if (string.IsNullOrEmpty(html))
            {
                throw new InvalidOperationException("Unable to read resource third_party_notices.html");
            }
            ThirdPartyNoticWebBrowser.NavigateToString(html);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Info("Handling ThirdPartyNoticeControl - Ok action");
                OnOkButtonClick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                // Exceptions from subscribers are logged and swallowed here, so they do not
                // propagate out of the click.
                Log.Error("Error while handling ThirdPartyNoticeControl - Ok action", exception);
            }
        }

        private void ThirdPartyNoticWebBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs eventArgs)
        {
            if (eventArgs.Uri == null)
            {
                return; // inline URLs will be null
            }

            // Every navigation that has a URI is cancelled in the control and passed to
            // Process.Start with shell execution.
            eventArgs.Cancel = true;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = eventArgs.Uri.ToString(),
                UseShellExecute = true
            });
        }
    }
}
