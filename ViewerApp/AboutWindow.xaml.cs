/*
 * Shows the About dialog. The constructor turns the connected server's details into text, or a
 * no-connection message when there are none, and hands that text to a nested Model that becomes
 * the DataContext. The Model also builds the local client details on first read, exposes the
 * bundled license text, and offers a command that opens the EULA file from a license folder beside
 * the install directory. Once the window handle exists, the icon and the minimize and maximize
 * buttons are removed.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows.Input;

namespace ViewerApp
{
    /// <summary>
    /// About Window
    /// </summary>
    public partial class AboutWindow : ViewerApp.DpiWindow
    {

        /// <summary>
        /// libraryInfo is null when there is no connection; otherwise its ServerInformation
        /// supplies OS, architecture, version and host name, one per line.
        /// </summary>
        public AboutWindow(DcvWpf.IInformationComponent libraryInfo)
        {
            string serverInfoText = "No connection established";
            if (libraryInfo != null)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"OS: {libraryInfo.ServerInformation.OS}");
                sb.AppendLine($"Architecture: {libraryInfo.ServerInformation.Architecture}");
                sb.AppendLine($"Version: {libraryInfo.ServerInformation.DcvVersion}");
                sb.AppendLine($"HostName: {libraryInfo.ServerInformation.HostName}");
                serverInfoText = sb.ToString();
            }
            // DataContext is set before InitializeComponent so the bindings declared in XAML find
            // the Model as soon as they are created.
            base.DataContext = new Model(serverInfoText);
            InitializeComponent();

            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            CopyrightText.Text = info.LegalCopyright;
        }

        /// <summary>
        /// SourceInitialized is raised once the Win32 handle exists, which the icon and title-bar
        /// button changes need.
        /// </summary>
        private void window_SourceInitialized(object sender, EventArgs e)
        {
            ViewerApp.IconHelper.RemoveIcon(this);
            ViewerApp.IconHelper.HideMinimizeAndMaximizeButtons(this);
        }

        public class Model
        {
            private string _clientInfoText;
            public string ClientInfoText
            {
                get
                {
                    // Built on the first read and cached, so later reads return the same string.
                    if (_clientInfoText == null)
                    {
                        string architecture = Environment.Is64BitProcess ? "x64" : "x86";
                        var sb = new StringBuilder();
                        sb.AppendLine($"OS: {Environment.OSVersion}");
                        sb.AppendLine($"Architecture: {architecture}");
                        sb.AppendLine($"Library Version: {DcvWpf.Dcv.LibraryInformation.ClientVersion}");
                        sb.AppendLine($"Application Version: {Assembly.GetEntryAssembly().GetName().Version}");
                        _clientInfoText = sb.ToString();
                    }
                    return _clientInfoText;
                }
            }
            public string ServerInfoText { get; private set; }

            public string ThirdPartyText => Properties.Resources.licenses;

            public ICommand EndUserLicenseAgreementCommand
            {
                get
                {
                    // A new command object is created on every read of this property.
                    return new CommandRelay(() => 
                    {                      
                        string eulaFilename = "EULA.rtf";
                        try
                        {
                            // The path is the parent of the assembly's folder plus
                            // license\EULA.rtf, e.g. an assembly in C:\App\bin gives
                            // C:\App\license\EULA.rtf. UseShellExecute opens the file with
                            // whatever program is registered for .rtf.
                            var info = new ProcessStartInfo(System.IO.Directory.GetParent(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName + "\\license" + "\\" + eulaFilename)
                            {
                                UseShellExecute = true
                            };
                            Process.Start(info);
                        }
                        catch
                        {
                            // Any failure to start the process ends up in this message, not only a
                            // missing file.
                            System.Windows.MessageBox.Show(eulaFilename + " not found");
                        }
                    }, "EndUserLicenseAgreementCommand");
                }
            }

            internal Model(string serverInformation)
            {
                ServerInfoText = serverInformation;
            }
        }
    }
}
