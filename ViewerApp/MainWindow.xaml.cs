/*
 * Switches the window between the pre-session and in-session views around one streaming connection
 * at a time. The pre-session hands over one or more endpoints through events, and ConnectAsync,
 * queued on the dispatcher, tries them in order until one connects. It then wires the connection's
 * Disconnected and Info events, shows the session and starts session authentication. When the
 * connection closes, OnConnectionClosed unwires it, stops the authentication timers, raises
 * UxCleanup and shows the pre-session again. It then picks what comes next: the home page, a token
 * re-mint, a reconnect prompt or shutdown. Window messages and the app launcher can also ask it to
 * disconnect or quit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using AppStream;
using AppStream.Api;
using AppStream.Components;
using AppStream.Model;
using AppStream.Userpool;
using DcvWpf;
using log4net;
using ViewerApp.Seamless;
using ViewerApp.Utils;

namespace ViewerApp
{
    /// <summary>
    /// The viewer's window: the pre-session (home page, sign-in browser) and, once a start-streaming
    /// request has been handed off, the streaming session with its toolbar.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindow));

        /// <summary>
        /// Raised when a session ends, so that its windows and dialogs are cleaned up.
        /// </summary>
        public static event EventHandler<UxCleanupEventArgs> UxCleanup;

        /// <summary>
        /// Raised when the streaming session signs in through a user pool.
        /// </summary>
        public static event EventHandler<UserpoolSessionAuth.UserpoolEnabledEventArgs> UserpoolEnabled;

        /// <summary>
        /// Raised when the user has finished moving or resizing the window.
        /// </summary>
        public event EventHandler SizeChangeExited;

        // One session for the window's life: it subscribes static events it never leaves.
        private readonly WindowsSession _session;
        /// <summary>
        /// The connection being streamed, or null while in the pre-session. It is set in
        /// ConnectAsync once a connection opens and cleared in OnConnectionClosed.
        /// </summary>
        private IDcvConnection _currentConnection;
        /// <summary>
        /// True while a disconnect started by this app is pending. OnConnectionClosed then treats
        /// the close as requested and neither re-mints nor offers to reconnect.
        /// </summary>
        private bool _disconnectRequested;
        /// <summary>
        /// Limits re-minting to one attempt per connection cycle. It is set when a re-mint is
        /// requested and cleared only when a new connection opens.
        /// </summary>
        private bool _remintRequested;

        public MainWindow()
        {
            InitializeComponent();
            SpinnerFactory = new SpinnersFactory();
            // The session streams into the InSession control with OS scaling and is reused for
            // every connection the window opens.
            _session = new WindowsSession(InSession, this, new Scaling(ScalingMode.OSScaling));

            // Each of these handlers queues its work on the dispatcher instead of touching the
            // views directly.
            PreSession.PreSessioned += PreSession_PreSessioned;
            PreSession.PreSessioned_WithExtendedEndpoints += PreSession_PreSessioned_WithExtendedEndpoints;
            AppLauncher.Launcher_Terminating += AppLauncher_Launcher_Terminating;
            UserpoolSessionAuth.RefreshFailed += UserpoolSessionAuth_RefreshFailed;
        }

        public SpinnersFactory SpinnerFactory { get; }

        public class UxCleanupEventArgs : EventArgs
        {
        }

        public class NewNotificationArgs : EventArgs
        {
        }

        /// <summary>
        /// Hands the command-line or URL configuration to the pre-session, which shows the window.
        /// </summary>
        public void SetInitialSettings(AppStreamApplicationConfiguration settings)
        {
            PreSession.InitializeWith(settings);
        }

        /// <summary>
        /// Closes the current streaming connection, if any. The window returns to the home page once it is closed.
        /// </summary>
        public async Task DisconnectCurrentConnection()
        {
            // Read once, so the await below keeps using this connection even if OnConnectionClosed
            // clears the field in the meantime.
            var connection = _currentConnection;
            if (connection == null)
            {
                Log.Info("No connection to disconnect");
                return;
            }

            Log.Info("Disconnecting the current connection");
            // Set before DisconnectAsync so the close it causes is handled as requested, which
            // returns to the home page without re-minting or prompting.
            _disconnectRequested = true;
            await connection.DisconnectAsync();
        }

        /// <summary>
        /// The window that owns the session's dialogs: the app launcher in seamless mode, else this window.
        /// </summary>
        public Window GetDialogOwner()
        {
            if (App.Configuration.SeamlessWindows)
            {
                return AppLauncher.GetAppLauncher();
            }
            return this;
        }

        public string GetSeamlessSwitchResultDialogText(SeamlessWindowsSwitchResult switchResult)
        {
            switch (switchResult)
            {
                case SeamlessWindowsSwitchResult.NotConnected:
                    return AppStream.Properties.Resources.SeamlessModeBusyErrorMessage;
                case SeamlessWindowsSwitchResult.NotSupported:
                    return AppStream.Properties.Resources.SeamlessModeUnsupportedErrorMessage;
                default:
                    return AppStream.Properties.Resources.SeamlessModeUnknownErrorMessage;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Hooking the native message loop lets WndProc see the end of a move or resize, as
            // well as the WM_AS2 quit and disconnect messages.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Runs only if no handler canceled the close. The disconnect is started but not
            // awaited, so the window goes on closing.
            if (!e.Cancel && _currentConnection != null)
            {
                _ = DisconnectCurrentConnection();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The session is disposed only here, when the window itself goes away.
            _session.Dispose();
            base.OnClosed(e);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WndProc returns zero for every message. It sets handled only for the quit and
            // disconnect messages, so WPF still processes move and resize messages.
            if (msg == WinApiHelper.WM_EXITSIZEMOVE)
            {
                SizeChangeExited?.Invoke(this, EventArgs.Empty);
            }
            else if (msg == WinApiHelper.WM_AS2_QUIT_APP)
            {
                Log.Info("Received WM_AS2_QUIT_APP");
                QuitApp();
                handled = true;
            }
            else if (msg == WinApiHelper.WM_AS2_DISCONNECT)
            {
                Log.Info("Received WM_AS2_DISCONNECT");
                _ = DisconnectCurrentConnection();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void QuitApp()
        {
            // With no connection there is nothing to close first, so the app shuts down at once.
            if (_currentConnection == null)
            {
                Application.Current.Shutdown();
                return;
            }

            // The pre-session shuts the app down once the connection is closed.
            PreSession.QuitAppOnReturnToPreSession = true;
            _ = DisconnectCurrentConnection();
        }

        private void AppLauncher_Launcher_Terminating(object sender, TimeStampedEventArgs e)
        {
            Log.Info("App launcher is terminating, quitting");
            // QuitApp is queued on the dispatcher rather than run inside the launcher's event.
            Dispatcher.InvokeAsync(QuitApp);
        }

        // Raised on a worker thread.
        private void PreSession_PreSessioned(PreSessionData preSessionData)
        {
            // The single endpoint is wrapped in a list so that both pre-session events go through
            // the same ConnectAsync on the UI thread.
            Dispatcher.InvokeAsync(() => ConnectAsync(new List<PreSessionData> { preSessionData }));
        }

        // Raised on a worker thread; the endpoints come fastest first.
        private void PreSession_PreSessioned_WithExtendedEndpoints(List<PreSessionData> preSessionDataList)
        {
            Dispatcher.InvokeAsync(() => ConnectAsync(preSessionDataList));
        }

        private async Task ConnectAsync(IList<PreSessionData> endpoints)
        {
            // Only one connection is allowed at a time: a start-streaming request that arrives
            // while one is open is dropped.
            if (_currentConnection != null)
            {
                Log.Warn("A connection is already open, ignoring the start-streaming request");
                return;
            }

            IDcvConnection connection = null;
            ConnectionFailureReason failureReason = ConnectionFailureReason.None;
            // Endpoints are tried in list order; the first to connect wins and the rest are
            // skipped. failureReason keeps the reason of the last ConnectionFailedException, and
            // other exceptions leave it unchanged. For example, if the first endpoint fails with
            // AuthenticationFailed and the second throws some other exception, OnConnectFailed
            // receives AuthenticationFailed. If every failure is another kind of exception, it
            // receives None.
            foreach (var endpoint in endpoints)
            {
                try
                {
                    Log.Info($"Connecting to {endpoint.Host}:{endpoint.Port} over {endpoint.transport} ({endpoint.IpVersion})");
                    connection = await Dcv.ConnectAsync(CreateConfiguration(endpoint));
                    break;
                }
                catch (ConnectionFailedException e)
                {
                    Log.Warn($"Connection to {endpoint.Host}:{endpoint.Port} failed: {e.Reason}", e);
                    failureReason = e.Reason;
                }
                catch (Exception e)
                {
                    Log.Error($"Connection to {endpoint.Host}:{endpoint.Port} failed", e);
                }
            }

            if (connection == null)
            {
                OnConnectFailed(failureReason);
                return;
            }

            try
            {
                // The state is set before the views switch, so the close handlers can find this
                // connection. Resetting _remintRequested allows a later authentication failure to
                // re-mint again.
                _currentConnection = connection;
                _disconnectRequested = false;
                _remintRequested = false;
                // Both handlers are removed again in OnConnectionClosed.
                connection.Disconnected += Connection_Disconnected;
                connection.Info.PropertyChanged += Info_PropertyChanged;

                InSession.CurrentSession = _session;
                InSession.InputComponent = connection.Input;
                PreSession.Visibility = Visibility.Collapsed;
                InSession.Visibility = Visibility.Visible;

                StartSessionAuthentication();
                // Single-window mode streams into the main container; the session syncs others as it opens them.
                connection.Display.SyncRenderingContainers(new ContentControl[] { InSession.DcvStreamingContainer });
                // The rendering containers are synced before Show, so that single-window mode has
                // its target in place.
                await _session.Show(connection);
            }
            catch (Exception e)
            {
                Log.Error("Failed to show the streaming session", e);
                // A failure to show closes the connection through the usual path. Because
                // _disconnectRequested is set, OnConnectionClosed restores the pre-session and
                // returns home.
                await DisconnectCurrentConnection();
            }
        }

        private DcvConfiguration CreateConfiguration(PreSessionData endpoint)
        {
            // A proxy that comes with the endpoint is used as is; otherwise one is built from the
            // app configuration by CreateProxy.
            return new DcvConfiguration
            {
                Host = endpoint.Host,
                Port = endpoint.Port,
                WebPort = endpoint.WebPort,
                WebUrlPath = endpoint.WebUrlPath,
                Transport = endpoint.transport,
                IpVersion = endpoint.IpVersion,
                Proxy = endpoint.Proxy ?? CreateProxy(endpoint),
                SessionID = endpoint.SessionID,
                AuthToken = endpoint.AuthToken,
                ClientExtensionData = endpoint.ExtensionData,
                StartSeamless = endpoint.StartSeamless,
                SpinnerFactory = SpinnerFactory,
                Renderer = ConfigurationManagerExtension.RendererTypeFromString(App.Configuration.RendererType),
                VideoDecoder = App.Configuration.GetVideoDecoderType(),
                ScalingMode = App.Configuration.GetScalingMode(),
                LosslessColorspace = App.Configuration.GetLosslessColorspace(),
                EnabledCodecs = App.Configuration.GetEnabledCodecs()
            };
        }

        private static Proxy CreateProxy(PreSessionData endpoint)
        {
            var configuration = App.Configuration;
            switch (ConfigurationManagerExtension.GetProxyEnum(configuration))
            {
                case ProxyTypeEnum.None:
                    return ProxyFactory.NoProxy();
                case ProxyTypeEnum.Http:
                    return ProxyFactory.HttpProxy(configuration.ProxyHost, configuration.ProxyPort, configuration.ProxyUser, configuration.ProxyPassword);
                case ProxyTypeEnum.Socks5:
                    return ProxyFactory.Socks5Proxy(configuration.ProxyHost, configuration.ProxyPort, configuration.ProxyUser, configuration.ProxyPassword);
                case ProxyTypeEnum.NTLM:
                    return ProxyFactory.NTLMProxy(configuration.ProxyHost, configuration.ProxyPort, configuration.ProxyUser, configuration.ProxyPassword);
                default:
                    return configuration.EnableSystemProxy
                        ? ProxyFactory.SystemProxy(new Uri($"https://{endpoint.Host}:{endpoint.WebPort}"))
                        : ProxyFactory.NoProxy();
            }
        }

        private void OnConnectFailed(ConnectionFailureReason failureReason)
        {
            // An authentication failure while connecting is retried through a token re-mint only
            // when the client can reconnect, and only once per cycle, because _remintRequested
            // stays set until a connection opens. Every other case ends on the error dialog.
            if (failureReason == ConnectionFailureReason.AuthenticationFailed && !_remintRequested && AppStreamClientMetadataFactory.CanReconnect)
            {
                Log.Info("Authentication failed, re-minting the session's token");
                _remintRequested = true;
                PreSession.RemintCurrentSession();
                return;
            }

            ShowConnectionErrorAndGoHome();
        }

        private void ShowConnectionErrorAndGoHome()
        {
            new SingleButtonDialog
            {
                Title = AppStream.Properties.Resources.ConnectionErrorDialogTitle,
                Text = AppStream.Properties.Resources.ConnectionErrorDialogText,
                ButtonText = AppStream.Properties.Resources.ConnectionErrorDialogHomeButtonText,
                Owner = GetDialogOwner(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog();
            // The dialog is modal, so the home page comes back only after the user closes it.
            PreSession.RevertToHomePage();
        }

        private void StartSessionAuthentication()
        {
            var request = AppStreamClientMetadataFactory.StartStreamingRequest;
            var apiClient = new PhotonPortalApiClient(request.ApiEndpoint);

            // Health checks run only for a positive interval; zero or a negative value turns them
            // off.
            if (request.AuthHealthCheckTimerIntervalInMillis > 0)
            {
                SessionAuthHealthCheckUtils.InitHealthChecks(_session, apiClient, request.AuthHealthCheckTimerIntervalInMillis, this);
            }

            if (UserpoolSessionAuth.IsUserpoolInfoValid(request.UserPoolInfo))
            {
                UserpoolSessionAuth.InitUserpoolRefresh(apiClient, request.ApiEndpoint, request.UserPoolInfo, request.Region);
                // Raised only after the refresh has started, with the user pool's username.
                UserpoolEnabled?.Invoke(this, new UserpoolSessionAuth.UserpoolEnabledEventArgs { Username = request.UserPoolInfo.Username });
            }
        }

        private void UserpoolSessionAuth_RefreshFailed(object sender, UserpoolSessionAuth.UserPoolAuthRefreshFailedEventArgs e)
        {
            // The dialog is built and shown on the UI thread, owned like every other session
            // dialog.
            Dispatcher.InvokeAsync(() =>
            {
                new SingleButtonDialog
                {
                    Title = e.FailureTitle,
                    Text = e.FailureText,
                    ButtonText = e.ButtonText,
                    Owner = GetDialogOwner(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            });
        }

        private void Info_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the idle warning time is handled. The sender is cast to the
            // information component whose handler is attached in ConnectAsync.
            if (e.PropertyName == nameof(IInformationComponent.ClosureTimeIdleWarningUTC))
            {
                var info = (IInformationComponent)sender;
                Dispatcher.InvokeAsync(() => IdleDisconnectManager.GetInstance().HandleIdleWarningChanged(info, GetDialogOwner(), _session));
            }
        }

        // Raised on the thread that closed the connection; runs after the session has cleaned up.
        private void Connection_Disconnected(object sender, DisconnectEventArgs e)
        {
            // The sender is captured so that the dispatcher work unwires the connection that
            // closed, not whatever _currentConnection holds by then.
            var connection = (IDcvConnection)sender;
            Dispatcher.InvokeAsync(() => OnConnectionClosed(connection, e));
        }

        private void OnConnectionClosed(IDcvConnection connection, DisconnectEventArgs e)
        {
            Log.Info($"Connection closed: {e.DisconnectionReason}");
            connection.Disconnected -= Connection_Disconnected;
            connection.Info.PropertyChanged -= Info_PropertyChanged;
            // The field is cleared only if it still points to this connection, so a close from
            // another connection leaves the current one in place.
            if (_currentConnection == connection)
            {
                _currentConnection = null;
            }

            SessionAuthHealthCheckUtils.StopHealthCheckTimers();
            UserpoolSessionAuth.StopUserpoolRefresh();
            UxCleanup?.Invoke(this, new UxCleanupEventArgs());

            InSession.Visibility = Visibility.Collapsed;
            PreSession.Visibility = Visibility.Visible;

            // A close counts as requested when this app asked for it or the reason is
            // ClientRequested. The flag is reset in either case, ready for the next connection.
            bool requested = _disconnectRequested || e.DisconnectionReason == DisconnectionReason.ClientRequested;
            _disconnectRequested = false;
            // An unrequested authentication failure re-mints the token once when the client can
            // reconnect. If the client cannot reconnect, the error dialog is shown and the window
            // returns home. If a re-mint was already requested, the window goes straight to the
            // home page below.
            if (!requested && e.DisconnectionReason == DisconnectionReason.AuthenticationFailed && !_remintRequested)
            {
                if (!AppStreamClientMetadataFactory.CanReconnect)
                {
                    ShowConnectionErrorAndGoHome();
                    return;
                }
                Log.Info("Session authentication expired, re-minting the session's token");
                _remintRequested = true;
                PreSession.RemintCurrentSession();
                return;
            }

            // An unrequested lost connection quits the app when PromptReconnect is off, and
            // otherwise asks the user whether to reconnect.
            if (!requested && e.DisconnectionReason == DisconnectionReason.ConnectionLost)
            {
                if (!App.Configuration.PromptReconnect)
                {
                    Log.Info("Connection lost and reconnect prompt disabled, quitting");
                    Application.Current.Shutdown();
                    return;
                }
                PromptReconnect();
                return;
            }

            // Every other close, including requested ones, returns to the home page.
            PreSession.RevertToHomePage();
        }

        private void PromptReconnect()
        {
            if (!AppStreamClientMetadataFactory.CanReconnect)
            {
                ShowConnectionErrorAndGoHome();
                return;
            }

            var owner = GetDialogOwner();
            bool? reconnect = new SingleButtonDialog
            {
                Title = AppStream.Properties.Resources.ErrorCaption,
                Text = AppStream.Properties.Resources.NetworkInterruptionErrorMessage,
                ButtonText = AppStream.Properties.Resources.ReconnectButtonText,
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog();
            // Anything but an explicit true, such as closing the dialog, returns to the home page.
            if (reconnect != true)
            {
                PreSession.RevertToHomePage();
                return;
            }

            Log.Info("Reconnecting after a network interruption");
            var reconnectingDialog = new SingleButtonDialog
            {
                Title = AppStream.Properties.Resources.ReconnectSpinnerText,
                Text = AppStream.Properties.Resources.NetworkInterruptionReconnectingMessage,
                ButtonText = AppStream.Properties.Resources.ButtonTextOk,
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // The pre-session closes the dialog once the session is handed off again, or has failed.
            PreSession.SetReconnectingDialog(reconnectingDialog);
            // Show rather than ShowDialog, so that Reconnect runs while the dialog stays open.
            reconnectingDialog.Show();
            PreSession.Reconnect();
        }
    }
}
