using AppStream.Properties;
using System;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using PhotonNativeClientStaticResource;
using System.Windows;

namespace AppStream.Components.FirstRun
{
    /// <summary>
    /// Interaction logic for EulaControl.xaml
    /// </summary>
    public partial class EulaControl : UserControl
    {
        public EulaControl()
        {
            this.InitializeComponent();
            this.LoadFile();
        }

        /// <summary>
        /// Called from the constructor, so a null or empty EULA resource makes construction itself
        /// throw rather than show a blank agreement.
        /// </summary>
        void LoadFile()
        {
            string htmlContent = Eula.GetHtmlContent();
            if (String.IsNullOrEmpty(htmlContent))
            {
                throw new InvalidOperationException("Unable to read resource EULA.html");
            }

            EulaWebBrowser.NavigateToString(htmlContent);
        }

        // Called when navigating the webpage itself. Intercepts requests with non-null URLs (external links)
        // and explicitly opens them in the user's default browser. Needed to work around webpage
        // navigation restrictions.
        private void EulaWebBrowser_Navigating(object sender, NavigatingCancelEventArgs eventArgs)
        {
            // Content loaded through NavigateToString arrives with a null Uri and must go through,
            // or the EULA never appears.
            if (eventArgs.Uri == null)
            {
                return;
            }

            // Cancelling keeps the embedded browser on the EULA page while the shell opens the
            // link.
            eventArgs.Cancel = true;
            var processInfo = new ProcessStartInfo { FileName = eventArgs.Uri.ToString(), UseShellExecute = true };
            Process.Start(processInfo);
        }
    }
}
