/*
 * A WPF login panel that sends Windows credentials over the Photon data channel, either as a
 * username and password or as a username and smart-card PIN tied to a certificate the user picks.
 * Dependency properties hold the prompt texts, button labels, error text and credentials that the
 * XAML binds to. SetAuthType chooses which methods are offered, and picking a certificate switches
 * the form into PIN mode. The logon button starts a background task that disables the inputs,
 * sends the request, and on failure shows a translated error, raises LogonRequestFailed and
 * re-enables and resets the form. Properties touched from that task are marshalled back through
 * the Dispatcher.
 */
using System;
using System.CodeDom.Compiler;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using AppStream.Components.Helper;
using AppStream.Components.Model;
using AppStream.DataChannel;
using AppStream.Log;
using AppStream.Model;
using AppStream.Utils;
using DcvWpf;
using log4net;
using Photon.DataChannel.Messages;

namespace AppStream.Components
{
    public partial class FleetLoginControl : UserControl, IComponentConnector
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FleetLoginControl));
        /// <summary>
        /// Set only by the certificate picker and cleared by ResetLoginForm; SmartCardLogon reads
        /// the CSP, container and reader names from it.
        /// </summary>
        private X509Certificate2 userCertificate;

        /// <summary>
        /// The defaults offer password logon and no smart card until SetAuthType overrides them.
        /// </summary>
        public static readonly DependencyProperty isPasswordEnabledProperty = DependencyProperty.Register("isPasswordEnabled", typeof(bool), typeof(FleetLoginControl), new PropertyMetadata(true));
        public static readonly DependencyProperty isSmartCardEnabledProperty = DependencyProperty.Register("isSmartCardEnabled", typeof(bool), typeof(FleetLoginControl), new PropertyMetadata(false));
        public static readonly DependencyProperty isSmartCardSelectedProperty = DependencyProperty.Register("isSmartCardSelected", typeof(bool), typeof(FleetLoginControl), new PropertyMetadata(false));
        public static readonly DependencyProperty LoginButtonTextProperty = DependencyProperty.Register("LoginButtonText", typeof(string), typeof(FleetLoginControl), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty PasswordHintTextProperty = DependencyProperty.Register("PasswordHintText", typeof(string), typeof(FleetLoginControl), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Starts as the "select" label; the isSmartCardSelected setter toggles it between "select"
        /// and "change".
        /// </summary>
        public static readonly DependencyProperty CertSelectButtonTextProperty = DependencyProperty.Register("CertSelectButtonText", typeof(string), typeof(FleetLoginControl), new PropertyMetadata(Properties.Resources.SmartCardCertSelectButtonText));
        public static readonly DependencyProperty LoginPromptTextProperty = DependencyProperty.Register("LoginPromptText", typeof(string), typeof(FleetLoginControl), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty LoginControlTextProperty = DependencyProperty.Register("LoginControlText", typeof(string), typeof(FleetLoginControl), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register("ErrorMessage", typeof(string), typeof(FleetLoginControl), new PropertyMetadata(null));
        public static readonly DependencyProperty CredentialsProperty = DependencyProperty.Register("Credentials", typeof(WindowsLoginCredentials), typeof(FleetLoginControl), new PropertyMetadata(null));

        private bool isPasswordEnabled
        {
            get { return (bool)GetValue(isPasswordEnabledProperty); }
            set { SetValue(isPasswordEnabledProperty, value); }
        }
        private bool isSmartCardEnabled
        {
            get { return (bool)GetValue(isSmartCardEnabledProperty); }
            set { SetValue(isSmartCardEnabledProperty, value); }
        }
        private bool isSmartCardSelected
        {
            get { return (bool)GetValue(isSmartCardSelectedProperty); }
            // WPF bindings and SetValue calls bypass this CLR setter, so the button label follows
            // the selection only when the flag is assigned through this property.
            set
            {
                SetValue(isSmartCardSelectedProperty, value);
                CertSelectButtonText = value ? Properties.Resources.SmartCardCertChangeButtonText : Properties.Resources.SmartCardCertSelectButtonText;
            }
        }
        private string LoginButtonText
        {
            get { return (string)GetValue(LoginButtonTextProperty); }
            set { SetValue(LoginButtonTextProperty, value); }
        }
        private string PasswordHintText
        {
            get { return (string)GetValue(PasswordHintTextProperty); }
            set { SetValue(PasswordHintTextProperty, value); }
        }
        private string CertSelectButtonText
        {
            get { return (string)GetValue(CertSelectButtonTextProperty); }
            set { SetValue(CertSelectButtonTextProperty, value); }
        }
        private string LoginPromptText
        {
            get { return (string)GetValue(LoginPromptTextProperty); }
            set { SetValue(LoginPromptTextProperty, value); }
        }
        private string LoginControlText
        {
            get { return (string)GetValue(LoginControlTextProperty); }
            set { SetValue(LoginControlTextProperty, value); }
        }
        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            // Setting a dependency property needs the owning thread, and the logon tasks set this
            // from the thread pool, so the value is applied through Dispatcher.Invoke and the
            // caller blocks until it is set.
            set { Dispatcher.Invoke(() => SetValue(ErrorMessageProperty, value)); }
        }
        private WindowsLoginCredentials Credentials
        {
            get { return (WindowsLoginCredentials)GetValue(CredentialsProperty); }
            set { SetValue(CredentialsProperty, value); }
        }
        public string UserName
        {
            // Write-only; creates the credentials object on first use and keeps any password
            // already stored on it. The formatted text fills the template's first placeholder with
            // the name.
            set
            {
                if (Credentials == null)
                {
                    Credentials = new WindowsLoginCredentials();
                }
                Credentials.UserName = value;
                LoginControlText = string.Format(Properties.Resources.FleetLoginTextTemplate, value);
            }
        }

        public IInputComponent InputComponent { get; set; }

        public event Action<string> LogonRequestSent;
        public event Action LogonRequestFailed;

        public FleetLoginControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs on both the show and hide transitions; the boxed NewValue is pattern-matched so
        /// that only real bool values act.
        /// </summary>
        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true)
            {
                try
                {
                    // Escape keys go to the remote session only when the agent version fails the
                    // support check against the escape-keys version threshold and an input
                    // component is attached.
                    var phtonAgentVer = AppStreamClientMetadataFactory.StartStreamingRequest?.PhotonAgentVersion;
                    var isPhtonAgentVerSupported = AppStreamUtils.isPhotonAgentVersionSupported(phtonAgentVer, AppStreamUtils.PHOTON_AGENT_ESC_KEYS_EDGE_VERSION);
                    if (!isPhtonAgentVerSupported && InputComponent != null)
                    {
                        await LoginControlHelper.SendEscapeKeys(InputComponent);
                    }
                }
                catch (AppStream.Model.NotInitializedException e1)
                {
                    Log.Warn("Did not send escape keys during FleetLoginControl IsVisibleChanged due to AppStreamClientMetadataFactory SSR not being filled.", e1);
                }
            }
            else if (e.NewValue is false)
            {
                // Hiding the control drops the error text and disposes and clears the stored
                // password, so it does not remain in memory after the panel goes away.
                ErrorMessage = null;
                if (Credentials != null)
                {
                    Credentials.Password?.Dispose();
                    Credentials.Password = null;
                }
            }
        }

        private async void LogonButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The password value is read before the mode is checked, so the same text serves as
            // the password in password mode and as the PIN in smart-card mode.
            var username = Credentials.UserName;
            var password = Credentials.Password.GetPlainText();
            // Password logon is used only when no certificate is selected and passwords are
            // allowed; every other case, including smart-card-only mode with no certificate
            // chosen, goes to SmartCardLogon.
            if (!isSmartCardSelected && isPasswordEnabled)
            {
                await Logon(username, password);
            }
            else
            {
                await SmartCardLogon(username, password);
            }
        }

        /// <summary>
        /// The work runs on the thread pool, so the UI thread is free while the request is pending;
        /// UI changes inside go through EnableInputs and the Dispatcher-backed ErrorMessage setter.
        /// </summary>
        private Task Logon(string username, string password) => Task.Run(async () =>
        {
            try
            {
                EnableInputs(false);
                // An empty password is rejected on the client with the bad-credentials message,
                // and no request is sent.
                if (!string.IsNullOrEmpty(password))
                {
                    ErrorMessage = null;
                    // Subscribers get this event on the thread-pool thread, before the request is
                    // sent.
                    LogonRequestSent?.Invoke(username);
                    var logonMessage = await Task.Run(() => PhotonDataChannel.GetInstance().Logon(new LogonRequest
                    {
                        Username = username,
                        Password = password
                    }));
                    // On success nothing else happens here: the inputs stay disabled and the form
                    // is not reset.
                    if (!logonMessage.Success)
                    {
                        // A metrics failure is logged and swallowed, so the user still sees the
                        // logon error.
                        try
                        {
                            var portalMetricsManager = PortalMetricsManager.Instance;
                            portalMetricsManager.AddEvent("logonMessageError:windows");
                            portalMetricsManager.AbortTimer("connectToInstanceFirstFrameTime:windows");
                            portalMetricsManager.AbortTimer("afterLaunchUserSessionToFirstFrameTime:windows");
                        }
                        catch (Exception e)
                        {
                            Log.Warn("Failed to emit logon-message-error metric / abort login timers", e);
                        }

                        // EnableInputs(true) below also resets the form, so after a failure the
                        // password box is cleared.
                        ErrorMessage = LoginControlHelper.TranslateLogonMessageErrorCode(logonMessage.Error.ErrorCode);
                        LogonRequestFailed?.Invoke();
                        EnableInputs(true);
                    }
                }
                else
                {
                    Log.Error($"Logon failed because of bad credentials");
                    ErrorMessage = Properties.Resources.LoginErrorCode_BadCredentials;
                    LogonRequestFailed?.Invoke();
                    EnableInputs(true);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Caught exception while performing Logon", e);
                ErrorMessage = Properties.Resources.LoginErrorCode_Unknown;
                LogonRequestFailed?.Invoke();
                EnableInputs(true);
            }
        });

        /// <summary>
        /// Mirrors Logon, but the request also carries the names of the card's reader, card, key
        /// container and provider.
        /// </summary>
        private Task SmartCardLogon(string username, string pin) => Task.Run(async () =>
        {
            try
            {
                EnableInputs(false);
                // These lookups run before the PIN check, so an error in resolving the certificate
                // or reader lands in the catch below as the unknown error, even when the PIN is
                // empty.
                var cspName = SmartCardHelper.GetCSPNameFromCertificate(userCertificate);
                var containerName = SmartCardHelper.GetContainerNameFromCertificate(userCertificate);
                var readerName = SmartCardHelper.GetReaderName(cspName, containerName);
                var cardName = SmartCardHelper.GetCardName(readerName);
                if (!string.IsNullOrEmpty(pin))
                {
                    ErrorMessage = null;
                    LogonRequestSent?.Invoke(username);
                    var logonMessage = await Task.Run(() => PhotonDataChannel.GetInstance().SmartCardLogon(new SmartCardLogonRequest
                    {
                        Username = username,
                        Pin = pin,
                        SmartCardReaderName = readerName,
                        SmartCardName = cardName,
                        ContainerName = containerName,
                        CspName = cspName,
                    }));
                    if (!logonMessage.Success)
                    {
                        Log.Error($"Smartcard Logon failed with error code {logonMessage.Error.ErrorCode}");
                        try
                        {
                            var portalMetricsManager = PortalMetricsManager.Instance;
                            portalMetricsManager.AddEvent("logonMessageError:windows");
                            portalMetricsManager.AbortTimer("connectToInstanceFirstFrameTime:windows");
                            portalMetricsManager.AbortTimer("afterLaunchUserSessionToFirstFrameTime:windows");
                        }
                        catch (Exception e)
                        {
                            Log.Warn("Failed to emit logon-message-error metric / abort login timers", e);
                        }

                        // Re-enabling calls ResetLoginForm, which clears userCertificate, so after
                        // a failed smart-card attempt the user must pick the certificate again.
                        ErrorMessage = LoginControlHelper.TranslateLogonMessageErrorCode(logonMessage.Error.ErrorCode);
                        LogonRequestFailed?.Invoke();
                        EnableInputs(true);
                    }
                }
                else
                {
                    Log.Error($"Logon failed because of bad credentials");
                    ErrorMessage = Properties.Resources.LoginErrorCode_BadCredentials;
                    LogonRequestFailed?.Invoke();
                    EnableInputs(true);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Caught exception while performing SmartCardLogon", e);
                ErrorMessage = Properties.Resources.LoginErrorCode_Unknown;
                LogonRequestFailed?.Invoke();
                EnableInputs(true);
            }
        });

        private void SmartCardCertSelectButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null result leaves the form in its current mode, with any earlier certificate
                // still in place.
                userCertificate = SmartCardHelper.SelectSmartCardCertFromUI();
                if (userCertificate != null)
                {
                    isSmartCardSelected = true;
                    CertNameTextBlock.Text = userCertificate.GetNameInfo(X509NameType.SimpleName, false);
                    CertNameTextBlock.ToolTip = userCertificate.GetNameInfo(X509NameType.SimpleName, false);
                    LoginButtonText = Properties.Resources.SmartCardLoginButtonText;
                    // Clearing the box stops text typed as a password from being sent as the PIN,
                    // and the hint then asks for a PIN.
                    PasswordBox.Password = string.Empty;
                    PasswordHintText = Properties.Resources.SmartCardHintText;
                }
            }
            catch(Exception ex)
            {
                Log.Error("An error occurred while selecting a smart card certificate", ex);
            }
        }

        private void CancelCertButton_OnClick(object sender, RoutedEventArgs e)
        {
            ResetLoginForm();
        }

        /// <summary>
        /// Returns the form to the mode picked by SetAuthType: certificate forgotten, entry box
        /// empty, and password labels if passwords are allowed, otherwise smart-card labels.
        /// </summary>
        private void ResetLoginForm()
        {
            // Invoke runs the reset inline when already on the UI thread, as in the call from
            // EnableInputs, and blocks a background caller until it finishes.
            Dispatcher.Invoke(() =>
            {
                userCertificate = null;
                isSmartCardSelected = false;
                LoginButtonText = isPasswordEnabled ? Properties.Resources.PasswordLoginButtonText : Properties.Resources.SmartCardLoginButtonText;
                PasswordBox.Password = string.Empty;
                PasswordHintText = isPasswordEnabled ? Properties.Resources.ActiveDirectoryPasswordHintText : Properties.Resources.SmartCardHintText;
            });
        }

        /// <summary>
        /// Called from the logon tasks on the thread pool, so the button and box changes are
        /// marshalled to the UI thread.
        /// </summary>
        public void EnableInputs(bool enabled)
        {
            Dispatcher.Invoke(() =>
            {
                LogonButton.IsEnabled = enabled;
                PasswordBox.IsEnabled = enabled;
                // Re-enabling always resets the form too; disabling leaves the certificate and
                // typed text in place while the request is pending.
                if (enabled)
                {
                    ResetLoginForm();
                }
            });
        }

        /// <summary>
        /// Sets dependency properties directly with no Dispatcher hop, so it must run on the UI
        /// thread, as it does when called from SetAuthType.
        /// </summary>
        public void LoadVisibleOptions()
        {
            LoginButtonText = isPasswordEnabled ? Properties.Resources.PasswordLoginButtonText : Properties.Resources.SmartCardLoginButtonText;
            PasswordHintText = isPasswordEnabled ? Properties.Resources.ActiveDirectoryPasswordHintText : Properties.Resources.SmartCardHintText;
            // If neither method is enabled, the prompt keeps its earlier text; SetAuthType
            // prevents that case by forcing password mode on.
            if (isPasswordEnabled && isSmartCardEnabled)
            {
                LoginPromptText = Properties.Resources.PasswordAndSmartCardPromptText;
            }
            else if (isPasswordEnabled)
            {
                LoginPromptText = Properties.Resources.PasswordOnlyPromptText;
            }
            else if (isSmartCardEnabled)
            {
                LoginPromptText = Properties.Resources.SmartCardOnlyPromptText;
            }
        }

        public void SetAuthType(bool passwordEnabled, bool smartCardEnabled)
        {
            // Both flags are set before LoadVisibleOptions runs, since the labels and prompt it
            // picks depend on them.
            Dispatcher.Invoke(() =>
            {
                isPasswordEnabled = passwordEnabled;
                isSmartCardEnabled = smartCardEnabled;

                // At least one method is always offered: for example SetAuthType(false, false)
                // ends with password enabled and smart card disabled, which gives the
                // password-only prompt.
                if (!isPasswordEnabled && !isSmartCardEnabled)
                {
                    isPasswordEnabled = true;
                }

                LoadVisibleOptions();
            });
        }

        #region EventHandlers

        /// <summary>
        /// HintTextBox is a placeholder over the password box; focusing it swaps in the real box
        /// and moves focus there.
        /// </summary>
        private void HintTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            HintTextBox.Visibility = Visibility.Hidden;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }

        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder comes back only when the box is empty, so typed text stays visible
            // after focus leaves.
            if (string.IsNullOrEmpty(PasswordBox.Password))
            {
                PasswordBox.Visibility = Visibility.Hidden;
                HintTextBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Any change to the placeholder text shows the placeholder again and hides the password
        /// box.
        /// </summary>
        private void HintTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            PasswordBox.Visibility = Visibility.Hidden;
            HintTextBox.Visibility = Visibility.Visible;
        }

        #endregion
    }
}
