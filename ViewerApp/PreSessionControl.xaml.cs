/*
 * Drives the steps before a session starts: it takes a host, port, web path and session id from
 * App.Configuration or from the connection form, lets the user change proxy settings, and then
 * authenticates on a background task. The State dependency property selects the current step, and
 * callbacks from the certificate manager and the authentication control switch it through the
 * Dispatcher because they can fire off the UI thread. Authentication builds a viewer endpoint with
 * proxy settings and asks the library for session credentials, passing authenticationControl as
 * the credentials provider and certor's manager for certificate checks. On success a
 * PreSessionData carrying the token, session id, proxy and certificate manager is raised through
 * PreSessioned. On failure the state goes back to Connection and the error is shown.
 * App.Configuration is static shared state: Init and the connect handler write to it before
 * StartAuthentication reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using DcvWpf;
using System.Security.Cryptography;
using ViewerApp;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for PreSessionControl.xaml
    /// </summary>
    public partial class PreSessionControl : UserControl
    {
        /// <summary>
        /// Static, so every instance shares it, and each constructor overwrites it from
        /// configuration. The worker thread reads it in the System proxy case to decide whether the
        /// OS proxy is used at all.
        /// </summary>
        public static bool SystemProxyEnabled;

        /// <summary>
        /// Because the state is a dependency property, GetValue and SetValue must run on the UI
        /// thread. That is why every callback that changes it from another thread goes through the
        /// Dispatcher.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
           DependencyProperty.Register("State", typeof(StateMachine), typeof(PreSessionControl));

        internal StateMachine State
        {
            get { return (StateMachine)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }
        /// <summary>
        /// One instance per control. It is handed to the authentication call (through its
        /// certificateManager member) and to every PreSessionData this control raises, so the
        /// session gets the same instance that validated the certificate.
        /// </summary>
        CertificateManager certor;
        public event Action<PreSessionData> PreSessioned;
        public event Action<List<PreSessionData>> PreSessioned_WithExtendedEndpoints;
        /// <summary>
        /// Connecting is set when background authentication starts and again when the user proceeds
        /// past the certificate warning. Authenticating is set after the authentication control
        /// reports a response.
        /// </summary>
        internal enum StateMachine
        {
            Connection,
            Proxy,
            Connecting,
            NotSecureWarning,
            Authentication,
            Authenticating
        }

        readonly Logger logger = new Logger("");

        public PreSessionControl()
        {
            this.InitializeComponent();

            certor = new CertificateManager(notSecureWarningControl, App.Configuration.CertificateValidationPolicy);

            // Called can fire on the worker thread while GetSessionCredentials runs.
            // Dispatcher.Invoke moves the change to the UI thread and blocks the caller until the
            // warning state is set.
            certor.Called += (s, e) => Dispatcher.Invoke(() => State = StateMachine.NotSecureWarning);

            // Same marshalling for credential prompts. Called shows the Authentication step and
            // Responded switches to Authenticating once input is given.
            authenticationControl.Called = () => Dispatcher.Invoke(() => State = StateMachine.Authentication);
            authenticationControl.Responded = () => Dispatcher.Invoke(() => State = StateMachine.Authenticating);

            State = StateMachine.Connection;
            SystemProxyEnabled = ViewerApp.App.Configuration.EnableSystemProxy;
        }

        /// <summary>
        /// Acts only when a host and a non-zero port are configured. It fills the address box and
        /// then either raises PreSessioned directly from a supplied token or starts authentication.
        /// Without a host or port it only clears the stored password. In every branch AuthToken is
        /// nulled at the end.
        /// </summary>
        public void Init()
        {
            if (!string.IsNullOrEmpty(App.Configuration.Host) && App.Configuration.Port != 0)
            {
                var portInt = App.Configuration.Port;
                if (!string.IsNullOrEmpty(App.Configuration.Host))
                {
                    this.connectionControl.addressBox.Text = App.Configuration.Host + ":" + portInt;
                    if (!string.IsNullOrEmpty(App.Configuration.WebUrlPath))
                    {
                        // Builds the shortcut text shown to the user: host "h", port 8443, path
                        // "x" and session "s" give "h:8443/x#s", while a path of "/x" needs no
                        // extra slash.
                        if (!App.Configuration.WebUrlPath.StartsWith("/"))
                        {
                            this.connectionControl.addressBox.Text += "/";
                        }
                        this.connectionControl.addressBox.Text += App.Configuration.WebUrlPath;
                    }
                    if (!string.IsNullOrEmpty(App.Configuration.SessionId))
                    {
                        this.connectionControl.addressBox.Text += "#" + App.Configuration.SessionId;
                    }
                }

                // Authentication is skipped only when both a token and a session id are present. A
                // token without a session id still goes through StartAuthentication.
                if (!string.IsNullOrEmpty(App.Configuration.AuthToken) && !string.IsNullOrEmpty(App.Configuration.SessionId))
                {
                    logger.Info("Skip authentication since credentials (auth token) has been provided.");
                    var data = new PreSessionData
                    {
                        Host = App.Configuration.Host,
                        Port = portInt,
                        WebUrlPath = App.Configuration.WebUrlPath,
                        AuthToken = App.Configuration.AuthToken,
                        SessionID = App.Configuration.SessionId,
                        StartSeamless = App.Configuration.SeamlessWindows,
                        certificateManager = certor,
                        Proxy = CreateProxy()
                    };
                    
                    logger.Debug("Cleaning the authenticated information.");
                    App.Configuration.SaveLatestShortcut();

                    // Raised synchronously on the calling thread, unlike the StartAuthentication
                    // path, which raises it from the worker task.
                    PreSessioned(data);
                }
                else
                {
                    this.StartAuthentication();
                }
            }
            else
            {
                App.Configuration.ReadAndCleanPass();
            }
            // Runs after PreSessioned returns, or right after StartAuthentication has queued its
            // task. That task gets its own token from GetSessionCredentials, so clearing this one
            // does not affect it.
            App.Configuration.AuthToken = null;
        }

        /// <summary>
        /// Dispatcher.Invoke lets this be called from any thread and blocks until the connection
        /// control has shown the error.
        /// </summary>
        internal void SetPreSessionLastError(ConnectionFailureReason lastError)
        {
            this.Dispatcher.Invoke(() => this.connectionControl.SetPreSessionLastError(lastError));
        }
        internal void SetPostSessionLastError(DisconnectEventArgs lastError)
        {
            this.Dispatcher.Invoke(() => this.connectionControl.SetPostSessionLastError(lastError));
        }
        /// <summary>
        /// Rejects a missing host or a zero port with a message box. Otherwise it sets Connecting
        /// on the calling thread, which must be the UI thread, and runs the rest on a pool thread.
        /// The port is captured before the task starts.
        /// </summary>
        private void StartAuthentication()
        {
            if (string.IsNullOrEmpty(App.Configuration.Host) || App.Configuration.Port == 0)
            {
                logger.Error("Invalid Host or Port.");
                System.Windows.Forms.MessageBox.Show("Invalid Host or Port.", "DCV Connection", System.Windows.Forms.MessageBoxButtons.OK);
                return;
            }
            var authenticationPort = App.Configuration.Port;
            State = StateMachine.Connecting;
            logger.Info("Start authentication");
            
            System.Threading.Tasks.Task.Run(() =>
            {
                // Trimming turns "/web/" into "web" and leaves null as null. The trimmed value
                // goes into both the endpoint and PreSessionData, whereas Init passes the
                // configured path unchanged.
                var webUrlPath = App.Configuration.WebUrlPath?.Trim('/');

                var endpoint = new viewer.Endpoint
                {
                    Host = App.Configuration.Host,
                    Port = authenticationPort,
                    WebUrlPath = webUrlPath,
                    SessionId = App.Configuration.SessionId
                };

                var proxyType = App.Configuration.GetProxyEnum();
                switch (proxyType)
                {
                    case ProxyTypeEnum.Http:
                        endpoint.SetProxy(viewer.ProxyType.HTTP,
                            App.Configuration.ProxyHost,
                            App.Configuration.ProxyPort,
                            App.Configuration.ProxyUser,
                            App.Configuration.ProxyPassword
                            );
                        break;
                    case ProxyTypeEnum.NTLM:
                        endpoint.SetProxy(viewer.ProxyType.NTLM,
                            App.Configuration.ProxyHost,
                            App.Configuration.ProxyPort,
                            App.Configuration.ProxyUser,
                            App.Configuration.ProxyPassword
                            );
                        break;
                    case ProxyTypeEnum.Socks5:
                        endpoint.SetProxy(viewer.ProxyType.SOCKS5,
                            App.Configuration.ProxyHost,
                            App.Configuration.ProxyPort,
                            App.Configuration.ProxyUser,
                            App.Configuration.ProxyPassword
                            );
                        break;
                    case ProxyTypeEnum.None:
                        endpoint.SetProxy(viewer.ProxyType.NO_PROXY);
                        break;
                    case ProxyTypeEnum.System:
                        try
                        {
                            // Only the host is used, with no port. An invalid host makes the Uri
                            // constructor throw, which the catch below turns into no proxy.
                            Uri proxyUri = new Uri("https://" + endpoint.Host);
                            System.Net.IWebProxy systemWebProxy = System.Net.WebRequest.GetSystemWebProxy();
                            // The OS proxy is used only when the shared flag is on, a proxy object
                            // exists, and the host is not on its bypass list. Any other
                            // combination means a direct connection.
                            if (SystemProxyEnabled 
                                && systemWebProxy != null 
                                && !systemWebProxy.IsBypassed(proxyUri))
                            {
                                systemWebProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                                var proxiedUri = systemWebProxy.GetProxy(proxyUri);

                                // The system proxy is passed as NTLM with no explicit user or
                                // password. It relies on the default network credentials set above
                                // and on the proxy object itself.
                                endpoint.SetProxy(viewer.ProxyType.NTLM,
                                    proxiedUri.Host,
                                    (uint)proxiedUri.Port,
                                    null,
                                    null,
                                    systemWebProxy);
                            }
                            else
                            {
                                endpoint.SetProxy(viewer.ProxyType.NO_PROXY);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "Unable to parse system proxy");
                            endpoint.SetProxy(viewer.ProxyType.NO_PROXY);
                        }
                        break;
                }

                string sessionId = string.Empty;
                string authToken = string.Empty;
                System.Security.Cryptography.X509Certificates.X509Certificate cert = null;
                try
                {
                    // Blocks this worker thread. Meanwhile certor and authenticationControl
                    // callbacks may fire and call Dispatcher.Invoke, so the UI thread has to stay
                    // free to process them.
                    viewer.DcvAuthentication.GetSessionCredentials(endpoint,
                    (viewer.ICredentialsProvider)authenticationControl,
                    certor.certificateManager,
                    ref sessionId,
                    ref authToken,
                    ref cert);
                }
                catch (Exception ex)
                {
                    // Any failure returns to the Connection step, clears the stored password and
                    // shows the exception. Invoke is needed because this code runs on the worker
                    // thread.
                    this.Dispatcher.Invoke(() =>
                    {
                        State = StateMachine.Connection;
                        App.Configuration.ReadAndCleanPass();
                        this.connectionControl.SetLastError(ex, false);
                    });
                    return;
                }

                var portInt = App.Configuration.Port;
                PreSessionData data = new PreSessionData
                {
                    Host = App.Configuration.Host,
                    Port = portInt,
                    WebUrlPath = webUrlPath,
                    AuthToken = authToken,
                    SessionID = sessionId,
                    StartSeamless = App.Configuration.SeamlessWindows,
                    certificateManager = certor,

                    Proxy = CreateProxy()
                };

                // InvokeAsync does not wait, so PreSessioned below may run before the state change
                // reaches the UI.
                this.Dispatcher.InvokeAsync(() => State = StateMachine.Connection);

                App.Configuration.SaveLatestShortcut();
                // Raised on the worker thread, so handlers must marshal their own UI work.
                PreSessioned(data);

            });
        }

        /// <summary>
        /// Builds the session's Proxy from configuration, separately from the endpoint settings.
        /// Credentials are attached only when both user and password are non-empty: a user with an
        /// empty password gives an unauthenticated proxy. The default branch covers System and any
        /// other value, and unlike StartAuthentication it does not consult SystemProxyEnabled.
        /// </summary>
        private Proxy CreateProxy()
        {
            var proxyType = App.Configuration.GetProxyEnum();
            switch (proxyType)
            {
                case ProxyTypeEnum.None:
                    {
                        return ProxyFactory.NoProxy();
                    }
                case ProxyTypeEnum.Http:
                    {
                        if (string.IsNullOrEmpty(App.Configuration.ProxyUser) || string.IsNullOrEmpty(App.Configuration.ProxyPassword))
                        {
                            return ProxyFactory.HttpProxy(App.Configuration.ProxyHost, App.Configuration.ProxyPort);
                        }

                        return ProxyFactory.HttpProxy(
                            App.Configuration.ProxyHost,
                            App.Configuration.ProxyPort,
                            App.Configuration.ProxyUser,
                            App.Configuration.ProxyPassword
                            );
                    }
                case ProxyTypeEnum.Socks5:
                    {
                        if (string.IsNullOrEmpty(App.Configuration.ProxyUser) || string.IsNullOrEmpty(App.Configuration.ProxyPassword))
                        {
                            return ProxyFactory.Socks5Proxy(App.Configuration.ProxyHost, App.Configuration.ProxyPort);
                        }

                        return ProxyFactory.Socks5Proxy(
                            App.Configuration.ProxyHost,
                            App.Configuration.ProxyPort,
                            App.Configuration.ProxyUser,
                            App.Configuration.ProxyPassword
                            );
                    }
                case ProxyTypeEnum.NTLM:
                    {
                        if (string.IsNullOrEmpty(App.Configuration.ProxyUser) || string.IsNullOrEmpty(App.Configuration.ProxyPassword))
                        {
                            return ProxyFactory.NTLMProxy(App.Configuration.ProxyHost, App.Configuration.ProxyPort);
                        }

                        return ProxyFactory.NTLMProxy(
                            App.Configuration.ProxyHost,
                            App.Configuration.ProxyPort,
                            App.Configuration.ProxyUser,
                            App.Configuration.ProxyPassword
                            );
                    }
                default:
                    try
                    {
                        return ProxyFactory.SystemProxy(new Uri("https://" + App.Configuration.Host));
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Unable to parse system proxy");
                        return ProxyFactory.NoProxy();
                    }
            }
        }

        /// <summary>
        /// Resets host, port, path, session, token and password before parsing, so fields absent
        /// from the new shortcut keep no values from an earlier one. Parse exceptions are shown and
        /// stop the connect attempt.
        /// </summary>
        private void ConnectionControl_OnConnectButtonClick(string value, bool startInSeamlessWindows)
        {
            try
            {
                App.Configuration.Host = string.Empty;
                App.Configuration.Port = 0;
                App.Configuration.WebUrlPath = string.Empty; 
                App.Configuration.SessionId = string.Empty;
                App.Configuration.AuthToken = null;
                App.Configuration.ReadAndCleanPass();
                App.Configuration.ApplyShortcut(value);
                App.Configuration.SeamlessWindows = startInSeamlessWindows;
                // A false result shows InvalidShortcut and leaves the state unchanged, so
                // authentication does not start.
                if (!App.Configuration.ApplyShortcut(value))
                {
                    logger.Warn("Cannot parse shortcut, provided invalid shortcut");
                    this.connectionControl.SetPreSessionLastError(ConnectionControl.Error.InvalidShortcut);
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error in parsing shortcut from UI");
                this.connectionControl.SetLastError(ex, false);
                return;
            }
            this.StartAuthentication();
        }

        private void ConnectionControl_OnConnectionSettingsButtonClick(object sender, EventArgs e)
        {
            // Called before switching to the Proxy step so the proxy control is prepared before it
            // is shown.
            this.proxyControl.SetInitials();
            State = StateMachine.Proxy;
        }

        private void NotSeureWarningControlControl_OnProceedButtonClick(object sender, EventArgs e)
        {
            // Proceeding past the warning returns to Connecting, while the worker thread continues
            // authentication.
            State = StateMachine.Connecting;
        }

        private void proxyControl_Closed(object sender, EventArgs e)
        {
            State = StateMachine.Connection;
        }

        private void AboutDCV_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow(null)
            {
                // get parent window and set it as owner
                Owner = Window.GetWindow(this),

                // set the startup location to center of owner
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            about.ShowDialog();
            // The owner is needed only for centering while the modal dialog is open, so it is
            // released once ShowDialog returns.
            about.Owner = null;
        }

        private void TermsOfUse_Click(object sender, RoutedEventArgs e)
        {
            string elua = "EULA.rtf";
            try
            {
                // The path is the parent of the executable's folder plus license\EULA.rtf: an
                // executable in C:\App\bin gives C:\App\license\EULA.rtf. UseShellExecute opens it
                // with the default handler for .rtf files.
                Process.Start(new ProcessStartInfo(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName + "\\license" + "\\" + elua)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Any failure, not only a missing file, is reported as the file not being found.
                MessageBox.Show($"{elua} not found");
            }
        }
    }
}
