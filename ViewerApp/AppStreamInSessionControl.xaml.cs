/*
 * Provides the in-session WPF control that switches a streaming session among a fleet login form,
 * an image builder login form, a logging-in spinner and the live stream, using the
 * UserControlState dependency property. The constructor subscribes handlers to the singleton data
 * channel, to a static session layout event and to events from both login controls. Those handlers
 * move the state, keep the session's application catalog and the AppLauncher in step, and show
 * status text, spinners or modal dialogs. Every UI change is marshalled with Dispatcher.Invoke.
 * CurrentSession must be assigned before data-channel messages arrive, because several handlers
 * dereference it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using AppStream;
using AppStream.Components;
using AppStream.Components.Helper;
using AppStream.DataChannel;
using AppStream.Model;
using System.Threading;
using ViewerApp.Toolbar;
using System.Security.Cryptography.X509Certificates;
using AppStream.Log;
using Photon.DataChannel.Messages;
using CollectionExtensions;
using log4net;
using ViewerApp.Seamless;
using Keyboard = System.Windows.Input.Keyboard;
using UserControl = System.Windows.Controls.UserControl;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for AppStreamInSessionControl.xaml
    /// </summary>
    public partial class AppStreamInSessionControl : UserControl
    {
        /// <summary>
        /// A single logger shared by every instance of the control.
        /// </summary>
        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(AppStreamInSessionControl));

        /// <summary>
        /// Turns the built-in local account names picked on the image builder login form into
        /// friendlier text for the spinner. ImageBuilderLogonRequestSent shows any name missing
        /// from this map unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> UsernameMapper = new Dictionary<string, string>
        {
            { @".\ImageBuilderAdmin", "administrator" },
            { @".\ImageBuilderTest", "test user"},
            { @".\DefaultProfileUser", "template user" },
        };

        private DcvWpf.IInputComponent _inputComponent;
        /// <summary>
        /// The setter hands the same input component to both login controls. Assigning
        /// _inputComponent directly would leave those controls holding the previous component.
        /// </summary>
        public DcvWpf.IInputComponent InputComponent
        {
            get => _inputComponent;
            set
            {
                _inputComponent = value;
                ImageBuilderLoginControl.InputComponent = value;
                FleetLoginControl.InputComponent = value;
            }
        }

        /// <summary>
        /// The session this control drives. Fullscreen switching, the application catalog list, the
        /// app spinner check and keyboard focus all go through it, mostly without a null check.
        /// </summary>
        public WindowsSession CurrentSession;

        private static readonly DcvWpf.DCVShortcut ShiftKeyShortcut = new DcvWpf.DCVShortcut
        {
            { "Shift", DcvWpf.KeyboardLocation.LEFT, true }
        };

        /// <summary>
        /// The transitions in this class are: Streaming at construction, on first layout, on logon
        /// success and on HideDynamicAppCatalog. FleetLoggedOut or ImageBuilderLoggedOut come from
        /// RequestDisplayLogonForm or a failure. LoggingIn is entered from the matching logged-out
        /// state, or unconditionally on a certificate request.
        /// </summary>
        internal enum State
        {
            FleetLoggedOut = 0,
            ImageBuilderLoggedOut = 1,
            LoggingIn = 2,
            Streaming = 3,
        }

        #region Dependency Properties

        /// <summary>
        /// Registered without metadata, so until the constructor assigns Streaming the value is
        /// default(State), which is 0, FleetLoggedOut.
        /// </summary>
        public static readonly DependencyProperty UserControlStateProperty =
            DependencyProperty.Register(nameof(UserControlState), typeof(State), typeof(AppStreamInSessionControl));
        /// <summary>
        /// GetValue and SetValue must run on the dispatcher thread that owns the control. This is
        /// why every write in this class is wrapped in Dispatcher.Invoke.
        /// </summary>
        private State UserControlState
        {
            get => (State)GetValue(UserControlStateProperty);
            set => SetValue(UserControlStateProperty, value);
        }

        /// <summary>
        /// Registered without metadata, so it starts as false. LogonResultReceived sets it and
        /// HideDynamicAppCatalog clears it.
        /// </summary>
        public static readonly DependencyProperty DynamicAppCatalogProperty =
            DependencyProperty.Register(nameof(DisplayDynamicAppCatalog), typeof(bool), typeof(AppStreamInSessionControl));
        public bool DisplayDynamicAppCatalog
        {
            get => (bool)GetValue(DynamicAppCatalogProperty);
            set => SetValue(DynamicAppCatalogProperty, value);
        }

        #endregion

        /// <summary>
        /// Hides the dynamic app catalog document and returns to the stream view.
        /// </summary>
        public void HideDynamicAppCatalog()
        {
            // Dispatcher.Invoke is synchronous, so the catalog is hidden and the state forced to
            // Streaming before this method returns. That holds whichever thread calls it.
            Dispatcher.Invoke(() =>
            {
                DisplayDynamicAppCatalog = false;
                if (UserControlState != State.Streaming)
                {
                    UserControlState = State.Streaming;
                }
            });
        }

        public AppStreamInSessionControl()
        {
            // Must come first, because the named login controls and spinner used below are created
            // by InitializeComponent.
            InitializeComponent();

            // Add Data Channel Listeners
            PhotonDataChannel photonDataChannel = PhotonDataChannel.GetInstance();
            photonDataChannel.RequestDisplayLogonFormReceived += RequestDisplayLogonForm;
            photonDataChannel.LogonResultReceived += LogonResultReceived;
            photonDataChannel.NotifyUserProfileLoadStatusReceived += NotifyUserProfileLoadStatus;
            photonDataChannel.AddApplicationsReceived += AddApplicationsReceived;
            photonDataChannel.ClearApplicationsReceived += ClearApplicationsReceived;
            photonDataChannel.RemoveApplicationsReceived += RemoveApplicationsReceived;
            photonDataChannel.NotifyLifecycleHookStatusReceived += NotifyLifecycleHookStatus;
            photonDataChannel.NotifyAppBlockStatusReceived += NotifyAppBlockStatus;
            photonDataChannel.GetUserLogonCertificateReceived += GetUserLogonCertificateResultReceived;


            // A static event, so the first layout change of any WindowsSession moves this control
            // to Streaming.
            WindowsSession.FirstLayOutChanged += WindowsSession_FirstLayoutChanged;


            // Overrides the dependency property's default of FleetLoggedOut so the control starts
            // on the stream view.
            UserControlState = State.Streaming;

            // The login controls report when a request is sent and when it fails. These events
            // drive the LoggingIn transition and its rollback.
            FleetLoginControl.LogonRequestSent += FleetLogonRequestSent;
            ImageBuilderLoginControl.LogonRequestSent += ImageBuilderLogonRequestSent;

            FleetLoginControl.LogonRequestFailed += FleetLogonRequestFailed;
            ImageBuilderLoginControl.LogonRequestFailed += ImageBuilderLogonRequestFailed;
        }

        /// <summary>
        /// Forces Streaming from any state, including an open login form or the LoggingIn spinner.
        /// </summary>
        private void WindowsSession_FirstLayoutChanged(object sender, TimeStampedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UserControlState = State.Streaming;
            });
        }

        private void RequestDisplayLogonForm(RequestDisplayLogonFormMessage msg)
        {
            // Switches the session out of fullscreen before any login form is shown. This happens
            // even for app block builder sessions, which then ignore the rest of the message.
            if (CurrentSession.IsFullScreen)
            {
                Dispatcher.Invoke(() => { CurrentSession.FullScreen(FullScreenState.Windowed); });
            }

            // Three session kinds are handled. An image builder shows the local-user picker filled
            // from msg.DefaultLocalUsers. An app block builder keeps its current state. Any other
            // session shows the fleet form prefilled with the start request's user name, offering
            // the password and smart-card options the message enables.
            if (AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder)
            {
                Dispatcher.Invoke(() =>
                {
                    // Buttons and inputs are enabled in the same dispatcher call that changes
                    // state, so the form is interactive as soon as it appears.
                    ImageBuilderLoginControl.EnableAllLoginButtons(true);
                    ImageBuilderLoginControl.Users = msg.DefaultLocalUsers;
                    UserControlState = State.ImageBuilderLoggedOut;
                });
            }
            else if (AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder)
            {
                Log.Info("Skipping RequestDisplayLogonForm message for AppBlockBuilder.");
                return;
            }

            else
            {
                Dispatcher.Invoke(() =>
                {
                    FleetLoginControl.EnableInputs(true);
                    FleetLoginControl.UserName = AppStreamClientMetadataFactory.StartStreamingRequest.UserName;
                    FleetLoginControl.SetAuthType(msg.PasswordLogonEnabled, msg.SmartCardLogonEnabled);
                    UserControlState = State.FleetLoggedOut;
                });
            }

        }

        /// <summary>
        /// Starts the password-auth timer that LogonResultReceived later stops or aborts. A failure
        /// to start it is only logged, so login still proceeds.
        /// </summary>
        private void FleetLogonRequestSent(string userName)
        {
            try
            {
                PortalMetricsManager.Instance.StartTimer("authenticateWithUsernameAndPasswordTime:windows");
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to start login timer", ex);
            }

            // Only a request made from FleetLoggedOut moves the control to LoggingIn. A request in
            // any other state is logged and leaves the state unchanged.
            Dispatcher.Invoke(() =>
            {
                if (UserControlState == State.FleetLoggedOut)
                {
                    // The spinner shows the user name inserted into the localized login template.
                    LoginSpinner.Message = string.Format(AppStream.Properties.Resources.LoginSpinnerTextTemplate, userName);
                    UserControlState = State.LoggingIn;
                }
                else
                {
                    Log.Warn($"Attempting Fleet Logon when not in {nameof(State.FleetLoggedOut)} state");
                }
            });
        }

        /// <summary>
        /// Works like FleetLogonRequestSent, but starts no timer and applies the image builder
        /// state.
        /// </summary>
        private void ImageBuilderLogonRequestSent(string userName)
        {
            Dispatcher.Invoke(() =>
            {
                if (UserControlState == State.ImageBuilderLoggedOut)
                {
                    // For example, a request for the first account in UsernameMapper puts
                    // "administrator" into the spinner text, while an account outside the map
                    // appears by its raw name.
                    if (UsernameMapper.ContainsKey(userName))
                    {
                        LoginSpinner.Message = string.Format(AppStream.Properties.Resources.LoginSpinnerTextTemplate, UsernameMapper[userName]);
                    }
                    else
                    {
                        LoginSpinner.Message = string.Format(AppStream.Properties.Resources.LoginSpinnerTextTemplate, userName);
                    }
                    UserControlState = State.LoggingIn;
                }
                else
                {
                    Log.Warn($"Attempting IB Logon when not in {nameof(State.ImageBuilderLoggedOut)} state");
                }
            });
        }

        /// <summary>
        /// Rolls back only from LoggingIn. A failure reported after the state has already moved on,
        /// for example to Streaming, is ignored.
        /// </summary>
        private void FleetLogonRequestFailed()
        {
            Dispatcher.Invoke(() =>
            {
                if (UserControlState == State.LoggingIn)
                {
                    UserControlState = State.FleetLoggedOut;
                }
            });
        }

        /// <summary>
        /// Rolls back from LoggingIn to the image builder form. A failure reported in any other
        /// state is ignored.
        /// </summary>
        private void ImageBuilderLogonRequestFailed()
        {
            Dispatcher.Invoke(() =>
            {
                if (UserControlState == State.LoggingIn)
                {
                    UserControlState = State.ImageBuilderLoggedOut;
                }
            });
        }


        /// <summary>
        /// Builder sessions skip this message. If StartStreamingRequest is null, both ?.
        /// comparisons are false, so the message is still handled.
        /// </summary>
        private void AddApplicationsReceived(AddApplicationsMessage msg)
        {
            if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsImageBuilder == true ||
                AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder == true)
            {
                Log.Info("Skipping AddApplicationsReceived message for ImageBuilder and AppBlockBuilder.");
                return;
            }

            Log.Info("Handle AddApplicationsReceived for Dynamic Application Catalog.");
            Dispatcher.Invoke(() =>
            {
                // Any catalog message marks the dynamic catalog as enabled. LogonResultReceived
                // reads that flag to decide whether to show the catalog.
                AppCatalog.GetInstance().SetDynamicApplicationCatalogEnabled();
                Log.Info($"Handle Add Applications Received inside invoke. UserControlState: {UserControlState}");

                // A snapshot of the AppName values before the loop. An incoming application whose
                // Id is already in the session catalog is skipped, while two entries with one Id
                // in the same message are both inserted.
                var idList = CurrentSession.GetApplicationCatalogs()
                    .Select(app => app.AppName)
                    .ToList();
                msg.Applications.ForEach(application =>
                {
                    if (idList.Contains(application.Id))
                    {
                        return;
                    }

                    Log.Debug(" Updating Application Catalog View with Application : " + application.Name + " : " + application.Id);

                    // AppName holds the application Id, which is the key
                    // RemoveApplicationsReceived matches against. A null Name falls back to the
                    // Id, so an app with Id "a1" and no name is displayed as "a1".
                    ApplicationCatalog catalog = new ApplicationCatalog
                    {
                        AppName = application.Id,
                        DisplayName = application.Name ?? application.Id,
                        IconUrl = application.Icon,
                        IsDynamic = true
                    };

                    // The entry is added to the session's list first, then mirrored into the
                    // AppLauncher. If no launcher exists, only the session list changes.
                    CurrentSession.GetApplicationCatalogs().SortedInsert(catalog);

                    // Add application to AppLauncher
                    AppLauncher.GetAppLauncher()?.InsertAppToCatalog(catalog);
                });
            });
        }

        /// <summary>
        /// Builder sessions skip this message, while a null start request still lets it through.
        /// </summary>
        private void ClearApplicationsReceived(ClearApplicationsMessage msg)
        {
            if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsImageBuilder == true ||
                AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder == true)
            {
                Log.Info("Skipping ClearApplicationsReceived message for ImageBuilder and AppBlockBuilder.");
                return;
            }

            Log.Info("Handle ClearApplicationsReceived for Dynamic Application Catalog.");
            Dispatcher.Invoke(() =>
            {
                AppCatalog.GetInstance().SetDynamicApplicationCatalogEnabled();
                Log.Info($"Handle Clear Applications Received inside invoke. UserControlState: {UserControlState}");

                // Only entries flagged IsDynamic are removed. Catalog entries that did not come
                // from AddApplicationsReceived stay.
                CurrentSession.GetApplicationCatalogs().RemoveAll(app => app.IsDynamic);

                // Delete the dynamic applications in AppLauncher
                AppLauncher.GetAppLauncher()?.ClearCatalog(true);
            });
        }

        /// <summary>
        /// Builder sessions skip this message, while a null start request still lets it through.
        /// </summary>
        private void RemoveApplicationsReceived(RemoveApplicationsMessage msg)
        {
            if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsImageBuilder == true ||
                AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder == true)
            {
                Log.Info("Skipping RemoveApplicationsReceived message for ImageBuilder and AppBlockBuilder.");
                return;
            }

            Log.Info("Handle RemoveApplicationsReceived for Dynamic Application Catalog.");
            Dispatcher.Invoke(() =>
            {
                AppCatalog.GetInstance().SetDynamicApplicationCatalogEnabled();
                Log.Info(
                    $"Handle Remove Applications Received inside invoke. UserControlState: {UserControlState}"
                );
                // Matches msg.Ids against AppName without checking IsDynamic, so any catalog entry
                // with a listed name is removed. The matches are copied with ToList so the source
                // list is not modified while it is being enumerated.
                var removeApplications = CurrentSession.GetApplicationCatalogs()
                    .Where(app => msg.Ids.Contains(app.AppName))
                    .ToList();

                removeApplications.ForEach(removeApplication =>
                {
                    CurrentSession.GetApplicationCatalogs().Remove(removeApplication);
                    AppLauncher.GetAppLauncher()?.RemoveFromAppCatalog(removeApplication);
                });
            });
        }


        /// <summary>
        /// A result is acted on only in LoggingIn. With seamless windows on a domain-joined
        /// session, it is acted on in any state. Any other state logs a warning and the result is
        /// dropped.
        /// </summary>
        private void LogonResultReceived(LogonResultMessage msg)
        {
            Log.Info($"Handle logon result received. Success: {msg.Success}");

            Dispatcher.Invoke(() =>
            {
                StartStreamingRequest startStreamingRequest = AppStreamClientMetadataFactory.StartStreamingRequest;

                if (UserControlState == State.LoggingIn ||
                    (App.Configuration.SeamlessWindows && startStreamingRequest.IsDomainJoined))
                {
                    if (msg.Success)
                    {
                        Log.Info("Handling LogonResult success.");
                        try
                        {
                            var portalMetrics = PortalMetricsManager.Instance;
                            // Both auth timers are stopped and flushed. A metrics error is logged
                            // and does not prevent the switch to Streaming.
                            portalMetrics.StopTimer("authenticateWithUsernameAndPasswordTime:windows");
                            portalMetrics.StopTimer("authenticateWithCertificateTime:windows");
                            portalMetrics.Flush();

                        }
                        catch (Exception e)
                        {
                            Log.Warn("Failed to emit login metrics", e);
                        }

                        UserControlState = State.Streaming;
                        // With a null start request both comparisons are false, so all post-login
                        // work is skipped. Image builder and app block builder sessions skip it as
                        // well.
                        if (startStreamingRequest?.IsImageBuilder == false && startStreamingRequest?.IsAppBlockBuilder == false)
                        {
                            if (AppCatalog.GetInstance().IsDynamicApplicationCatalogEnabled())
                            {
                                // Because this sits inside the enabled check, it always assigns
                                // true here. The app spinner check starts only when the dynamic
                                // catalog is shown.
                                DisplayDynamicAppCatalog = AppCatalog.GetInstance().IsDynamicApplicationCatalogEnabled();
                                CurrentSession.StartCheckingForAppSpinner();
                            }

                            // Run MountStorage on another thread
                            Task.Run(() => PhotonDataChannel.GetInstance().MountStorageUsingStartStreamingRequest());
                            // Run LaunchApplication on another thread
                            Task.Run(() =>
                            {
                                try
                                {
                                    PhotonDataChannel.GetInstance().LaunchApplicationUsingStartStreamingRequest();
                                }
                                catch (Exception e)
                                {
                                    Log.Error("Received exception while launching application", e);
                                }
                            });

                            // Run ConfigureRegionalSettings on another thread
                            Task.Run(() => PhotonDataChannel.GetInstance().ConfigureRegionalSettings());
                        }
                    }
                    else
                    {
                        Log.Info("Handling LogonResult failure.");

                        // Aborts the auth timers and the two first-frame timers, so a failed logon
                        // does not report timings. Metrics errors are only logged.
                        try
                        {
                            var portalMetrics = PortalMetricsManager.Instance;
                            portalMetrics.AddEvent("logonResultError:windows");
                            portalMetrics.AbortTimer("authenticateWithUsernameAndPasswordTime:windows");
                            portalMetrics.AbortTimer("authenticateWithCertificateTime:windows");
                            portalMetrics.AbortTimer("connectToInstanceFirstFrameTime:windows");
                            portalMetrics.AbortTimer("afterLaunchUserSessionToFirstFrameTime:windows");
                        }
                        catch (Exception e)
                        {
                            Log.Warn("Failed to abort login timers", e);
                        }

                        // In seamless-window mode the error goes to the AppLauncher's login form,
                        // otherwise to this control's own fleet form.
                        FleetLoginControl fleetLoginControl = App.Configuration.SeamlessWindows
                            ? AppLauncher.GetAppLauncher().FleetLoginControl
                            : FleetLoginControl;

                        // The error text is set before the state switches back, so the form shows
                        // with the message already in place.
                        SetLogonFailureErrorMessage(msg, fleetLoginControl);
                        SetLogonFailureUserControlState(msg);

                        // When certificate auth is enabled, the manager decides from
                        // msg.CertificateAuthFallback how the chosen fleet form falls back.
                        if (UserLogonCertificateManager.Instance?.IsCertificateBasedAuthEnabled() ?? false)
                        {
                            UserLogonCertificateManager.Instance.HandleCertificateAuthFallback(msg.CertificateAuthFallback, fleetLoginControl, Dispatcher);
                        }
                    }
                }
                else
                {
                    Log.Warn("Unexpected UserControlState for handling LogonResultReceived. Doing nothing.");
                }
            });
        }

        /// <summary>
        /// With certificate auth enabled, the manager builds the text. Otherwise
        /// msg.Error.ErrorCode is translated, so msg.Error is read only in that branch. The result
        /// goes to the image builder form or the given fleet form. App block builder sessions set
        /// no message.
        /// </summary>
        private void SetLogonFailureErrorMessage(LogonResultMessage msg, FleetLoginControl fleetLoginControl)
        {
            Log.Info("Setting logon failure message.");
            string errorMessage = "";
            if (UserLogonCertificateManager.Instance?.IsCertificateBasedAuthEnabled() ?? false)
            {
                errorMessage = UserLogonCertificateManager.Instance.GetLogonFailureErrorMessage(msg);
            }
            else
            {
                errorMessage = LoginControlHelper.TranslateLogonMessageErrorCode(msg.Error.ErrorCode);
            }

            if (AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder)
            {
                ImageBuilderLoginControl.ErrorMessage = errorMessage;
            }
            else if (AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder)
            {
                Log.Info("Skipping SetLogonFailureErrorMessage message for App Block Builder.");
                return;
            }
            else
            {
                fleetLoginControl.ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Returns the control to the login form that matches the session kind. App block builder
        /// sessions keep LoggingIn.
        /// </summary>
        private void SetLogonFailureUserControlState(LogonResultMessage msg)
        {
            Log.Info("Updating UserControlState for Logon failure");
            if (AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder)
            {
                UserControlState = State.ImageBuilderLoggedOut;
            }
            else if (AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder)
            {
                Log.Info("Skipping SetLogonFailureUserControlState for App Block Builder.");
                return;
            }
            else
            {
                UserControlState = State.FleetLoggedOut;
            }
        }

        /// <summary>
        /// Handler for the when the data channel receives the get certificate message.
        /// </summary>
        /// <param name="msg">GetUserLogonCertificateMessage</param>
        private void GetUserLogonCertificateResultReceived(GetUserLogonCertificateMessage msg)
        {
            Log.Info("GetUserLogonCertificateResultReceived invoked.");
            Dispatcher.Invoke(() =>
            {
                // Enters LoggingIn from any state, with no check of the current one. Invoke
                // finishes before the spinner text is replaced and the certificate is sent.
                UserControlState = State.LoggingIn;
            });

            ShowCustomLoadingMessage(Properties.Resources.CertificateAuthConnecting);
            UserLogonCertificateManager.Instance?.SendUserLogonCertificate();
        }

        /// <summary>
        /// Handler for the when the data channel receives the NotifyAppBlockStatus message.
        /// Displays appropriate message on the screen.
        /// </summary>
        private void NotifyAppBlockStatus(NotifyAppBlockStatusMessage msg)
        {
            // A null message, a null list or an empty list all make the lifted comparison false,
            // so the handler returns. For example, a Count of 0 gives 0 > 0, which is false.
            if (!(msg?.AppBlockDeploymentDetails?.Count > 0))
            {
                Log.Warn("NotifyAppBlockStatus received with empty deploymentDetails");
                return;
            }
            // Only the first deployment detail is examined.
            string appblockArn = msg?.AppBlockDeploymentDetails[0].AppBlockName;
            // While a launched app source is known, status for any other app block is ignored. If
            // none is known, every block's status is shown.
            if (AppStreamClientMetadataFactory.LaunchedAppSourceArn != null &&
                appblockArn != AppStreamClientMetadataFactory.LaunchedAppSourceArn)
            {
                return;
            }

            AppBlockStatus appBlockStatus = msg.AppBlockDeploymentDetails[0].Status;
            Log.Info($"App block status: {appBlockStatus}");
            // Statuses without a case here produce no output at all, not even a log line.
            switch (appBlockStatus)
            {
                case AppBlockStatus.AppBlockPreparing:
                    ShowCustomLoadingMessage(Properties.Resources.ElasticFleetPreparingApps);
                    break;
                case AppBlockStatus.AppBlockConnecting:
                    ShowCustomLoadingMessage(Properties.Resources.ElasticFleetConnecting);
                    break;
                case AppBlockStatus.AppBlockFailure:
                    string errorMessage = msg.AppBlockDeploymentDetails[0].Error.ErrorMessage;
                    ShowErrorMessageWindow(Properties.Resources.ElasticFleetErrorDialogTitle, errorMessage);
                    Log.Error($"AppBlockDeployment failed with the following error: '{errorMessage}'");
                    break;
                case AppBlockStatus.AppBlockTimedOut:
                    // The timeout text names the affected app block. A Failure instead shows the
                    // error text the message carries.
                    string hookErrorMessage = Properties.Resources.ElasticFleetAppDeploymentTimeout +
                                              "\n\nAffected AppBlock: '" + appblockArn + "'";
                    ShowErrorMessageWindow(Properties.Resources.ElasticFleetErrorDialogTitle, hookErrorMessage);
                    Log.Error("AppBlockDeployment timed out.");
                    break;
            }
        }

        /// <summary>
        /// Handler for the data channel receives the NotifyLifecycleHookStatus message.
        /// Displays appropriate message on the screen.
        /// </summary>
        /// <param name="msg">Notify Lifecycle hook Message</param>
        private void NotifyLifecycleHookStatus(NotifyLifecycleHookStatusMessage msg)
        {
            // Builder sessions skip hook status, while a null start request still lets it through.
            if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsImageBuilder == true ||
                AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder == true)
            {
                Log.Info("Skipping NotifyLifecycleHookStatus message for ImageBuilder and AppBlockBuilder.");
                return;
            }
            switch (msg.HookStatus)
            {
                case LifecycleHookStatus.Success:
                    Log.Info("Handle Lifecycle hook load success.");
                    // Success reports completion on the launcher status bar, doing nothing if no
                    // launcher exists. Timeout only logs, and streaming continues.
                    AppLauncher.GetAppLauncher()?.UpdateStatusBarWithCustomMessage(ViewerApp.Properties.Resources.AppLauncherSessionScriptExecutedMessage, 100, false);
                    break;
                case LifecycleHookStatus.Timeout:
                    Log.Info("Handling Lifecycle hook Timeout. No operation performed on client side, end user will start streaming.");
                    break;
                case LifecycleHookStatus.Failure:
                    Log.Info($"Handle Lifecycle hook load {msg.HookStatus}");
                    // show a failure dialog
                    ShowErrorMessageWindow(Properties.Resources.LifecycleHookFailedTitleMessage, Properties.Resources.LifecycleHookFailedContentMessage);
                    break;
                case LifecycleHookStatus.Pending:
                    // Prolong the Spinner Message
                    Log.Info("Handle Lifecycle hook load pending.");
                    // Pending replaces the current loading text so the spinner stays up while the
                    // hook runs.
                    ShowCustomLoadingMessage(Properties.Resources.LifecycleHookSpinnerMessage);
                    break;
                default:
                    Log.Warn($"Unhandled Lifecycle hook load status: {msg.HookStatus}");
                    break;
            }
        }

        /// <summary>
        /// Handler for the data channel receives the NotifyUserProfileLoadStatus message.
        /// Displays appropriate message on the screen.
        /// </summary>
        /// <param name="msg"></param>
        private void NotifyUserProfileLoadStatus(NotifyUserProfileLoadStatusMessage msg)
        {
            // Builder sessions skip profile status, while a null start request still lets it
            // through.
            if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsImageBuilder == true ||
                AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder == true)
            {
                Log.Info("Skipping NotifyUserProfileLoadStatus message for ImageBuilder and AppBlockBuilder.");
                return;
            }
            switch (msg.UserProfileLoadStatus)
            {
                case UserProfileLoadStatus.Success:
                    Log.Info("Handle user profile load success.");
                    AppLauncher.GetAppLauncher()?.UpdateStatusBarWithCustomMessage(ViewerApp.Properties.Resources.AppLauncherApplicationSettingsLoadedMessage, 100, false);
                    break;
                case UserProfileLoadStatus.Timeout:
                case UserProfileLoadStatus.Failure:
                    // show a failure dialog
                    Log.Error($"Handle user profile load: {msg.UserProfileLoadStatus}");
                    // Timeout and Failure share this path. Catalog clicks are re-enabled before
                    // the modal dialog is shown, so the launcher is usable once it is dismissed.
                    Dispatcher.Invoke(() =>
                    {
                        AppLauncher appLauncher = AppLauncher.GetAppLauncher();
                        if (appLauncher != null)
                        {
                            appLauncher.EnableAppCatalogClicks = true;
                        }
                    });
                    ShowErrorMessageWindow(Properties.Resources.LoadUserProfilePersistenceFailedTitleMessage, Properties.Resources.LoadUserProfilePersistenceFailedContentMessage);
                    break;
                case UserProfileLoadStatus.Pending:
                    // Prolong the Spinner Message
                    Log.Info("Handle user profile load pending.");
                    // Pending replaces the loading text in the same way as a pending lifecycle
                    // hook.
                    ShowCustomLoadingMessage(Properties.Resources.UserProfilePersistenceSpinnerMessage);
                    break;
                default:
                    Log.Warn($"Unhandled user profile load status: {msg.UserProfileLoadStatus}");
                    break;
            }
        }

        /// <summary>
        /// Displays custom loading message on the client.
        /// </summary>
        /// <param name="message">Message to be displayed on the client.</param>
        private void ShowCustomLoadingMessage(string message)
        {
            // In seamless-window mode the text goes to the launcher's status bar with
            // indeterminate progress. Otherwise it goes to the active spinners in the main window.
            Dispatcher.Invoke(() =>
            {
                if (App.Configuration.SeamlessWindows)
                {
                    AppLauncher.GetAppLauncher()?.UpdateStatusBarWithCustomMessage(message, 0, isIndeterminate: true);
                }
                else
                {
                    UpdateSpinnerWithCustomMessage(message);
                }
            });
        }

        private void UpdateSpinnerWithCustomMessage(string message)
        {
            try
            {
                // Relies on this control sitting in a Grid whose parent is MainWindow. A different
                // parent, a null spinner list or a spinner that is not a LoadingPanel throws, and
                // the exception is caught and logged below.
                List<UserControl> activeSpinners = ((MainWindow)((Grid)Parent).Parent).SpinnerFactory?.GetActiveSpinners();
                foreach (LoadingPanel spinner in activeSpinners)
                {
                    // Only visible spinners get the new text. When the caller is already on the
                    // dispatcher thread, Invoke runs this inline.
                    Dispatcher.Invoke(() =>
                    {
                        if (spinner.Visibility == Visibility.Visible)
                        {
                            spinner.Message = message;
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Unable to Add/Update Spinner with Custom Message, Message: {message} , Exception: ", e);
            }
        }

        /// <summary>
        /// Invoke waits for ShowDialog, so the calling thread, such as a data-channel handler,
        /// blocks until the user dismisses the dialog.
        /// </summary>
        private void ShowErrorMessageWindow(string errorTitleMessage, string errorContentMessage)
        {
            Dispatcher.Invoke(() =>
            {
                SingleButtonDialog singleButtonDialog = new SingleButtonDialog();
                Window parentWindow;
                // The owner is the main window found through the parent Grid, or the AppLauncher
                // in seamless-window mode. The dialog is centred on that owner.
                if (!App.Configuration.SeamlessWindows)
                {
                    parentWindow = (MainWindow)((Grid)this.Parent).Parent;
                }
                else
                {
                    parentWindow = AppLauncher.GetAppLauncher();
                }
                singleButtonDialog.Owner = parentWindow;
                singleButtonDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                singleButtonDialog.Text = errorContentMessage;
                singleButtonDialog.Title = errorTitleMessage;
                singleButtonDialog.ButtonText = AppStream.Properties.Resources.ButtonTextOk;
                singleButtonDialog.ShowDialog();
            });
        }

        /// <summary>
        /// Passes WPF keyboard focus on to the stream's input so keystrokes reach the remote
        /// session. With no connection or input, the handler logs and leaves focus where it is.
        /// </summary>
        private void DcvStreamingContainer_GotKeyboardFocus(object sender, RoutedEventArgs e)
        {
            if (CurrentSession.currentConnection?.Input == null)
            {
                Log.Warn("Current dcv connection or input is null. Cannot move focus to streaming canvas");
                return;
            }
            CurrentSession.currentConnection?.Input.FocusKeyboard();
        }
    }
}
