/*
 * Drives the image builder sign-in screen. Three fixed local accounts sign in with one click, and
 * a second tab takes a typed user name with either a password or a selected smart card certificate
 * and PIN. Each login path disables every login button, runs the logon through the Photon data
 * channel on a thread-pool task, and raises LogonRequestSent just before the request. On failure
 * it sets ErrorMessage, raises LogonRequestFailed and re-enables the buttons, which also resets
 * the form. Because that work runs off the UI thread, the ErrorMessage setter and the button and
 * reset helpers go through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using Photon;
using Photon.DataChannel.Messages;
using System.Security.Cryptography.X509Certificates;
using log4net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AppStream.Utils;
using DcvWpf;
using AppStream.Components;
using AppStream.Components.Helper;
using AppStream.Components.Model;
using AppStream.DataChannel;
using AppStream.Model;
using AppStream.Properties;


namespace AppStream.Components
{
    public partial class ImageBuilderLoginControl : UserControl
    {
        /// <summary>
        /// The ".\" prefix names an account on the local machine rather than in a domain.
        /// </summary>
        private const string ImageBuilderAdminUsername = @".\ImageBuilderAdmin";
        private const string ImageBuilderTestUsername = @".\ImageBuilderTest";
        private const string DefaultProfileUserName = @".\DefaultProfileUser";

        private static readonly ILog Log = LogManager.GetLogger(typeof(ImageBuilderLoginControl));

        public static readonly DependencyProperty UsersProperty =
            DependencyProperty.Register("Users", typeof(List<string>), typeof(ImageBuilderLoginControl), new PropertyMetadata(propertyChangedCallback: null));

        public static readonly DependencyProperty ErrorMessageProperty =
            DependencyProperty.Register("ErrorMessage", typeof(string), typeof(ImageBuilderLoginControl), new PropertyMetadata(propertyChangedCallback: null));

        public static readonly DependencyProperty CredentialsProperty =
            DependencyProperty.Register("Credentials", typeof(WindowsLoginCredentials), typeof(ImageBuilderLoginControl), new PropertyMetadata(defaultValue: null));

        public static readonly DependencyProperty IsDomainJoinedProperty =
            DependencyProperty.Register("IsDomainJoined", typeof(bool), typeof(ImageBuilderLoginControl), new PropertyMetadata(false));

        public static readonly DependencyProperty IsSmartCardSelectedProperty =
            DependencyProperty.Register("IsSmartCardSelected", typeof(bool), typeof(ImageBuilderLoginControl), new PropertyMetadata(false));

        /// <summary>
        /// The three text properties default to resource strings, so the password hint, login
        /// button and certificate button have text before any setter runs.
        /// </summary>
        public static readonly DependencyProperty PasswordHintTextProperty =
            DependencyProperty.Register("PasswordHintText", typeof(string), typeof(ImageBuilderLoginControl), new PropertyMetadata(Properties.Resources.ActiveDirectoryPasswordHintText));

        public static readonly DependencyProperty LoginButtonTextProperty =
            DependencyProperty.Register("LoginButtonText", typeof(string), typeof(ImageBuilderLoginControl), new PropertyMetadata(Properties.Resources.LoginButtonText));

        public static readonly DependencyProperty CertSelectButtonTextProperty =
            DependencyProperty.Register("CertSelectButtonText", typeof(string), typeof(ImageBuilderLoginControl), new PropertyMetadata(Properties.Resources.SmartCardCertSelectButtonText));

        /// <summary>
        /// May be null; it is only handed to LoginControlHelper.SendEscapeKeys when the control
        /// becomes visible.
        /// </summary>
        public IInputComponent? InputComponent { get; set; }
        public List<string> Users
        {
            get => (List<string>)GetValue(UsersProperty);
            set => SetValue(UsersProperty, value);
        }

        public string ErrorMessage
        {
            get => (string)GetValue(ErrorMessageProperty);
            // The setter marshals through the dispatcher because the login tasks set it from
            // thread-pool threads. The getter does not, so it should only be read on the UI
            // thread.
            set => Dispatcher.Invoke(() => SetValue(ErrorMessageProperty, value));
        }

        private WindowsLoginCredentials Credentials
        {
            get => (WindowsLoginCredentials)GetValue(CredentialsProperty);
            set => SetValue(CredentialsProperty, value);
        }


        private bool IsDomainJoined
        {
            get => (bool)GetValue(IsDomainJoinedProperty);
            // Besides storing the flag, the setter switches the login button caption between the
            // password-login text and the plain login text.
            set
            {
                SetValue(IsDomainJoinedProperty, value);
                if (value)
                {
                    LoginButtonText = Properties.Resources.PasswordLoginButtonText;
                }
                else
                {
                    LoginButtonText = Properties.Resources.LoginButtonText;
                }
            }
        }

        private bool IsSmartCardSelected
        {
            get => (bool)GetValue(IsSmartCardSelectedProperty);
            // Setting this writes PasswordBoxLabel directly, so it must run on the UI thread;
            // ResetLoginForm sets it inside Dispatcher.Invoke for that reason.
            set
            {
                SetValue(IsSmartCardSelectedProperty, value);
                // In smart card mode the password field is relabelled as a PIN field, and the
                // certificate button changes from select to change.
                PasswordBoxLabel.Text = value ? Properties.Resources.SmartCardPinLabelText : Properties.Resources.PasswordLabelText;

                CertSelectButtonText = value ? Properties.Resources.SmartCardCertChangeButtonText : Properties.Resources.SmartCardCertSelectButtonText;
            }
        }

        private string LoginButtonText
        {
            get => (string)GetValue(LoginButtonTextProperty);
            set => SetValue(LoginButtonTextProperty, value);
        }

        private string PasswordHintText
        {
            get => (string)GetValue(PasswordHintTextProperty);
            set => SetValue(PasswordHintTextProperty, value);
        }

        private string CertSelectButtonText
        {
            get => (string)GetValue(CertSelectButtonTextProperty);
            set => SetValue(CertSelectButtonTextProperty, value);
        }

        /// <summary>
        /// Null until a certificate is picked in SmartCardCertSelectButton_OnClick; ResetLoginForm
        /// clears it, and SmartCardLogin reads it to find the card details.
        /// </summary>
        private X509Certificate2 userCertificate;

        /// <summary>
        /// Raised with the user name from the worker task, just before the logon request is sent. A
        /// successful logon raises no further event from this control.
        /// </summary>
        public event Action<string> LogonRequestSent;
        /// <summary>
        /// Raised on each failure path (empty password or PIN, a failed result, or an exception),
        /// always before the buttons are re-enabled.
        /// </summary>
        public event Action LogonRequestFailed;

        public ImageBuilderLoginControl()
        {
            InitializeComponent();
            // Credentials is created here, so the visibility handler and the other-user login
            // handler can dereference it without a null check.
            Credentials = new WindowsLoginCredentials();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Splits the width between the two tabs after taking 6 off. For example, a width of
            // 406 gives each tab 200.
            var width = (e.NewSize.Width - 6) / 2;
            LocalUserTab.Width = width;
            OtherUserTab.Width = width;
        }

        private async void Root_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true)
            {
                // A missing streaming request is treated as not domain joined, because the
                // null-conditional yields null and the comparison with true is false.
                if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsDomainJoined == true)
                {
                    OtherUserTab.Header = Properties.Resources.ImageBuilderLoginDirectoryUserHeader;
                    OtherUserTabHeaderText.Text = Properties.Resources.ImageBuilderLoginDirectoryUserHeaderText;
                    IsDomainJoined = true;
                }
                else
                {
                    OtherUserTab.Header = Properties.Resources.ImageBuilderLoginOtherUserHeader;
                    OtherUserTabHeaderText.Text = Properties.Resources.ImageBuilderLoginOtherUserHeaderText;
                    IsDomainJoined = false;
                }
                // The escape keys are sent only when the agent version does not pass the support
                // check against the escape-keys edge version.
                if (!AppStreamUtils.isPhotonAgentVersionSupported(AppStreamClientMetadataFactory.StartStreamingRequest?.PhotonAgentVersion, AppStreamUtils.PHOTON_AGENT_ESC_KEYS_EDGE_VERSION))
                {
                    await LoginControlHelper.SendEscapeKeys(InputComponent);
                }
            }
            else if (e.NewValue is false)
            {
                // On hiding, the error is cleared and the held password is disposed, so no secret
                // stays in memory while the form is not shown.
                ErrorMessage = null;
                Credentials.Password?.Dispose();
                Credentials.Password = null;
            }
        }

        private async void AdministratorButton_OnClick(object sender, RoutedEventArgs e)
        {
            await Login(AdministratorButton, ImageBuilderAdminUsername, "123");
        }

        private async void TemplateUserButton_OnClick(object sender, RoutedEventArgs e)
        {
            await Login(TemplateUserButton, DefaultProfileUserName, "123");
        }

        private async void TestUserButton_OnClick(object sender, RoutedEventArgs e)
        {
            await Login(TestUserButton, ImageBuilderTestUsername, "123");
        }

        private async void OtherUserLoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Once a certificate has been selected, the same button and fields drive a smart card
            // logon, and the password box holds the PIN.
            if (!IsSmartCardSelected)
            {
                await Login(OtherUserLoginButton, Credentials.UserName, Credentials.Password.GetPlainText());
            }
            else
            {
                await SmartCardLogin(Credentials.UserName, Credentials.Password.GetPlainText());
            }
        }

        /// <summary>
        /// The buttons are disabled synchronously on the UI thread before the task starts, so a
        /// second click cannot start a parallel logon. Everything after that runs on the thread
        /// pool. On success nothing is re-enabled or reset, and the buttons stay disabled.
        /// </summary>
        private Task Login(Button button, string username, string password)
        {
            EnableAllLoginButtons(false);

            return Task.Run(async () =>
            {
                try
                {
                    // An empty password is rejected locally as bad credentials, without contacting
                    // the data channel.
                    if (!string.IsNullOrEmpty(password))
                    {
                        ErrorMessage = null;

                        LogonRequestSent?.Invoke(username);

                        LogonMessage loginResult = await Task.Run(() =>
                            PhotonDataChannel.GetInstance().Logon(new LogonRequest
                            {
                                Username = username,
                                Password = password
                            }));

                        if (!loginResult.Success)
                        {
                            // The data channel's error code is turned into a user-facing message
                            // before the failure event fires.
                            ErrorMessage = LoginControlHelper.TranslateLogonMessageErrorCode(loginResult.Error.ErrorCode);
                            LogonRequestFailed?.Invoke();
                            EnableAllLoginButtons(true);
                        }
                    }
                    else
                    {
                        ErrorMessage = Properties.Resources.LoginErrorCode_BadCredentials;
                        LogonRequestFailed?.Invoke();
                        EnableAllLoginButtons(true);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one thrown by the data channel, is logged and shown
                    // as an unknown error, and the form is unlocked again.
                    Log.Error("Caught exception while performing Logon", ex);
                    ErrorMessage = Properties.Resources.LoginErrorCode_Unknown;
                    LogonRequestFailed?.Invoke();
                    EnableAllLoginButtons(true);
                }
            });
        }

        /// <summary>
        /// Can be called from any thread. Passing true also resets the form, clearing any selected
        /// certificate and password. The other-user button still comes back only if a user name has
        /// been typed.
        /// </summary>
        public void EnableAllLoginButtons(bool enabled)
        {
                EnableButton(AdministratorButton, enabled);
                EnableButton(TemplateUserButton, enabled);
                EnableButton(TestUserButton, enabled);
                EnableOtherUserLoginButton(enabled);
                if (enabled)
                {
                    ResetLoginForm();
                }
        }

        private void EnableButton(Button button, bool enabled)
        {
            // Marshalled to the UI thread because EnableAllLoginButtons is called from worker
            // tasks.
            Dispatcher.Invoke(() =>
            {
                button.IsEnabled = enabled;
            });
        }

        private void CancelCertButton_OnClick(object sender, RoutedEventArgs e)
        {
            ResetLoginForm();
        }

        private void ResetLoginForm()
        {
            // Returns the form to password mode: it drops the certificate, restores the password
            // captions and disposes the stored password. It runs on the dispatcher because
            // IsSmartCardSelected touches a control.
            Dispatcher.Invoke(() =>
            {
                userCertificate = null;
                IsSmartCardSelected = false;
                LoginButtonText = Properties.Resources.PasswordLoginButtonText;
                PasswordHintText = Properties.Resources.ActiveDirectoryPasswordHintText;
                Credentials.Password?.Dispose();
                Credentials.Password = null;
            });
        }

        private void SmartCardCertSelectButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null result leaves the form unchanged; only a real certificate switches the
                // form into smart card mode.
                userCertificate = SmartCardHelper.SelectSmartCardCertFromUI();
                if (userCertificate != null)
                {
                    IsSmartCardSelected = true;
                    // The certificate's simple subject name is shown as both the text and the
                    // tooltip, so a long name that does not fit can still be read.
                    CertNameTextBlock.Text = userCertificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                    CertNameTextBlock.ToolTip = userCertificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                    LoginButtonText = Properties.Resources.SmartCardLoginButtonText;
                    PasswordHintText = Properties.Resources.SmartCardHintText;

                    // To set Hint in TextBox Style for Password field because WPF doesn't Support these functionality.
                    PasswordBox.Password = null;
                }
            }
            catch (Exception ex)
            {
                // A failure while selecting is only logged; the form stays in whatever mode it was
                // already in.
                Log.Error("An error occurred while selecting a smart card certificate", ex);
            }
        }

        /// <summary>
        /// Unlike Login, this disables the buttons inside the task, so the call goes through the
        /// dispatcher. The returned task completes once the reply has been handled.
        /// </summary>
        private Task SmartCardLogin(string username, string pin)
        {
            return Task.Run(async () =>
            {
                try
                {
                    EnableAllLoginButtons(false);
                    // The CSP, container, reader and card names are derived from the selected
                    // certificate before the PIN is checked. A failure there ends in the catch
                    // block as an unknown error.
                    var cspName = SmartCardHelper.GetCSPNameFromCertificate(userCertificate);
                    var containerName = SmartCardHelper.GetContainerNameFromCertificate(userCertificate);
                    var readerName = SmartCardHelper.GetReaderName(cspName, containerName);
                    var cardName = SmartCardHelper.GetCardName(readerName);


                    // An empty PIN is rejected locally as bad credentials, and no smart card
                    // request is sent.
                    if (!string.IsNullOrEmpty(pin))
                    {
                        ErrorMessage = null;
                        LogonRequestSent?.Invoke(username);

                        var logonResult = await Task.Run(() =>
                            PhotonDataChannel.GetInstance().SmartCardLogon(new SmartCardLogonRequest
                            {
                                Username = username,
                                Pin = pin,
                                SmartCardReaderName = readerName,
                                SmartCardName = cardName,
                                ContainerName = containerName,
                                CspName = cspName
                            }));

                        if (!logonResult.Success)
                        {
                            Log.Error("Smartcard Logon failed with error code " + logonResult.Error.ErrorCode);
                            ErrorMessage = LoginControlHelper.TranslateLogonMessageErrorCode(logonResult.Error.ErrorCode);
                            LogonRequestFailed?.Invoke();
                            EnableAllLoginButtons(true);
                        }
                    }
                    else
                    {
                        Log.Error("Logon failed because of bad credentials");
                        ErrorMessage = Properties.Resources.LoginErrorCode_BadCredentials;
                        LogonRequestFailed?.Invoke();
                        EnableAllLoginButtons(true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Caught exception while performing SmartCardLogon", ex);
                    // exception sending logon request; show an unknown logon error to user and
                    // indicate that the login attempt has failed, re-enable UI elements.
                    ErrorMessage = Properties.Resources.LoginErrorCode_Unknown;
                    LogonRequestFailed?.Invoke();
                    EnableAllLoginButtons(true);
                }
            });
        }

        private void HintTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the hint text box swaps it for the real password box and moves focus there,
            // so typing goes straight into the password.
            HintTextBox.Visibility = Visibility.Hidden;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }
        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The hint comes back only when focus leaves an empty password box; a typed password
            // keeps the password box showing.
            if (string.IsNullOrEmpty(PasswordBox.Password))
            {
                PasswordBox.Visibility = Visibility.Hidden;
                HintTextBox.Visibility = Visibility.Visible;
            }
        }
        private void HintTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any change to the hint text shows the hint again and hides the password box.
            PasswordBox.Visibility = Visibility.Hidden;
            HintTextBox.Visibility = Visibility.Visible;
        }

        private void UserNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each edit to the user name re-checks whether the other-user login button may be
            // enabled.
            EnableOtherUserLoginButton(true);
        }

        private void EnableOtherUserLoginButton(bool enabled)
        {
            Dispatcher.Invoke(() =>
            {
                // The button is enabled only when enabling is requested and the user name is not
                // empty. For example, an empty name keeps it disabled even after a failed logon
                // re-enables everything.
                if (enabled && UserNameTextBox.Text.Length > 0)
                {
                    OtherUserLoginButton.IsEnabled = true;
                }
                else
                {
                    OtherUserLoginButton.IsEnabled = false;
                }
            });
        }
    }
}
