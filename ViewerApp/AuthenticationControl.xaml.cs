/*
 * Lets a background caller obtain login credentials through this WPF control. GetCredentials
 * pushes the requested mode and the last error onto the UI thread, raises Called, then blocks on
 * an AutoResetEvent. Login, Cancel or the automatic prefill on becoming visible releases that
 * wait, and each of them sets the shared abort flag first. After waking, it raises Responded and
 * returns null on abort. Otherwise it copies the username and password on the UI thread and clears
 * the password box. Because it blocks until a UI handler signals, GetCredentials must be called
 * off the dispatcher thread.
 */
namespace ViewerApp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using AppStream;
    using viewer;

    /// <summary>
    /// Interaction logic for AuthenticationControl.xaml
    /// </summary>
    public partial class AuthenticationControl : UserControl, ICredentialsProvider
    {
        /// <summary>
        /// The setter only acts when the value changes. The username box is shown for every mode
        /// except PWD, where it is collapsed. Since the field starts at USER_PWD, a first
        /// assignment of USER_PWD changes nothing.
        /// </summary>
        private AuthenticationMode AuthenticationMode
        {
            get => _authenticationMode;
            set
            {
                if (value != _authenticationMode)
                {
                    _authenticationMode = value;
                    switch (_authenticationMode)
                    {
                        case AuthenticationMode.SYSTEM:
                        case AuthenticationMode.USER_PWD:
                            usernameBox.Visibility = System.Windows.Visibility.Visible;
                            break;
                        case AuthenticationMode.PWD:
                            usernameBox.Visibility = System.Windows.Visibility.Collapsed;
                            break;
                        case AuthenticationMode.NONE:
                        case AuthenticationMode.TOKEN:
                            usernameBox.Visibility = System.Windows.Visibility.Visible;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// GetCredentials invokes both delegates without a null check around its wait, so they must
        /// be assigned before any mode other than NONE or TOKEN is requested.
        /// </summary>
        internal Action Called;
        internal Action Responded;

        private readonly Logger logger = new Logger("");
        /// <summary>
        /// Each Set releases one WaitOne and then resets. A Set that happens before GetCredentials
        /// starts waiting stays pending and is consumed by the next wait.
        /// </summary>
        private AutoResetEvent waitForUserPass = new AutoResetEvent(false);
        /// <summary>
        /// Written on the UI thread by the click and visibility handlers and read by the waiting
        /// thread after it wakes. When true, GetCredentials returns null.
        /// </summary>
        private bool abort;
        /// <summary>
        /// Taken from the SSL error flag passed to GetCredentials. It decides whether
        /// ShowInfoTextMessage shows the normal login label or the not-secure notice.
        /// </summary>
        private bool IsConnectionSecure;

        private AuthenticationMode _authenticationMode = AuthenticationMode.USER_PWD;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationControl"/> class.
        /// </summary>
        public AuthenticationControl()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Handles the Click event of the CancelButton control.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before the event so that the woken thread sees the cancellation.
            this.abort = true;
            this.waitForUserPass.Set();
        }



        /// <summary>
        /// Handles the Click event of the LoginButton control.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs in order: a username is required unless the mode is PWD, then a
            // password is required. Only when both checks pass is the waiting thread released, and
            // the failing box gets the Error brush while the other is reset.
            if (this.AuthenticationMode != AuthenticationMode.PWD && string.IsNullOrEmpty(this.usernameBox.Text))
            {
                this.ShowAuthenticationErrorMessage();
                this.usernameBox.BorderBrush = (SolidColorBrush)FindResource("Error");
                this.passwordBox.BorderBrush = (SolidColorBrush)FindResource("LightGray");
            }
            else if (string.IsNullOrEmpty(this.passwordBox.Password))
            {
                this.ShowAuthenticationErrorMessage();
                this.usernameBox.BorderBrush = (SolidColorBrush)FindResource("LightGray");
                this.passwordBox.BorderBrush = (SolidColorBrush)FindResource("Error");
            }
            else
            {
                this.ShowInfoTextMessage();
                this.usernameBox.BorderBrush = (SolidColorBrush)FindResource("LightGray");
                this.passwordBox.BorderBrush = (SolidColorBrush)FindResource("LightGray");
                // Clears any earlier cancel, then wakes GetCredentials, which reads the boxes
                // through Dispatcher.Invoke.
                this.abort = false;
                this.waitForUserPass.Set();
                // The stored user is read back into the username box the next time the control
                // becomes visible.
                App.Configuration.User = this.usernameBox.Text;
            }
        }

        /// <summary>
        /// Show error message if the user clicks the login button without inserting username and password
        /// </summary>
        private void ShowAuthenticationErrorMessage()
        {
            this.loginLabel.Visibility = System.Windows.Visibility.Collapsed;
            this.errorAuthentication.Visibility = System.Windows.Visibility.Visible;
            this.infoConnectionNotSecure.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the information text message.
        /// </summary>
        private void ShowInfoTextMessage()
        {
            if (this.IsConnectionSecure)
            {
                this.loginLabel.Visibility = System.Windows.Visibility.Visible;
                this.infoConnectionNotSecure.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.loginLabel.Visibility = System.Windows.Visibility.Collapsed;
                this.infoConnectionNotSecure.Visibility = System.Windows.Visibility.Visible;

            }
            this.errorAuthentication.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Sets the last error.
        /// </summary>
        /// <param name="error">The error.</param>
        private void SetLastError(Exception error)
        {
            // A null error restores the normal display, and an AuthenticationException marks both
            // boxes. Any other exception type leaves the display as it was.
            if (error is null)
            {
                this.ShowInfoTextMessage();
                this.usernameBox.BorderBrush = (SolidColorBrush)FindResource("LightGray");
                this.passwordBox.BorderBrush = (SolidColorBrush)FindResource("LightGray");
            }
            else if (error is AuthenticationException)
            {
                this.ShowAuthenticationErrorMessage();
                this.usernameBox.BorderBrush = (SolidColorBrush)FindResource("Error");
                this.passwordBox.BorderBrush = (SolidColorBrush)FindResource("Error");
            }
        }

        /// <summary>
        /// Handles the IsVisibleChanged event of the UserControl control.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only when the control becomes visible. The work is queued on the dispatcher at
            // Render priority instead of running inside the event.
            if ((bool)e.NewValue == true)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)delegate
                {
                    usernameBox.OriginalHistory = App.Configuration.UsersHistory.ToList();


                    this.abort = false;
                    this.usernameBox.Text = App.Configuration.User;
                    this.passwordBox.Password = App.Configuration.ReadAndCleanPass();
                    this.usernameBox.IsHistoryOpen = false;
                    //Skip authentication if username and password are provided
                    if (!String.IsNullOrEmpty(this.usernameBox.Text) && !String.IsNullOrEmpty(this.passwordBox.Password))
                    {
                        logger.Info("Skip UI authentication since credentials (username + password) has been provided.");
                        // Both values are already present, so this releases GetCredentials at once
                        // and it returns these prefilled values.
                        this.waitForUserPass.Set();
                    }
                    //Return back if dialog pops up again 
                    else if (!String.IsNullOrEmpty(this.passwordBox.Password))
                    { 
                        // Reached when the username is empty but a password is present. The
                        // password is cleared so the user has to enter both values.
                        this.passwordBox.Password = String.Empty;
                    }
                    else if (this.usernameBox.Text.Length == 0)
                        this.usernameBox.Focus();
                    else if (this.passwordBox.Password.Length == 0)
                        this.passwordBox.Focus();
                    else
                    {
                        this.usernameBox.SelectAll();
                        this.usernameBox.Focus();
                    }
                });
            }
        }



        /// <summary>
        /// Gets the credentials based on the authentication mode.
        /// </summary>
        public Dictionary<CredentialKey, object> GetCredentials(AuthenticationMode authenticationMode, Exception lastError, bool hasSslPolicyErrors)
        {
            // Set before the Invoke so that SetLastError, through ShowInfoTextMessage, uses the
            // current security state.
            this.IsConnectionSecure = !hasSslPolicyErrors;
            // Invoke is synchronous, so the mode and the error display are applied on the UI
            // thread before the wait begins.
            this.Dispatcher.Invoke(() =>
            {
                AuthenticationMode = authenticationMode;
                SetLastError(lastError);
            });

            //Modes that need no user input get placeholder credentials
            if (authenticationMode == AuthenticationMode.NONE ||
                authenticationMode == AuthenticationMode.TOKEN)
            {
                // NONE and TOKEN return a fixed user name and an empty password. They do so
                // without raising Called or waiting for input.
                return new Dictionary<CredentialKey, object> {
                    { CredentialKey.USER, "dcvuser" },
                    { CredentialKey.PASSWORD, string.Empty }
                };
            }

            Called();
            // Blocks until Login, Cancel or the visibility prefill calls Set.
            this.waitForUserPass.WaitOne();
            Responded();

            if (this.abort)
            {
                // A null result tells the caller that the user cancelled.
                return null;
            }

            var result = new Dictionary<CredentialKey, object>();
            this.Dispatcher.Invoke(() =>
            {
                result.Add(CredentialKey.USER, this.usernameBox.Text);
                result.Add(CredentialKey.PASSWORD, this.passwordBox.Password);
                // The password box is emptied after copying, so the entered value does not stay in
                // the control.
                passwordBox.Password = String.Empty;
            });

            return result;
        }        

    }
}
