/*
 * Drives a WPF control from the home page through sign-in and session launch until a streaming
 * endpoint is handed to whoever listens on PreSessioned or PreSessioned_WithExtendedEndpoints.
 * Three routes lead there: page script in the embedded CefSharp browser calls into objects bound
 * as as2NativeClient or as2NativeClientSeamless; the catalog window's InitSession launches a user
 * session over the portal API, polls while the instance is CREATING, and builds a
 * StartStreamingRequest; and a SAML landing URL runs a named-pipe exchange with an external
 * browser that ends in a connect click. The launch routes write the shared static
 * AppStreamClientMetadataFactory and portal metrics, and RevertToHomePage is the route back,
 * clearing that state, browser storage and cookies before the home view returns. UserControlState
 * is a dependency property, so handlers on background threads read and write it through the
 * dispatcher, and several of them act only in one state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;                          // UserControl
using System.Windows.Forms;
using log4net;
using Microsoft.Win32;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using AppStream;
using AppStream.Api;
using AppStream.Api.Http;
using AppStream.Api.Model;
using AppStream.Components;
using AppStream.Cef;
using AppStream.Cef.PortalEventArgs;
using AppStream.ExtensionSso;
using AppStream.Log;
using AppStream.Model;
using AppStream.NamedPipe;
using AppStream.Saml;
using AppStream.SessionManager;
using AppStream.Utils;
using CefSharp;
using ViewerApp.Seamless;
using ViewerApp.Utils;
using DcvWpf;                                           // switch-to-stream
using Application = System.Windows.Application;
using Timer = System.Timers.Timer;
using UriBuilder = System.UriBuilder;
using HttpUtility = System.Web.HttpUtility;
using Button = System.Windows.Controls.Button;
using TransportType = DcvWpf.TransportType;

namespace ViewerApp
{
    public partial class AppStreamPreSessionControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamPreSessionControl));
        /// <summary>
        /// Shared singleton: Presessioned_Handoff calls Init and GetCertificate on it when the
        /// directory has a certificate authority status, and ReturnToPreSession calls UnInit on
        /// every return home.
        /// </summary>
        private static readonly UserLogonCertificateManager UserLogonCertificateManager = UserLogonCertificateManager.Instance;
        /// <summary>
        /// Used only by LaunchIdpURLInSystemBrowser to read the OpenIdpUrlInSystemBrowser registry
        /// value.
        /// </summary>
        private static readonly AppStreamClientRegistryManager AppStreamClientRegistryManager = new AppStreamClientRegistryManager();

        /// <summary>
        /// Stored as a dependency property, so it may only be touched on the control's dispatcher
        /// thread; that is why the browser and timer callbacks below read it through
        /// Dispatcher.Invoke. No default metadata is given, so before the constructor sets it the
        /// value is default(State), which is Home.
        /// </summary>
        public static readonly DependencyProperty UserControlStateProperty = DependencyProperty.Register(
            "UserControlState", typeof(State), typeof(AppStreamPreSessionControl));

        private State UserControlState
        {
            get { return (State)GetValue(UserControlStateProperty); }
            set { SetValue(UserControlStateProperty, value); }
        }

        /// <summary>
        /// Set true while RevertToHomePage clears browser storage and false once the clear task
        /// ends; SetDisconnectingSpinnerVisibility marshals both writes because the clear's
        /// continuation can run on a pool thread.
        /// </summary>
        public static readonly DependencyProperty ShowDisconnectingSpinnerProperty = DependencyProperty.Register(
            "ShowDisconnectingSpinner", typeof(bool), typeof(AppStreamPreSessionControl));

        private bool ShowDisconnectingSpinner
        {
            get { return (bool)GetValue(ShowDisconnectingSpinnerProperty); }
            set { SetValue(ShowDisconnectingSpinnerProperty, value); }
        }

        /// <summary>
        /// Home is the access-URL page; the connect click sets ConnectingSpinner, a builder
        /// reconnect sets ReconnectingSpinner, and OnBrowserFrameLoadEnd moves either spinner to
        /// ChromiumBrowser once a frame loads with a non-zero status code. Start-streaming and
        /// redirect-home calls from page script are acted on only in ChromiumBrowser.
        /// </summary>
        internal enum State
        {
            Home,
            ConnectingSpinner,
            ChromiumBrowser,
            ReconnectingSpinner
        }

        /// <summary>
        /// Captured from the main window on the connect click, restored by ReturnToPreSession and
        /// handed to the catalog window in StartCatalog. It is never reset, so the last capture is
        /// reused; it stays null if the control had no window at click time, and then nothing is
        /// restored.
        /// </summary>
        private WindowBounds _mainPageWindowBounds;
        /// <summary>
        /// Fetched and subscribed on the first StartCatalog call only and kept from then on; the
        /// launch, polling and error methods below dereference it, so they depend on StartCatalog
        /// having run first.
        /// </summary>
        private AppLauncher _appLauncher;
        /// <summary>
        /// Kept so the next connect click can close a session-expired dialog that is still open.
        /// </summary>
        private SessionExpiredDialog _sessionExpiredDialog;
        /// <summary>
        /// Supplied from outside through SetReconnectingDialog. While it is set, the progress bar
        /// runs without details, and the launch outcomes below close and clear it through
        /// DismissReconnectingDialog.
        /// </summary>
        private SingleButtonDialog _reconnectingDialog;
        /// <summary>
        /// The load-error dialog now on screen, or null; OnLoadError and CloseConnectionErrorDialog
        /// use it so at most one such dialog stays open.
        /// </summary>
        private ConnectionErrorDialog _connectionErrorDialog;
        // Last launch args received from AppLauncher, cached so that a mid-session context token
        // refresh can re-mint an authToken while preserving the original launch context
        // (seamless flag, app click timestamp, app ID, reconnect-ness, region, etc.).
        private AppLauncher.InitSessionEventArgs _lastInitSessionArgs;

        /// <summary>
        /// The protocol string that means WebSocket: a preferred protocol equal to it skips QUIC,
        /// it is written into the metadata on a QUIC fallback, and probe results reported as
        /// WEBSOCKET are matched against list entries whose transport is this value.
        /// </summary>
        private const string DEFAULT_TRANSPORT_PROTOCOL = "TCP";
        /// <summary>
        /// The total number of reachability checks, not extra tries after a first: with 2, an
        /// unreachable endpoint costs two checks of up to 10000 ms each before WebSocket is chosen.
        /// </summary>
        private const uint QUIC_ENDPOINT_RETRIES = 2;
        /// <summary>
        /// Polling state for one on-demand launch, written by InitSessionPolling and read by
        /// PollSession on timer threads; these are instance fields, so a new launch overwrites the
        /// values of any earlier one.
        /// </summary>
        private int MaxPolls;
        private int CurrentOnDemandPolls;
        /// <summary>
        /// Starts at the service's approximate wait time and drops by one each second through
        /// PollingCountdown; PollSession stops polling once it is 1 or less, and
        /// GetNextRetryIntervalInMillis caps the next wait at it.
        /// </summary>
        private long RemainingPollingTimeSeconds;
        private Timer PollingCountdown;

        /// <summary>
        /// Static, so every instance shares the value last copied from configuration in a
        /// constructor; while it is false IsQuicStreamingAvailable returns false and QUIC is never
        /// probed on the single-endpoint path.
        /// </summary>
        public static bool QuicTransportEnabled;
            
        /// <summary>
        /// When true, the app shuts down when returning to the pre-session state
        /// instead of showing the main page.
        /// </summary>
        public bool QuitAppOnReturnToPreSession;

        /// <summary>
        /// PreSessioned carries one endpoint from the single-endpoint path or from any
        /// extended-endpoint failure; the list event carries every usable extended endpoint. Both
        /// are raised from pool threads, so subscribers must marshal their own UI work.
        /// </summary>
        public event Action<PreSessionData> PreSessioned;
        public event Action<List<PreSessionData>> PreSessioned_WithExtendedEndpoints;
        /// <summary>
        /// Raised first thing in RevertToHomePage, before storage is cleared or the state returns
        /// to Home.
        /// </summary>
        public event Action ReturningToHome;
        /// <summary>
        /// Messages gathered during pre-session, such as the seamless-unsupported notice;
        /// ReturnToPreSession clears the list on every return home.
        /// </summary>
        public List<string> PreSessionErrors { get; set; }        
        /// <summary>
        /// Timeout in milliseconds for each QUIC reachability check in IsQuicEndpointReachable.
        /// </summary>
        private const int transportAvailabilityCheckTimeout = 10000;
        /// <summary>
        /// Named groups split an ARN on colons; the resource part after the type may follow a colon
        /// or a slash and is optional. parseStackEntityFromArn reads only accountId and
        /// resourceName.
        /// </summary>
        private const string stackArnRegExPattern = @"arn:(?<partition>[^:]+):(?<service>[^:]+):(?<region>[^:]*):(?<accountId>\d*):(?<resourceType>[^:/]+)(?:[:/](?<resourceName>.+))?";
        /// <summary>
        /// Default probe timeout in milliseconds, used by ProbeEndpoints when the request holds no
        /// positive NativeClientProbeTimeout and by Presessioned_Handoff when the catalog request
        /// has none.
        /// </summary>
        private const int endpointReachabilityCheckTimeout = 5000;
        /// <summary>
        /// Passed to the QUIC reachability check so the endpoint's certificate is checked as part
        /// of deciding reachability.
        /// </summary>
        private const bool checkCertificateForQuicEndpoint = true;
        // Time we wait for the Extension SSO relay to connect before treating the extension as absent and falling back to today's flow.
        private const int ExtensionSsoT1Milliseconds = 5000;
        // Set when the extension handoff failed before the sign-in page started loading; reset on every extension SSO attempt.
        private bool _extensionSsoHandoffFailed;
        /// <summary>
        /// Holds the reason when the handoff failed after the sign-in page began loading; a
        /// non-null value turns a Connected outcome's metric into HandoffFailedAfterNavigation
        /// instead of Completed. InitializeEucSamlFlowAsync resets it together with the flag above
        /// on each extension attempt.
        /// </summary>
        private string _extensionSsoHandoffFailedAfterNavigation;

        /// <summary>
        /// Handlers are attached after InitializeComponent because Browser is created by it. The
        /// LoadError handler is later detached and reattached around storage clearing in
        /// RevertToHomePage; the SessionExpired subscription is not removed anywhere in this class.
        /// </summary>
        public AppStreamPreSessionControl()
        {
            UserControlState = State.Home;
            ShowDisconnectingSpinner = false;
            QuicTransportEnabled = App.Configuration.EnableQuicTransport;
            InitializeComponent();
            Browser.RequestHandler    = new RequestHandler();      // let us decide on navigations
            Browser.LifeSpanHandler   = new LifespanHandler();      // real pop-ups
            Browser.MenuHandler       = new ContextMenuHandler();  // Re-enable user's ability to open child window (pop-up)
            Browser.LoadError        += OnLoadError;   // observe, but keep serving

            // FrameLoadEnd drives the spinner-to-browser switch, and ResolveObject builds the
            // script-bound objects only when page script first asks for them by name.
            Browser.FrameLoadEnd     += OnBrowserFrameLoadEnd;
            Browser.JavascriptObjectRepository.ResolveObject += ResolveNativeClientBrowserCommunicationDao;
            PreSessionErrors = new List<string>();
            WindowsSession.SessionExpired += ShowSessionExpiredDialog;
        }

        /// <summary>
        /// Each known name gets its own NativeClientBrowserCommunicationDao wired to different
        /// events: as2NativeClient to start streaming and to go home, as2NativeClientSeamless to
        /// start the catalog. Any other name is only logged and left unregistered, and a repeated
        /// request for a known name builds and registers a fresh instance.
        /// </summary>
        private void ResolveNativeClientBrowserCommunicationDao(object sender, CefSharp.Event.JavascriptBindingEventArgs e)
        {
            Log.Info("Received resolve request for object: " + e.ObjectName);
            var repository = e.ObjectRepository;
            
            if (e.ObjectName == "as2NativeClient")
            {
                Log.Info("Setting up as2NativeClient");
                var nativeClientBrowserCommunicationDao = new NativeClientBrowserCommunicationDao(Browser);
                nativeClientBrowserCommunicationDao.StartStreamingEvent += OnStartStreamingEvent;
                nativeClientBrowserCommunicationDao.RedirectToHomeEvent += RedirectToHome;
                repository.Register("as2NativeClient", nativeClientBrowserCommunicationDao,
                    CefSharp.BindingOptions.DefaultBinder);
            }

            if (e.ObjectName == "as2NativeClientSeamless")
            {
                Log.Info("Setting up as2NativeClientSeamless");
                var nativeClientBrowserCommunicationDao = new NativeClientBrowserCommunicationDao(Browser);
                nativeClientBrowserCommunicationDao.StartCatalogEvent += StartCatalog;
                repository.Register("as2NativeClientSeamless", nativeClientBrowserCommunicationDao,
                    CefSharp.BindingOptions.DefaultBinder);
            }
        }

        /// <summary>
        /// Logs every load error, then decides on the dispatcher whether to ask the user.
        /// InvokeAsync queues that work rather than blocking the browser's callback thread while a
        /// modal dialog is open. The error is dropped on the home page, for an aborted load once
        /// the page is showing, and when the failed URL differs from the browser's current address,
        /// so only a failure of the main address reaches the dialog.
        /// </summary>
        private void OnLoadError(object sender, CefSharp.LoadErrorEventArgs e)
        {
            string logMessage;

            // Check if the error contains the word authenticate with query parameters, replace the parameters with [REDACTED]
            if (e.ErrorText.Contains("authenticate?parameters="))
            {
                // Everything from the parameters value to the end of the line is replaced:
                // "…/authenticate?parameters=abc&x=1" is logged as
                // "…/authenticate?parameters=[REDACTED]". Because .* stops at a line break, any
                // text on later lines of the error stays as it is.
                var redactedErrorText = Regex.Replace(e.ErrorText, @"(authenticate\?parameters=).*", "$1[REDACTED]");
                logMessage = "OnLoadError triggered. ErrorText: " + redactedErrorText + ".";
            }
            else
            {
                logMessage = "OnLoadError triggered. ErrorText: " + e.ErrorText + ".";
            }

            Log.Warn(logMessage);
            this.Dispatcher.InvokeAsync(() =>
            {
                // The state is read when the queued work runs, not when the error arrived, so an
                // error that lands just before a return home is also dropped.
                if (UserControlState == State.Home)
                {
                    return;
                }

                if (UserControlState == State.ChromiumBrowser && e.ErrorCode == CefSharp.CefErrorCode.Aborted)
                {
                    Log.Warn("AppStreamPreSessionControl.OnLoadError - failing silently because Aborted error code is received from browser");
                    return;
                }

                // A null FailedUrl skips this filter and goes on to the dialog.
                if (e?.FailedUrl != null && !e.FailedUrl.EqualsTrimSlash(Browser.Address))
                {
                    Log.Warn("AppStreamPreSessionControl.OnLoadError - failing silently because the failed url is not the expected browser address");
                    return;
                }

                // A new load error replaces whatever error dialog a prior attempt left open,
                // so a single logical failure never produces a stack of dialogs the user has
                // to dismiss individually.
                CloseConnectionErrorDialog();

                // The field is set before ShowDialog so that another error arriving while this
                // dialog is open can close it through CloseConnectionErrorDialog.
                var dialog = new ConnectionErrorDialog
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                _connectionErrorDialog = dialog;

                // Without a hosting window the dialog is shown unowned and CenterOwner has nothing
                // to center on.
                var owner = Window.GetWindow(this);
                if (owner != null)
                {
                    dialog.Owner = owner;
                }
                // In the ChromiumBrowser state neither branch runs, so the dialog keeps the title
                // and text it was created with.
                if (UserControlState == State.ConnectingSpinner)
                {
                    dialog.Title = AppStream.Properties.Resources.ConnectionErrorDialogTitle;
                    dialog.Text = AppStream.Properties.Resources.ConnectionErrorDialogText;
                }
                else if (UserControlState == State.ReconnectingSpinner)
                {
                    dialog.Title = AppStream.Properties.Resources.ReconnectionErrorDialogTitle;
                    dialog.Text = AppStream.Properties.Resources.ReconnectionErrorDialogText;
                }
                
                // ShowDialog runs a nested message loop, so more queued dispatcher work, including
                // another OnLoadError, can run before it returns; that is why the field is
                // compared before it is cleared.
                var dialogResult = dialog.ShowDialog();
                // Only clear the tracked reference if it still points at this dialog,
                // so a superseding error's dialog isn't orphaned by a stale teardown.
                if (ReferenceEquals(_connectionErrorDialog, dialog))
                {
                    _connectionErrorDialog = null;
                }

                // A true result reloads the current address. A false result returns home only when
                // the user closed the dialog; one closed through CloseConnectionErrorDialog
                // reports ClosedProgrammatically, so a superseding error or a successful connect
                // does not also send the user home.
                if (dialogResult.GetValueOrDefault())
                {
                    Browser.Reload();
                }
                else if (!dialog.ClosedProgrammatically)
                {
                    RevertToHomePage();
                }
            });
        }

        /// <summary>
        /// Closes the tracked ConnectionErrorDialog if any.
        /// </summary>
        public void CloseConnectionErrorDialog()
        {
            // The field is cleared before closing, so the OnLoadError that owns this dialog sees a
            // different reference after ShowDialog returns and leaves any newer dialog tracked.
            // With nothing open the call does nothing, and an exception from closing is logged,
            // not rethrown.
            var dialog = _connectionErrorDialog;
            if (dialog is null)
            {
                return;
            }
            _connectionErrorDialog = null;
            try
            {
                dialog.CloseProgrammatically();
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to close ConnectionErrorDialog on connect-success hide.", ex);
            }
        }

        /// <summary>
        /// Runs for every frame, with Invoke blocking the browser's callback thread until the check
        /// has run on the dispatcher. A frame with status code 0 leaves a spinner up; any other
        /// code, an error code such as 404 included, switches a connecting or reconnecting spinner
        /// to the browser view, and other states are left alone.
        /// </summary>
        private void OnBrowserFrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (e.HttpStatusCode != 0)
                {
                    if (UserControlState == State.ConnectingSpinner || UserControlState == State.ReconnectingSpinner)
                    {
                        UserControlState = State.ChromiumBrowser;
                    }
                }
            });
        }
        
        /// <summary>
        /// Called from page script through as2NativeClient. The state is read through Invoke
        /// because the dependency property belongs to the UI thread; outside ChromiumBrowser the
        /// call is only logged. Pop-up windows are closed right after RevertToHomePage starts,
        /// while its storage clear is still running.
        /// </summary>
        private void RedirectToHome(object sender, RedirectToHomeEventArgs e)
        {
            if (!this.Dispatcher.Invoke(() => UserControlState).Equals(State.ChromiumBrowser))
            {
                Log.Warn("RedirectToHome event called when state is not authenticating.");
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    RevertToHomePage();
                    OpenBrowserWindowTracker.CloseAll();
                });
            }
        }

        /// <summary>
        /// The seamless choice is stored before the page loads, Browser.Address starts loading the
        /// access URL, and LaunchIdpURLInSystemBrowser may shut the application down before the
        /// spinner is ever shown. An open session-expired dialog is closed, and the window's
        /// position, size and state are saved for ReturnToPreSession and StartCatalog.
        /// </summary>
        private void MainPage_OnOnConnectButtonClick(bool isSeamless)
        {
            App.Configuration.SeamlessWindows = isSeamless;
            Browser.Address = MainPage.AccessUrl;
            LaunchIdpURLInSystemBrowser();
            UserControlState = State.ConnectingSpinner;
            _sessionExpiredDialog?.Close();
            var window = Window.GetWindow(this);
            if (window != null)
            {
                _mainPageWindowBounds = new WindowBounds()
                {
                    Rect = new Rect(window.Left, window.Top, window.Width, window.Height),
                    State = window.WindowState
                };
            }
        }

        /// <summary>
        /// Hands the access URL to the shell and shuts this application down, but only when
        /// AppStreamUtils rejects the URL's domain and the registry value OpenIdpUrlInSystemBrowser
        /// parses as true; bool.TryParse ignores case, so "True" and "true" both count. With no key
        /// or no value the chain yields null, TryParse fails, and the in-app browser flow goes on.
        /// </summary>
        private void LaunchIdpURLInSystemBrowser()
        {
            using RegistryKey appStreamRegistryKey = AppStreamClientRegistryManager.OpenAppStreamClientLocalMachineSubkey();
            bool openIdpUrlRegistryEntryValue;

            if (!AppStreamUtils.IsValidAppStreamDomain(MainPage.AccessUrl) &&
                bool.TryParse(appStreamRegistryKey?.GetValue("OpenIdpUrlInSystemBrowser")?.ToString(), out openIdpUrlRegistryEntryValue) &&
                openIdpUrlRegistryEntryValue)
            {
                var psi = new ProcessStartInfo()
                {
                    FileName = MainPage.AccessUrl.ToString(),
                    UseShellExecute = true
                };

                // UseShellExecute lets the shell open the URL with the system's default handler
                // for it.
                Process.Start(psi);
                System.Windows.Application.Current.Shutdown();
            }
        }
        

        /// <summary>
        /// Runs on the thread that calls into the bound as2NativeClient object, not the UI thread,
        /// hence the Invoke calls. It checks the request, records it in
        /// AppStreamClientMetadataFactory, starts catalog and metrics work, then publishes the
        /// endpoint. Each early exit returns home except the wrong-state one, which only logs.
        /// </summary>
        private void OnStartStreamingEvent(object sender, StartStreamingEventArgs e)
        {
            // The log line tolerates a null argument; the null check proper comes after the state
            // check.
            Log.Info(e?.StartStreamingRequest?.ToLoggableString());

            if (!this.Dispatcher.Invoke(() => UserControlState).Equals(State.ChromiumBrowser))
            {
                Log.Warn("StartStreaming event called when state is not authenticating.");
                return;
            }

            if (e == null)
            {
                Log.Warn("Received null StartStreamingEventArgs.");
                RevertToHomePage();
                return;
            }

            // If desired by the user to use seamless mode, and the user is accessing a classic fleet,
            // reset seamless mode to false and inform the user that seamless is unsupported.
            if (App.Configuration.SeamlessWindows)
            {
                // The notice added to PreSessionErrors stays until the next return home, and the
                // error line below is written only when the request is neither an image builder
                // nor an app block builder.
                Log.Info("Seamless was enabled but session is not supported. Defaulting to classic view");
                App.Configuration.SeamlessWindows = false;
                PreSessionErrors.Add(AppStream.Properties.Resources.SeamlessUnsupportedText);

                // log if it was a bad access url
                if (!e.StartStreamingRequest.IsImageBuilder && !e.StartStreamingRequest.IsAppBlockBuilder)
                {
                    Log.Error("Fleet was defaulted to Classic mode");
                }
            }
            
            Log.Info("StartStreamingEvent sessionId: " + e.StartStreamingRequest.SessionId);
            Log.Info("StartStreamingEvent DCV version: " + e.StartStreamingRequest.DcvVersion);
            Log.Info("StartStreamingEvent region: " + e.StartStreamingRequest.Region);
            // The region is saved before the version check, so it is kept even when the session is
            // then refused.
            StoreRegionToUserPreferences(e.StartStreamingRequest.Region);
            
            // The dialog and RevertToHomePage run in one Invoke, so the return home starts only
            // after the user dismisses the modal dialog.
            if (!AppStreamUtils.IsDcvVersionSupported(e.StartStreamingRequest.DcvVersion))
            {
                Log.Info("Agent not supported. Showing dialog and returning to main window");
                this.Dispatcher.Invoke(() =>
                {
                    CreateUnsupportedDcvVersionDialog().ShowDialog();
                    RevertToHomePage();
                });

                return;
            }

            //retrieve the KAMS and ApiEndpoint cookies and save them in the AppStreamClientMetadataFactory
            if (!AppStreamBrowserUtils.RevisitAuthCookies(e.StartStreamingRequest))
            {
                Log.Error("Unable to collect browser authentication cookies.");
                RevertToHomePage();
                return;
            }

            // These static values are what ClearAppStreamClientMetadata later resets.
            // TransportType records the requested protocol here, and GetTransportType overwrites
            // it with TCP if QUIC turns out to be unreachable.
            AppStreamClientMetadataFactory.StartStreamingRequest = e.StartStreamingRequest;
            AppStreamClientMetadataFactory.SignedIn = true;
            AppStreamClientMetadataFactory.TransportType = e.StartStreamingRequest.TransportType;

            // Only app block builder sessions change the metrics client mode here; other requests
            // keep whatever mode was set before.
            if (AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder)
            {
                AppStreamMetricHandler.SetClientMode(Constants.ClientMode.AppBlockBuilder);
            }

            // The catalog is disposed and fetched again on a pool thread; nothing waits for that
            // task, so the streaming handoff below does not depend on it finishing.
            _ = Task.Run(() =>
            {
                AppCatalog.GetInstance().Dispose();
                AppCatalog.GetInstance().GetCatalog();
            });
            
            // Both metric set-ups take the request just stored; InitPortalMetrics also starts the
            // click-to-first-frame timer when the request has a click time.
            BusinessMetrics.Instance.Init(AppStreamClientMetadataFactory.StartStreamingRequest);
            InitPortalMetrics(e.StartStreamingRequest);

            // Extended endpoints are used only when the list is non-empty and the request opts in
            // through UseExtendedEndpoints; HandleExtendedEndpoints returns at once and raises one
            // of the events later from a pool thread.
            if (e.StartStreamingRequest.ExtendedDcvEndpoints != null && e.StartStreamingRequest.ExtendedDcvEndpoints.Count > 0 && e.StartStreamingRequest.UseExtendedEndpoints)
            {
                HandleExtendedEndpoints(e.StartStreamingRequest.ExtendedDcvEndpoints, 
                    e.StartStreamingRequest.GatewayEndpoint, 
                    e.StartStreamingRequest.TransportType, 
                    e.StartStreamingRequest.SessionId, 
                    e.StartStreamingRequest.QuicEndpoint);
            }
            else
            {
                // Fall back to existing single endpoint use
                var transportType = GetTransportType(e.StartStreamingRequest.TransportType, e.StartStreamingRequest.QuicEndpoint);
                // GetTransportType can block this thread through up to two reachability checks
                // before ParseEndpoint runs; PreSessioned is then raised on a pool thread rather
                // than on the script-binding thread.
                var preSessionData = ParseEndpoint(e.StartStreamingRequest.GatewayEndpoint, transportType, e.StartStreamingRequest.QuicEndpoint);
                _ = System.Threading.Tasks.Task.Run(() => 
                {
                    PreSessioned?.Invoke(preSessionData);
                });
            }

            // Close browser windows once AppStream Image/AppBlock Builder streaming successfully to reduce the risk of admin's sensitive information being exposed
            this.Dispatcher.Invoke(() =>
            {
                // Blanking the address unloads the sign-in page once streaming has been handed
                // off; a failure here is logged so it cannot undo the launch already published.
                try
                {
                    OpenBrowserWindowTracker.CloseAll();
                    Browser.Address = "about:blank";
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to close open browser windows on Image/AppBlock builder streaming start.", ex);
                }
            });
        }

        /// <summary>
        /// Failures from the preference store are logged and swallowed, so a storage problem does
        /// not stop a launch; the region is stored as given, null included.
        /// </summary>
        private void StoreRegionToUserPreferences(string region)
        {
            try
            {
                Log.Info("Storing region: " + region + " to user preferences");
                UserPreferenceStore.Instance.Put(Constants.LastAccessedRegion, region);
            }
            catch (Exception e)
            {
                Log.Error("Failed to store lastAccessedRegion due to: ", e);
            }
        }

        private PreSessionData ParseEndpoint(string endpoint, TransportType transportType, string quicEndpoint, IpVersion ipVersion = IpVersion.V6)
        {
            var data = new PreSessionData();

            // The Uri constructors below throw on a URL that cannot be parsed, and nothing in this
            // method catches that.
            string hostURL = transportType == TransportType.QUIC ? quicEndpoint : endpoint;
            var uri = new Uri(endpoint);
            var hostUri = new Uri(hostURL);
            data.Host = hostUri.Host;
            data.Port = (uint)hostUri.Port;
            data.StartSeamless = App.Configuration.SeamlessWindows;
            data.transport = transportType;
            data.WebUrlPath = GenerateWebUrl(uri);
            string extensionUrl = GenerateWebUrl(hostUri);
            data.ExtensionData = Convert.ToBase64String(Encoding.UTF8.GetBytes(extensionUrl));
            data.WebPort = (uint)new Uri(endpoint).Port;
            data.IpVersion = ipVersion;

            try
            {
                // Query values come from the host URL, so on QUIC the session id and token are
                // read from the QUIC URL. Any exception while reading them is swallowed and leaves
                // SessionID and AuthToken unset.
                NameValueCollection queryParams = HttpUtility.ParseQueryString(hostUri.Query);
                if (queryParams.Get("SessionId") != null)
                {
                    data.SessionID = queryParams["SessionId"];
                }
                if (queryParams.Get("PhotonAuthToken") != null)
                {
                    // Remove(0, 1) strips the leading "?", so AuthToken holds every query
                    // parameter, not just the token value.
                    data.AuthToken = hostUri.Query.Remove(0, 1);
                }
            }
            catch (Exception)
            {
            }
            
            return data;
        }

        /// <summary>
        /// Removes the last "/ws" and then trims slashes at both ends: "/a/b/ws/" becomes "a/b",
        /// "/ws" becomes "", and "/a/b" stays "a/b".
        /// </summary>
        private string GenerateWebUrl(Uri uri)
        {
            var data = uri.AbsolutePath;
            var index = data.LastIndexOf("/ws", StringComparison.Ordinal);
            if (index >= 0)
            {
                data = data.Remove(index, 3);
            }

            data = data.Trim('/');
            return data;
        }

        /// <summary>
        /// The dialog set here is closed by the next launch outcome, and while it is set the
        /// progress bar runs without details.
        /// </summary>
        public void SetReconnectingDialog(SingleButtonDialog dialog)
        {
            _reconnectingDialog = dialog;
        }

        /// <summary>
        /// Launch paths call this from pool and timer threads, so the close runs through Invoke on
        /// the UI thread; with no dialog set only the field is cleared.
        /// </summary>
        private void DismissReconnectingDialog()
        {
            this.Dispatcher.Invoke(() =>
            {
                _reconnectingDialog?.Close();
                _reconnectingDialog = null;
            });
        }

        /// <summary>
        /// Image builder and app block builder sessions reconnect by loading ReconnectEndpoint in
        /// the browser behind the reconnecting spinner, after which OnBrowserFrameLoadEnd and
        /// OnLoadError take over. Every other session replays the stored catalog request as a
        /// reconnect with a fresh click time, so Presessioned_Handoff leaves ApplicationId null.
        /// </summary>
        public void Reconnect()
        {
            var streamingRequest = AppStreamClientMetadataFactory.StartStreamingRequest;
            var isFleetBasedStream = streamingRequest?.IsImageBuilder == true || 
                streamingRequest?.IsAppBlockBuilder == true;
            if (isFleetBasedStream)
            {
                // A null stored request makes isFleetBasedStream false, so this branch is only
                // taken with a request present.
                Browser.Load(streamingRequest?.ReconnectEndpoint);
                UserControlState = State.ReconnectingSpinner;
                return;
            }

            Log.Info("Reconnecting with native catalog");
            AppLauncher_InitSession(this, new AppLauncher.InitSessionEventArgs
            {
                StartCatalogRequest = AppStreamClientMetadataFactory.StartCatalogRequest,
                AppClickTimeUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                IsReconnect = true
            });
        }

        /// <summary>
        /// Re-mints an authToken for the current session by replaying the last launch args,
        /// preserving the original launch context (seamless flag, app click timestamp, app ID,
        /// reconnect-ness, region, etc.). Falls back to <see cref="Reconnect"/> if there are
        /// no prior launch args to replay.
        /// </summary>
        public void RemintCurrentSession()
        {
            // RevertToHomePage clears this field, so a remint after a return home falls back to
            // Reconnect. The same args object is replayed and stored again, and IsOnDemand on it
            // is recomputed by the new launch.
            var lastArgs = _lastInitSessionArgs;
            if (lastArgs == null)
            {
                Log.Warn("RemintCurrentSession: no prior launch args; falling back to Reconnect().");
                Reconnect();
                return;
            }
            Log.Info($"RemintCurrentSession: re-minting authToken preserving original launch context (IsReconnect={lastArgs.IsReconnect}).");
            AppLauncher_InitSession(this, lastArgs);
        }

        /// <summary>
        /// A URL that cannot be parsed throws here, which GetTransportType catches as a fallback to
        /// WebSocket. The check passes the URL's path as WebUrlPath, the configured ALPN versions,
        /// a 10000 ms timeout and certificate checking.
        /// </summary>
        public bool IsQuicEndpointReachable(string quicEndpoint)
        {
            var uri = new Uri(quicEndpoint);
            Log.Info("Checking if QUIC endpoint is reachable " + quicEndpoint);
            return viewer.Client.IsServerReachable(new viewer.Endpoint()
            {
                Host = uri.Host,
                Port = (uint)uri.Port,
                WebUrlPath = uri.AbsolutePath
            }, viewer.TransportType.QUIC, App.Configuration.EnabledQuicAlpnVersions, transportAvailabilityCheckTimeout, checkCertificateForQuicEndpoint);
        }

        /// <summary>
        /// Returns QUIC only when IsQuicStreamingAvailable agrees and a reachability check succeeds
        /// within QUIC_ENDPOINT_RETRIES tries: success on the first check emits QuicRetries 0, on
        /// the second 1. The fallback metric is emitted only by calls that get past the
        /// availability check, as 0 on success and 1 on fallback or exception.
        /// </summary>
        public TransportType GetTransportType(string preferredProtocol, string quicEndpoint)
        {
            if (!IsQuicStreamingAvailable(preferredProtocol, quicEndpoint))
            {
                return TransportType.WEBSOCKET;
            }

            var retries = 0;
            bool isFallback = false;
            
            try
            {
                while (retries < QUIC_ENDPOINT_RETRIES)
                {
                    if (IsQuicEndpointReachable(quicEndpoint))
                    {
                        // The configuration records QUIC only on success; on fallback the metadata
                        // protocol is forced to TCP instead.
                        App.Configuration.Transport = "quic";
                        EmitQuicRetryMetric(retries);
                        return TransportType.QUIC;
                    }

                    retries++;
                }

                Log.Warn($"Unable to connect to endpoint {quicEndpoint} after {QUIC_ENDPOINT_RETRIES} retries");
                isFallback = true;
                AppStreamClientMetadataFactory.TransportType = DEFAULT_TRANSPORT_PROTOCOL;
                return TransportType.WEBSOCKET;
            }
            catch (Exception e) 
            {
                Log.Error("Error while retrieving transport type, falling back", e);
                isFallback = true;
                AppStreamClientMetadataFactory.TransportType = DEFAULT_TRANSPORT_PROTOCOL;
                return TransportType.WEBSOCKET;
            }
            finally
            {
                EmitTransportFallbackMetric(isFallback);
            }
        }

        /// <summary>
        /// The comparison with "TCP" is ordinal and case-sensitive, so only that exact string turns
        /// QUIC off here; "QUIC" with a non-null endpoint and the switch on returns true.
        /// </summary>
        public bool IsQuicStreamingAvailable(string preferredProtocol, string quicEndpoint)
        {
            if (preferredProtocol == null || quicEndpoint == null)
            {
                Log.Warn("Unable to retrieve quic endpoint details, defaulting to websocket (TCP)");
                return false;
            }
            
            if (preferredProtocol.Equals(DEFAULT_TRANSPORT_PROTOCOL) || !QuicTransportEnabled)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Emits an ExtensionSso latency timer to CloudWatch if a value is available.
        /// Failures are logged and swallowed.
        /// </summary>
        private static void EmitExtensionSsoTime(string metricName, long? milliseconds)
        {
            if (!milliseconds.HasValue) return;
            try
            {
                // Only the exception's type name is logged, not its message.
                AppStreamMetricHandler.EmitTime(metricName, milliseconds.Value, StandardUnit.Milliseconds);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to emit {metricName} ({e.GetType().Name}).");
            }
        }

        /// <summary>
        /// Emits an ExtensionSso outcome counter to CloudWatch. Failures are logged
        /// and swallowed.
        /// </summary>
        private static void EmitExtensionSsoMetric(string metricName, string reason)
        {
            try
            {
                // A null reason emits the count with no dimensions; otherwise it carries one
                // Reason dimension, e.g. reason "handoff_error" gives Reason=handoff_error.
                var dims = reason == null
                    ? null
                    : new System.Collections.Generic.List<Dimension> { new Dimension { Name = "Reason", Value = reason } };
                AppStreamMetricHandler.EmitCount(metricName, 1, dims);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to emit {metricName} ({e.GetType().Name}).");
            }
        }

        /// <summary>
        /// Shows the main window.
        /// </summary>
        private void ShowMainWindow()
        {
            try
            {
                // GetWindow returns null while the control is not hosted in a window, and then
                // nothing is shown.
                var window = Window.GetWindow(this);

                if (window != null)
                {
                    Log.Debug("Showing Main Window");

                    window.Show();
                }
            }
            catch (Exception e)
            {
                Log.Error("An error occurred while attempting to show the main window.", e);
            }
        }

        /// <summary>
        /// Brings the main window to the foreground.
        /// </summary>
        private void ActivateMainWindow()
        {
            try
            {
                var window = Window.GetWindow(this);

                if (window != null)
                {
                    Log.Debug("Attempts to bring the main window to the foreground");

                    window.Activate();
                }
            }
            catch (Exception e)
            {
                Log.Error("An error occurred while attempting to bring the main window to the foreground.", e);
            }
        }

        /// <summary>
        /// Handles the message from the regular SAML named pipe. SendKeys sends Ctrl+F4 to
        /// whichever window has keyboard focus at that moment. An exception from either step stops
        /// the launch and is logged at info level.
        /// </summary>
        private void OnMessageReceived(string message)
        {
            try
            {
                // Send Ctrl+F4 command to close the browser vis sendkeys
                SendKeys.SendWait("^{F4}");
                StartEucSamlStreaming(message);
            }
            catch (Exception e)
            {
                Log.Info("Failed to start EUC Saml Streaming session with exception: " + e);
            }
        }

        /// <summary>
        /// Handles a named-pipe result from the Extension SSO result page by running the
        /// shared handoff and recording how a failed handoff ended.
        /// </summary>
        private void OnExtensionSsoResult(string resultUrl)
        {
            // Snapshot the address so a navigation started by the handoff can be detected.
            var addressBefore = Browser?.Address;

            // TryHandOff gets a callback that reports whether the browser address has changed
            // since the snapshot, and its failedWithinHandoff output picks which flag is set.
            // InitializeEucSamlFlowAsync reads these flags after RunExtensionSsoAsync returns, so
            // they affect the outcome only if this handler has run by then.
            if (!ExtensionSsoHandoff.TryHandOff(SamlSessionManager.GetInstance(), resultUrl,
                StartEucSamlStreaming,
                () => !string.Equals(Browser?.Address, addressBefore, StringComparison.Ordinal),
                out var reason, out var failedWithinHandoff))
            {
                if (failedWithinHandoff)
                {
                    // The sign-in page already started loading; do not fall back.
                    _extensionSsoHandoffFailedAfterNavigation = reason;
                    Log.Error($"Failed to start EUC Saml Streaming session ({reason}) after the sign-in page started loading; not falling back.");
                }
                else
                {
                    // Failure before the handoff navigated; the caller falls back to today's flow.
                    _extensionSsoHandoffFailed = true;
                    Log.Error($"Failed to start EUC Saml Streaming session ({reason}); falling back to today's flow.");
                }
            }
        }

        /// <summary>
        /// Completes the EUC SAML flow: adds the PKCE code verifier and session id to the
        /// result URL and starts the streaming connection with it.
        /// </summary>
        /// <param name="resultUrl">The URL result from the authentication process.</param>
        private void StartEucSamlStreaming(string resultUrl)
        {
            // The main window is shown first so the connect click below happens on a visible
            // window. The verifier and session id are read from the current SAML session before
            // ClearSession is called, and the rebuilt URL goes through the same connect path as a
            // URL typed on the home page.
            ShowMainWindow();
            var samlSessionManager = SamlSessionManager.GetInstance();

            // Replace the code_verifier value to allow the backend to complete the PKCE flow
            var uriBuilder = new UriBuilder(resultUrl);
            // Existing pkceCodeVerifier and sessionid values in the result URL are overwritten;
            // every other parameter is kept.
            var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);
            queryParams["pkceCodeVerifier"] = samlSessionManager.CurrentSession.PkceCodeVerifier;
            queryParams["sessionid"] = samlSessionManager.CurrentSession.SessionId;
            uriBuilder.Query = queryParams.ToString();

            samlSessionManager.ClearSession();
            InitiateStreamingConnect(uriBuilder.Uri.ToString());
        }

        /// <summary>
        /// Handles initial configuration when the WPF app starts.
        /// Routes to appropriate login flow based on URL analysis.
        /// </summary>
        /// <param name="settings">Application configuration settings.</param>
        public void InitializeWith(AppStreamApplicationConfiguration settings)
        {
            // A SAML landing URL starts the async SAML flow without awaiting it and returns
            // without showing the main window here. Any other non-blank URL is connected at once,
            // and the main window is then shown; with a blank URL only the window is shown.
            if (!string.IsNullOrWhiteSpace(settings.ProtocolStreamingUrl))
            {                
                // Check if this is an EUC SAML redirect URL
                if (SamlDomainVerifier.IsSamlDomain(settings.ProtocolStreamingUrl))
                {
                    Log.Info("Initializing EUC Saml Flow");
                    _ = InitializeEucSamlFlowAsync(settings.ProtocolStreamingUrl);
                    return;
                }
                else
                {
                    // Otherwise continue with streaming
                    InitiateStreamingConnect(settings.ProtocolStreamingUrl);
                }
            }

            ShowMainWindow();
        }

        /// <summary>
        /// Sets the access URL in the main page control and initiates a streaming connection.
        /// </summary>
        /// <param name="streamingUrl">The access URL to connect to.</param>
        private void InitiateStreamingConnect(string streamingUrl)
        {
            // RaiseEvent runs the click handlers synchronously, so the streaming URL sits in
            // AccessUrl while they run and is replaced afterwards with the start URL from
            // GetStartUrlIfPresent. With the Connect button disabled the URL is left in the field
            // and nothing starts.
            MainPage.AccessUrl = streamingUrl;

            Log.Info("Received Access Url from Console/Command line");
            if (MainPage.ConnectButton.IsEnabled)
            {
                MainPage.ConnectButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                ActivateMainWindow();
                MainPage.AccessUrl = MainPageControl.GetStartUrlIfPresent();
            }
        }

        private void Browser_OnIsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Manually set us as the main browser for tracking and opening pop-ups.
            if (Browser.IsBrowserInitialized)
            {
                OpenBrowserWindowTracker.SetMainBrowser(Browser.GetBrowser());

                if (!App.Configuration.SeamlessWindows)
                {
                    // Toggle the flag to false to force window redraw, which resolves the white screen after DCV framebuffer release bug.
                    Browser?.GetBrowserHost()?.WasHidden(true);
                    Browser?.GetBrowserHost()?.WasHidden(false);
                }
                
                // Developer tools open only when the browser debug mode is on in the app
                // configuration.
                if (AppConfigurationManager.Instance.IsBrowserDebugModeEnabled())
                {
                    Browser.ShowDevTools();
                }
            }
        }

        /// <summary>
        /// Clears the replay args first, so RemintCurrentSession after a return home falls back to
        /// Reconnect. LoadError is detached while storage is cleared so errors raised in that
        /// window do not open connection-error dialogs, and reattached in the continuation before
        /// ReturnToPreSession.
        /// </summary>
        public void RevertToHomePage()
        {
            _lastInitSessionArgs = null;
            ReturningToHome?.Invoke();

            // The continuation runs whether the clear task succeeds or faults, and it may run off
            // the UI thread, which is why the spinner setter and ReturnToPreSession marshal to the
            // dispatcher themselves.
            Browser.LoadError -= OnLoadError;
            SetDisconnectingSpinnerVisibility(true);
            StartLocalStorageClearTask().ContinueWith((t) =>
            {
                SetDisconnectingSpinnerVisibility(false);
                Browser.LoadError += OnLoadError;
                ReturnToPreSession();
            });
        }

        /// <summary>
        /// Cookie, launcher, certificate, metadata and catalog cleanup runs on the calling thread
        /// first; the UI part then runs in one Invoke. With QuitAppOnReturnToPreSession set,
        /// Shutdown is requested, but the bounds restore and Activate below still run in the same
        /// call.
        /// </summary>
        private void ReturnToPreSession()
        {
            AppStreamBrowserUtils.ClearCefBrowserCookies();
            AppLauncher.GetAppLauncher().ResetToPreSession();

            UserLogonCertificateManager.UnInit();
            ClearAppStreamClientMetadata();
            AppCatalog.GetInstance().Dispose();
            PreSessionErrors.Clear();

            this.Dispatcher.Invoke(() =>
            {
                Log.Info("Reverting to pre-session state.");

                if (_appLauncher != null)
                {
                    _appLauncher.Hide();
                }

                // Home is set before the address is blanked, so OnLoadError drops any error from
                // the blank navigation.
                UserControlState = State.Home;
                Browser.Address = "about:blank";

                var window = Window.GetWindow(this);
                if (window != null)
                {
                    if (QuitAppOnReturnToPreSession)
                    {
                        Log.Info("Quitting AS2 client, shut down application");
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        window.Show();
                    }

                    // WindowState is applied before position and size, as captured on the connect
                    // click; without a capture the window keeps its current bounds.
                    if (_mainPageWindowBounds != null)
                    {
                        window.WindowState = _mainPageWindowBounds.State;
                        window.Left = _mainPageWindowBounds.Rect.Left;
                        window.Top = _mainPageWindowBounds.Rect.Top;
                        window.Width = _mainPageWindowBounds.Rect.Width;
                        window.Height = _mainPageWindowBounds.Rect.Height;
                    }

                    window.Activate();
                }
            });
        }

        /// <summary>
        /// The two try blocks are separate so a failed metrics reset cannot stop the sign-in state
        /// from being cleared; afterwards SignedIn is false and the stored request, transport,
        /// launch flag, elastic flag and app ARN are reset.
        /// </summary>
        private void ClearAppStreamClientMetadata()
        {
            try
            {
                PortalMetricsManager.Instance.Reset();
            }
            catch (Exception e)
            {
                Log.Warn("Failed to reset PortalMetricsManager", e);
            }

            try
            {
                AppStreamClientMetadataFactory.StartStreamingRequest = null;
                AppStreamClientMetadataFactory.SignedIn = false;
                AppStreamClientMetadataFactory.TransportType = null;
                AppStreamClientMetadataFactory.LaunchEventTriggered = false;
                AppStreamClientMetadataFactory.IsElasticFleet = false;
                AppStreamClientMetadataFactory.LaunchedAppSourceArn = null;
            }
            catch (Exception e)
            {
                Log.Info("Exception while clearing start streaming request.", e);
            }
        }

        private Task StartLocalStorageClearTask()
        {
            string apiEndpoint;
            try
            {
                apiEndpoint = AppStreamClientMetadataFactory.StartStreamingRequest.ApiEndpoint;
            }
            catch (NotInitializedException)
            {
                Log.Info("StartStreamingRequest hasn't been filled. Not clearing local storage.");
                return Task.CompletedTask;
            }

            string localStorageClearingUri = $"{apiEndpoint}/expire";
            return AppStreamBrowserUtils.ClearBrowserStorage(Browser, localStorageClearingUri);
        }

        /// <summary>
        /// Creates a SingleButtonDialog for unsupported DCV Version configuration
        /// </summary>
        private SingleButtonDialog CreateUnsupportedDcvVersionDialog()
        {
            return new SingleButtonDialog()
            {
                Text = AppStream.Properties.Resources.UnsupportedDcvVersionMessage,
                Title = AppStream.Properties.Resources.UnsupportedDcvVersionTitle,
                ButtonText = AppStream.Properties.Resources.ButtonTextOk
            };
        }

        /// <summary>
        /// Also wired to the catalog window's RedirectToHome in StartCatalog; unlike the
        /// script-driven RedirectToHome it runs in any state.
        /// </summary>
        private void MenuRedirectToHome_OnClick(object sender, RoutedEventArgs e)
        {
            RevertToHomePage();
            OpenBrowserWindowTracker.CloseAll();
        }

        private void SetDisconnectingSpinnerVisibility(bool visibility)
        {
            this.Dispatcher.Invoke(() =>
            {
                ShowDisconnectingSpinner = visibility;
            });
        }

        /// <summary>
        /// Shown modeless with Show, so the handler returns at once. Each event creates a new
        /// dialog and overwrites the field, so only the latest one is closed by the next connect
        /// click.
        /// </summary>
        public void ShowSessionExpiredDialog(object sender, TimeStampedEventArgs e)
        {
            Log.Info("Showing SessionExpiredDialog");
            _sessionExpiredDialog = new SessionExpiredDialog();
            _sessionExpiredDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _sessionExpiredDialog.Owner = Window.GetWindow(this);
            _sessionExpiredDialog.Show();
        }

        /// <summary>
        /// Called through the as2NativeClientSeamless object. Window work is marshalled to the
        /// dispatcher while AppLauncher.Initialize runs on the calling thread outside those blocks.
        /// The launcher is fetched and subscribed only the first time, so repeated catalog starts
        /// do not add duplicate InitSession handlers.
        /// </summary>
        private void StartCatalog(object sender, StartCatalogEventArgs e)
        {
            StoreRegionToUserPreferences(e.StartCatalogRequest.Region);
            this.Dispatcher.Invoke(() =>
            {
                if (_appLauncher == null)
                {
                    _appLauncher = AppLauncher.GetAppLauncher();
                    _appLauncher.InitSession += AppLauncher_InitSession;
                    _appLauncher.RedirectToHome += MenuRedirectToHome_OnClick;
                }

                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        OpenBrowserWindowTracker.CloseAll();
                        Browser.Address = "about:blank";
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Failed to close open browser windows on AppLauncher Catalog start.", ex);
                    }
                });
                
                var window = Window.GetWindow(this);
                // The main window is hidden, not closed, so ReturnToPreSession can show it again
                // later.
                window?.Hide();

                if (_mainPageWindowBounds != null)
                {
                    // The catalog window opens at the main window's last captured position and
                    // size.
                    _appLauncher.SetWindowBounds(_mainPageWindowBounds);
                }
            });

            try
            {
                // Dispatcher.Invoke rethrows an exception from its delegate, so a failure in the
                // show or minimize step below lands in the same catch as one from Initialize.
                _appLauncher.Initialize(e.StartCatalogRequest);
                
                // Check if we should minimize AppLauncher for App Streaming Window
                var appId = e.StartCatalogRequest?.AppId;
                this.Dispatcher.Invoke(() =>
                {
                    // Minimizes only when the request names an app and that name matches an
                    // application Name in the catalog; the launcher is still shown, just
                    // minimized, and is not activated.
                    if (!string.IsNullOrEmpty(appId) && ShouldMinimizeCatalogWindow(appId))
                    {
                        Log.Info($"Minimizing AppLauncher - appId from URL matches catalog: {appId}");
                        _appLauncher.WindowState = WindowState.Minimized;
                        _appLauncher.Show();
                    }
                    else
                    {
                        _appLauncher.Show();
                        _appLauncher.Activate();
                    }
                });

            }
            catch (Exception exception)
            {
                Log.Error("AppLauncher failed to initialize due to an exception.", exception);
                // The status bar and a modal dialog owned by the launcher report the failure, and
                // RevertToHomePage starts only after that dialog closes.
                this.Dispatcher.Invoke(() =>
                {
                    _appLauncher.UpdateStatusBarWithCustomMessage(Properties.Resources.AppLauncherSessionLaunchFailedMessage, 0, false);

                    new SingleButtonDialog
                    {
                        Text = Properties.Resources.AppLauncherInitFailedDescription,
                        Title = Properties.Resources.AppLauncherSessionLaunchFailedMessage,
                        ButtonText = AppStream.Properties.Resources.ButtonTextOk,
                        Owner = _appLauncher,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.ShowDialog();

                    RevertToHomePage();
                });
            }
        }

        /// <summary>
        /// Records the args for RemintCurrentSession, then moves the blocking portal calls to the
        /// thread pool so the caller returns at once.
        /// </summary>
        private void AppLauncher_InitSession(object sender, AppLauncher.InitSessionEventArgs initSessionEventArgs)
        {
            _lastInitSessionArgs = initSessionEventArgs;
            Task.Run(() =>
            {
                AppLauncher_InitSessionBackground(initSessionEventArgs);
            });
        }

        /// <summary>
        /// Starts the launchUserSessionTime timer unless already running, then calls
        /// LaunchUserSession. An HttpClientException goes to HandleLaunchHttpException, which may
        /// run this method again; any other exception, one from polling setup or handoff included,
        /// aborts the timer and returns home.
        /// </summary>
        private void AppLauncher_InitSessionBackground(AppLauncher.InitSessionEventArgs initSessionEventArgs)
        {
            // A pending reconnecting dialog means the progress bar runs without details.
            var showDetails = (_reconnectingDialog == null);
            _appLauncher.AsyncTickProgressBar(
                AppLauncher.TickPeriodMsInitSession,
                _appLauncher.pbStatus,
                Properties.Resources.AppLauncherSessionInitializingMessage,
                Properties.Resources.AppLauncherSessionInitializingMessage,
                true,
                showDetails);
            var endpoint = initSessionEventArgs?.StartCatalogRequest?.ApiEndpoint; 
            var fleetName = initSessionEventArgs?.StartCatalogRequest?.FleetName;

            var client = new PhotonPortalApiClient(endpoint);

            PortalMetricsManager.Instance.StartTimerIfNotActive("launchUserSessionTime:windows");
            try
            {
                UserSessionModel sessionModel;
                try
                {
                    sessionModel = client.LaunchUserSession(true, fleetName);
                }
                catch (HttpClientException webEx)
                {
                    PortalMetricsManager.Instance.AbortTimer("launchUserSessionTime:windows");
                    HandleLaunchHttpException(webEx, initSessionEventArgs);
                    return;
                }

                Log.Info(sessionModel.ToLoggableString());
                Log.Info(sessionModel.ConnectionInformation.ToLoggableString());
                Log.Info(sessionModel.Metadata.ToLoggableString());

                // True only when CapacityType equals the ON_DEMAND enum name exactly; the flag is
                // stored on the args and carried into the StartStreamingRequest built at handoff.
                initSessionEventArgs.IsOnDemand = FleetType.ON_DEMAND.ToString().Equals(sessionModel.CapacityType);

                // Only the exact status "CREATING" starts polling; any other status goes straight
                // to handoff.
                if (sessionModel.InstanceStatus.Equals("CREATING"))
                {
                    InitSessionPolling(sessionModel, initSessionEventArgs, client, fleetName);
                }
                else
                {
                    Presessioned_Handoff(initSessionEventArgs, sessionModel, client);
                }
            }
            catch (Exception ex)
            {
                Log.Error("AppLauncher_InitSessionBackground failed before handoff; aborting launchUserSessionTime and recovering to home", ex);
                PortalMetricsManager.Instance.AbortTimer("launchUserSessionTime:windows");
                _appLauncher.UpdateStatusBarWithCustomMessage(Properties.Resources.AppLauncherSessionLaunchFailedMessage, 0, false);
                DismissReconnectingDialog();
                RevertToHomePage();
            }
        }

        /// <summary>
        /// Starts two System.Timers timers that fire on pool threads: a one-second countdown of
        /// RemainingPollingTimeSeconds and a polling timer whose first interval is the service's
        /// NextRetryIntervalInMillis. This method returns at once, and PollSession then hands off,
        /// schedules the next poll, or returns home.
        /// </summary>
        private void InitSessionPolling(UserSessionModel sessionModel, AppLauncher.InitSessionEventArgs initSessionEventArgs, PhotonPortalApiClient apiClient, string fleetName)
        {
            var showDetails = (_reconnectingDialog == null);
            _appLauncher.AsyncTickProgressBar(
                AppLauncher.TickPeriodMsOnDemandPolling,
                _appLauncher.pbStatus,
                Properties.Resources.AppLauncherSessionStartingMessage,
                AppStream.Properties.Resources.ReserveInstanceOnDemandExtendedReservationTimeMessage,
                true,
                showDetails);

            long nextPollingIntervalMillis = sessionModel.OnDemandPollingInformation.NextRetryIntervalInMillis;
            long onDemandTotalTimeoutMillis = sessionModel.OnDemandPollingInformation.TotalWaitTimeInSeconds * 1000;
            // TotalWaitTimeInSeconds 300 gives 300000 ms, 300000 / 15000 is 20, so MaxPolls is 21;
            // a total wait under 15 seconds gives MaxPolls 1.
            MaxPolls = ((int)(onDemandTotalTimeoutMillis / 15000)) + 1; //give it an extra poll to account for time getting return to client
            CurrentOnDemandPolls = 0;

            RemainingPollingTimeSeconds = sessionModel.OnDemandPollingInformation.ApproximateWaitTimeInSeconds;
            Log.Info($"Initial on-demand polling timout: {RemainingPollingTimeSeconds}");

            // Ticks every 1000 ms and subtracts one while the remaining time is positive, then
            // disables itself at 0; an approximate wait of 90 seconds runs down over about 90
            // ticks.
            PollingCountdown = new Timer();
            PollingCountdown.Interval = 1000; // 1 second
            PollingCountdown.Elapsed += (object senderObj, ElapsedEventArgs eventArgs) => {
                if (RemainingPollingTimeSeconds > 0)
                {
                    RemainingPollingTimeSeconds--;
                }
                else
                {
                    PollingCountdown.Enabled = false;
                }
            };
            PollingCountdown.Start();

            Log.Info($"Initializing session. First poll in {nextPollingIntervalMillis} ms");
            // AutoReset stays at its default of true, so PollSession stops this timer first to
            // keep a second poll from firing while DescribeUserSession is in flight; it restarts
            // only when another poll is due.
            Timer pollingTimer = new Timer();
            pollingTimer.Interval = nextPollingIntervalMillis;
            pollingTimer.Elapsed += (object senderObj, ElapsedEventArgs eventArgs) => {
                PollSession(initSessionEventArgs, sessionModel, apiClient, fleetName, pollingTimer);
            };
            pollingTimer.Start();
        }

        /// <summary>
        /// Each call counts one poll. An exact ACTIVE status leads to a second LaunchUserSession
        /// whose result is used for handoff. An HTTP error from DescribeUserSession shows the
        /// polling error dialog and goes home, while one from that second launch goes through
        /// HandleLaunchHttpException and its retry offer; any other exception goes home without a
        /// dialog.
        /// </summary>
        private void PollSession(AppLauncher.InitSessionEventArgs e, UserSessionModel sessionModel, PhotonPortalApiClient apiClient, string fleetName, Timer pollingTimer)
        {
            try
            {
                CurrentOnDemandPolls++;

                if (pollingTimer.Enabled)
                {
                    pollingTimer.Stop();
                }

                UserSessionModel describeSessionResponse;
                try
                {
                    describeSessionResponse = apiClient.DescribeUserSession(sessionModel.ConnectionInformation.SessionId);
                }
                catch (HttpClientException webEx)
                {
                    Log.Error("Caught exception while polling session start with DescribeUserSession for sessionId " + sessionModel.ConnectionInformation.SessionId, webEx);
                    PortalMetricsManager.Instance.AbortTimer("launchUserSessionTime:windows");
                    _appLauncher.UpdateStatusBarWithCustomMessage(Properties.Resources.AppLauncherSessionLaunchFailedMessage, 0, false);
                    ShowOnDemandPollingErrorDialog();
                    DismissReconnectingDialog();
                    RevertToHomePage();
                    return;
                }

                Log.Info(describeSessionResponse?.ToLoggableString());
                // Only an exact "ACTIVE" status hands off; any other value takes the
                // retry-or-timeout branch.
                if (describeSessionResponse != null && describeSessionResponse.InstanceStatus != null &&
                    describeSessionResponse.InstanceStatus.Equals("ACTIVE"))
                {
                    Log.Info("Instance is ACTIVE - handing off to presessiond");

                    try
                    {
                        // The countdown stops before the launch call so it no longer runs once the
                        // session is active.
                        PollingCountdown.Enabled = false;
                        sessionModel = apiClient.LaunchUserSession(true, fleetName);
                    }
                    catch (HttpClientException webEx)
                    {
                        PortalMetricsManager.Instance.AbortTimer("launchUserSessionTime:windows");
                        HandleLaunchHttpException(webEx, e);
                        return;
                    }
                    Presessioned_Handoff(e, sessionModel, apiClient);
                }
                else
                {
                    var onDemandPollingInformation = describeSessionResponse?.OnDemandPollingInformation;
                    var nextRetryIntervalInMillis = GetNextRetryIntervalInMillis(onDemandPollingInformation);

                    // Polls go on while the count is at most MaxPolls and more than one second
                    // remains: with MaxPolls 21 the 22nd call times out even with time left, and
                    // with 1 second left polling ends even with polls left.
                    if (CurrentOnDemandPolls <= MaxPolls && RemainingPollingTimeSeconds > 1)
                    {
                        Log.Info($"Instance is still not ACTIVE. Next poll in {nextRetryIntervalInMillis} ms");
                        pollingTimer.Interval = nextRetryIntervalInMillis;
                        pollingTimer.Start();
                    }
                    else
                    {
                        Log.Warn($"On-Demand polling timed out. CurrentOnDemandPolls: {CurrentOnDemandPolls}, RemainingPollingTime: {RemainingPollingTimeSeconds}.");
                        PollingCountdown.Enabled = false;
                        PortalMetricsManager.Instance.AbortTimer("launchUserSessionTime:windows");
                        ShowOnDemandPollingErrorDialog();
                        DismissReconnectingDialog();
                        RevertToHomePage();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("PollSession failed; aborting launchUserSessionTime and recovering to home", ex);
                PortalMetricsManager.Instance.AbortTimer("launchUserSessionTime:windows");
                _appLauncher.UpdateStatusBarWithCustomMessage(Properties.Resources.AppLauncherSessionLaunchFailedMessage, 0, false);
                DismissReconnectingDialog();
                RevertToHomePage();
            }
        }

        /// <summary>
        /// Gets the next retry interval in milliseconds based on the polling information and the
        /// approximate wait time left before we reach the timeout.
        /// </summary>
        private long GetNextRetryIntervalInMillis(PollingInformation pollingInformation)
        {
            // With NextRetryIntervalInMillis 5000 and 12 s left this returns 5000; with 3 s left
            // it returns 3000, so the last poll lands near the approximate deadline instead of
            // past it.
            long nextRetryIntervalInMillis = pollingInformation.NextRetryIntervalInMillis;
            long remainingPollingTimeMillis = RemainingPollingTimeSeconds * 1000;

            if (remainingPollingTimeMillis > nextRetryIntervalInMillis)
            {
                return nextRetryIntervalInMillis; 
            }

            return remainingPollingTimeMillis; 
        }

        /// <summary>
        /// The dialog runs inside Invoke, so shouldRetry holds the user's choice before finally
        /// reads it. A retry runs the background launch again with the same args on a pool thread;
        /// anything else, including an exception while showing the dialog, leaves shouldRetry false
        /// and returns home.
        /// </summary>
        private void HandleLaunchHttpException(HttpClientException webEx, AppLauncher.InitSessionEventArgs e)
        {
            DismissReconnectingDialog();

            bool shouldRetry = false;

            try
            {
                Log.Error("Something went wrong when calling GetSession for seamless launch.", webEx);
                this.Dispatcher.Invoke(() =>
                {
                    _appLauncher.UpdateStatusBarWithCustomMessage(Properties.Resources.AppLauncherSessionLaunchFailedMessage, 0, false);
                    shouldRetry = ShowLaunchUserSessionErrorDialog(webEx, e);
                });
            }
            catch (Exception ex)
            {
                Log.Error("Caught exception handling launch HTTP exception", ex);
            }
            finally
            {
                if (shouldRetry)
                {
                    _ = Task.Run(() => 
                    {
                        AppLauncher_InitSessionBackground(e);
                    });
                }
                else
                {
                    // Don't return to home page if we're going to retry, otherwise we'll have concurrent
                    // calls to create user session and the second one will always fail with a 429.
                    RevertToHomePage();
                }
            }
        }

        private void ShowOnDemandPollingErrorDialog()
        {
            this.Dispatcher.Invoke(() =>
            {
                new SingleButtonDialog
                {
                    Text = AppStream.Properties.Resources.ReserveInstanceOnDemandPollingFailureMessage,
                    Title = AppStream.Properties.Resources.ReserveInstanceErrorTitleMessage,
                    ButtonText = AppStream.Properties.Resources.ButtonTextOk,
                    Owner = _appLauncher,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            });
        }

        /// <summary>
        /// Maps the failure to an HTTP status first: a real status code is used as is with any
        /// service message, a zero code with a name-resolution, connect, timeout or
        /// connection-closed transport status becomes 503 with the network message, and any other
        /// zero-code failure becomes 500.
        /// </summary>
        private bool ShowLaunchUserSessionErrorDialog(HttpClientException webEx, AppLauncher.InitSessionEventArgs e)
        {
            HttpStatusCode statusCode;
            string exceptionMessage = null;
            // A null webEx also takes the else branch: its transport status is null, matches none
            // of the listed values, and maps to 500.
            if (webEx != null && webEx.StatusCode != 0)
            {
                statusCode = (HttpStatusCode)webEx.StatusCode;
                exceptionMessage = PhotonPortalApiClient.GetErrorResponseMessageOrNull(webEx);
            }
            else
            {
                WebExceptionStatus? webExceptionStatus = webEx?.WebExceptionStatus;
                Log.WarnFormat("Transport failure occurred: {0}", webExceptionStatus);
                if (webExceptionStatus == WebExceptionStatus.NameResolutionFailure
                    || webExceptionStatus == WebExceptionStatus.ConnectFailure
                    || webExceptionStatus == WebExceptionStatus.Timeout
                    || webExceptionStatus == WebExceptionStatus.ConnectionClosed)
                {
                    statusCode = HttpStatusCode.ServiceUnavailable;
                    exceptionMessage = AppStream.Properties.Resources.ReserveInstanceNetworkErrorMessage;
                }
                else
                {
                    statusCode = HttpStatusCode.InternalServerError;
                }
            }
            
            // The caller already runs this inside Dispatcher.Invoke on the UI thread, so this
            // nested Invoke runs inline. A retry dialog is offered for every code except 401, 410
            // and unlisted ones such as 403; the return value is true only when that dialog
            // returns true.
            return this.Dispatcher.Invoke(() =>
            {
                bool retryAvailable = true;
                string messageText;
                switch (statusCode)
                {
                    case HttpStatusCode.NotFound:
                        messageText = exceptionMessage ?? AppStream.Properties.Resources.ReserveInstanceNotFoundErrorMessage;
                        break;
                    case HttpStatusCode.InternalServerError:
                        messageText = exceptionMessage ?? AppStream.Properties.Resources.ReserveInstanceInternalServerErrorMessage;
                        break;
                    // For 400, 412, 417 and 429 a fixed resource text is shown and any service
                    // message is ignored; for 404, 500 and 503 the service message wins when
                    // present.
                    case HttpStatusCode.BadRequest:
                        messageText = AppStream.Properties.Resources.ReserveInstanceBadRequestErrorMessage;
                        break;
                    case HttpStatusCode.ServiceUnavailable:
                        messageText = exceptionMessage ?? AppStream.Properties.Resources.ReserveInstanceUnavailableErrorMessage;
                        break;
                    case HttpStatusCode.ExpectationFailed:
                        messageText = AppStream.Properties.Resources.ReserveInstanceConcurrentRequestsErrorMessage;
                        break;
                    case HttpStatusCode.PreconditionFailed:
                        messageText = AppStream.Properties.Resources.ReserveInstanceCleanupInProgressErrorMessage;
                        break;
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Gone:
                        retryAvailable = false;
                        messageText = AppStream.Properties.Resources.ReserveInstanceSessionExpiredErrorMessage;
                        break;
                    case HttpStatusCode.TooManyRequests:
                        messageText = AppStream.Properties.Resources.ReserveInstanceTooManyRequestsErrorMessage;
                        break;
                    default:
                        retryAvailable = false;
                        messageText = AppStream.Properties.Resources.ReserveInstanceInternalServerErrorMessage;
                        break;
                }

                if (retryAvailable)
                {
                    // The title switches to the reconnection wording when the failed launch was a
                    // reconnect. The left button reads OK and the right one is the retry choice; a
                    // null ShowDialog result is read as false.
                    var dialog = new DoubleButtonDialog
                                 {
                                     Text = messageText,
                                     Title = e.IsReconnect
                                         ? AppStream.Properties.Resources.ReconnectionErrorDialogTitle
                                         : AppStream.Properties.Resources.ReserveInstanceErrorTitleMessage,
                                     LeftButtonText = AppStream.Properties.Resources.ButtonTextOk,
                                     RightButtonText = AppStream.Properties.Resources.ConnectionErrorDialogRetryButtonText,
                                     Owner = _appLauncher,
                                     WindowStartupLocation = WindowStartupLocation.CenterOwner };

                    var dialogResult = dialog.ShowDialog();
                    return dialogResult.GetValueOrDefault();
                }
                else
                {
                    new SingleButtonDialog
                    {
                        Text = messageText,
                        Title = e.IsReconnect ? AppStream.Properties.Resources.ReconnectionErrorDialogTitle : AppStream.Properties.Resources.ReserveInstanceErrorTitleMessage,
                        ButtonText = AppStream.Properties.Resources.ButtonTextOk,
                        Owner = _appLauncher,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.ShowDialog();
                    return false;
                }
            });
        }

        /// <summary>
        /// Probes endpoints from presession data and returns only the subset that are reachable.
        /// </summary>
        /// <param name="extendedEndpointsList">List of endpoints to probe, from control plane response.</param>
       private async Task<List<ExtendedDcvEndpoint>> ProbeEndpoints(List<ExtendedDcvEndpoint> extendedEndpointsList)
       {
           // Error case where there was no endpoints to probe in presession. This shouldn't happen.
           if (extendedEndpointsList == null || extendedEndpointsList.Count == 0)
           {
               // A null or empty list throws before any probing; the only caller,
               // HandleExtendedEndpoints, turns that into the single-endpoint fallback.
               throw new InvalidOperationException("No extended endpoints available.");
           }
           
           // With UseProbe off the whole input list is returned without validation or probing.
           // Otherwise AppStreamUtils.ValidateEndpoints filters the list, each remaining entry is
           // probed, and only successes that map back to an input entry are kept; zero successes
           // emits AllProbesFailed and throws.
           if (!AppStreamClientMetadataFactory.StartStreamingRequest.UseProbe)
           {
               Log.Info("Skipping endpoint probing as UseProbe is false");
               return extendedEndpointsList;
           }
           
           // filter out incompatible endpoints
           List<ExtendedDcvEndpoint> supportedEndpoints = AppStreamUtils.ValidateEndpoints(extendedEndpointsList);
           
           foreach (ExtendedDcvEndpoint endpoint in supportedEndpoints)
           {
               Log.Info($"Supported endpoint: {endpoint}");
           }
           
           // convert to DcvWpf probe endpoints to pass to probing API
           var probeEndpoints = supportedEndpoints.Select(ConvertToProbeEndpoint).ToList();
           // A positive NativeClientProbeTimeout is used as is, e.g. 3000 probes with 3000 ms; 0
           // or a negative value falls back to 5000 ms.
           var probeTimeoutMs = AppStreamClientMetadataFactory.StartStreamingRequest.NativeClientProbeTimeout > 0 
               ? AppStreamClientMetadataFactory.StartStreamingRequest.NativeClientProbeTimeout 
               : endpointReachabilityCheckTimeout; // config value or default (5000)
           Log.Info($"Probing endpoints with timeout: {probeTimeoutMs}ms");
           var successfulProbeResults = await DcvWpf.Dcv.ProbeEndpointsAsync(probeEndpoints.ToArray(), (uint)probeTimeoutMs);

           if (successfulProbeResults.Length == 0)
           {
               EmitAllProbesFailedMetric();
               throw new InvalidOperationException("No reachable endpoints found.");
           }
           
           // Find matching endpoints from the successful probes 
           var reachableEndpoints = successfulProbeResults.Select(probe => 
           {
               // Probe transport names are compared upper-cased: WEBSOCKET maps to the list's
               // "TCP" and QUIC to "QUIC". Any other transport throws out of the Select and ends
               // the whole probe call, so HandleExtendedEndpoints falls back to one endpoint.
               string transportMapping;
               if (probe.Transport.ToString().ToUpper() == "WEBSOCKET")
               {
                   transportMapping = DEFAULT_TRANSPORT_PROTOCOL;
               }
               else if (probe.Transport.ToString().ToUpper() == "QUIC")
               {
                   transportMapping = "QUIC";
               }
               else
               {
                   throw new ArgumentException($"Unexpected transport type: {probe.Transport}");
               }

               // Matches against the original list, not the validated one, by host, port text and
               // upper-cased transport: target "h:443" over WEBSOCKET matches an entry with
               // Hostname "h", Port "443" and Transport "tcp". The first match wins, and a probe
               // with no match is logged and dropped.
               var extendedEndpoint = extendedEndpointsList.FirstOrDefault(e => 
                   e.Hostname == probe.Target.Split(':')[0] && 
                   e.Port == probe.Target.Split(':')[1] && 
                   e.Transport.ToUpper() == transportMapping);
               if (extendedEndpoint == null)
               {
                   Log.Warn($"Probe {probe.Target}:{probe.Transport} does not exist in the client list");
               }
               return extendedEndpoint;
           }).Where(endpoint => endpoint != null).ToList();

           foreach (ExtendedDcvEndpoint endpoint in reachableEndpoints)
           {
               Log.Info($"Reachable endpoint: {endpoint}");
           }

           return reachableEndpoints;
       }

       /// <summary>
       /// Turns a launched user session into a StartStreamingRequest like the one the browser path
       /// stores, then publishes endpoints. It runs on a pool or polling-timer thread, so the
       /// catalog read, stack lookup and QUIC checks block that thread rather than the UI. The
       /// request is stored before UpdateStackMetadata and the extended-endpoint check read it back
       /// from AppStreamClientMetadataFactory.
       /// </summary>
       private void Presessioned_Handoff(AppLauncher.InitSessionEventArgs e, UserSessionModel sessionModel, PhotonPortalApiClient apiClient)
        {
            DismissReconnectingDialog();
            Log.Info($"Finished PreSession for UserSession: {sessionModel.ToLoggableString()}");
            
            // The logon certificate is requested only when the directory details carry a status
            // and it is not DISABLED; with no status the step is skipped.
            if (sessionModel?.InstanceDirectoryDetails?.status != null 
                && sessionModel?.InstanceDirectoryDetails?.status != CertificateAuthorityStatus.DISABLED
            )
            {
                UserLogonCertificateManager.Init(apiClient, sessionModel);
                UserLogonCertificateManager.GetCertificate();
            }
            
            string gatewayEndpoint = sessionModel?.ConnectionInformation?.WebSocketUrl + "?" +
                sessionModel.ConnectionInformation.DcvConnectionAuthToken;
            string quicEndpoint = sessionModel?.QuicEndpoint + "?" + sessionModel.ConnectionInformation.DcvConnectionAuthToken;
            
            S3StorageAccessInformation s3StorageAccessInformation = null;
            
            // Home-folder access is passed on only when credentials are present; otherwise the
            // request carries null for it.
            if(sessionModel?.HomeFolderAccessInformation?.Credentials != null)
            {
                var credentials = new AwsCredentials
                {
                    AccessKey = sessionModel.HomeFolderAccessInformation.Credentials.AccessKeyId,
                    SecretKey = sessionModel.HomeFolderAccessInformation.Credentials.SecretAccessKey,
                    SessionToken = sessionModel.HomeFolderAccessInformation.Credentials.SessionToken,
                };

                var sessionInformation = new S3StorageAccessInformation
                {
                    Credentials = credentials, 
                    Expiration = sessionModel.HomeFolderAccessInformation.Credentials.ExpirationTimestamp,
                    Prefix = sessionModel?.HomeFolderAccessInformation?.KeyPrefix,
                    Bucket = sessionModel?.HomeFolderAccessInformation?.BucketName
                };
                s3StorageAccessInformation = sessionInformation;
            }

            bool isLifecycleHooksEnabled = false;
            try
            {
                // Only the first catalog entry's flag counts; a null or empty catalog, or a fetch
                // that throws, leaves lifecycle hooks off.
                List<CatalogModel> catalogModels = AppCatalog.GetInstance().GetCatalog();
                isLifecycleHooksEnabled = (catalogModels is { Count: > 0 } && catalogModels[0].LifecycleHooksEnabled);
            }
            catch (Exception exception)
            {
                Log.Warn("GetCatalog call failed for checking isLifecycleHooksEnabled. Defaulting to false", exception);
            }

            // ApplicationId is null when reconnecting, ReconnectEndpoint is left empty,
            // IsImageBuilder is false, and NativeClientProbeTimeout falls back to 5000 ms when the
            // catalog request has none.
            var streamingRequest = new StartStreamingRequest()
            {
                GatewayEndpoint = gatewayEndpoint,
                IsImageBuilder = false,
                IsOnDemand = e.IsOnDemand,
                ApplicationId = e.IsReconnect ? null : e?.StartCatalogRequest?.AppId,
                ApplicationClickTimeInUtc = e?.AppClickTimeUtc,
                SessionContext = e?.StartCatalogRequest?.SessionContext,
                ApiEndpoint = e?.StartCatalogRequest?.ApiEndpoint,
                UserName = e?.StartCatalogRequest.UserName,
                DcvVersion = sessionModel.Metadata.DcvVersion,
                S3StorageAccessInformation = s3StorageAccessInformation,
                OAuth2StorageAccessInformation = new List<OAuth2StorageAccess>(),
                ReconnectEndpoint = "",
                IsApplicationSettingsPersistenceEnabled = sessionModel.ApplicationSettingsEnabled,
                IsDomainJoined = sessionModel.Metadata.DomainJoin,
                IsLifecycleHookEnabled = isLifecycleHooksEnabled,
                IsMultiSession = sessionModel.MultiSession,
                SessionRemainingTimeInSeconds = sessionModel.SessionRemainingTime,
                UserSettings = sessionModel.UserSettings,
                AuthHealthCheckTimerIntervalInMillis = e.StartCatalogRequest.AuthHealthCheckTimerIntervalInMillis,
                SessionId = sessionModel.ConnectionInformation.SessionId,
                Region = e?.StartCatalogRequest.Region,
                RegionalSettings = sessionModel.RegionalSettings,
                UserPoolInfo = e?.StartCatalogRequest.UserPoolInfo,
                PhotonAgentVersion = sessionModel.Metadata.PhotonAgentVersion,
                CSRFToken = e?.StartCatalogRequest?.CSRFToken,
                PlatformType = sessionModel.PlatformType,
                QuicEndpoint = sessionModel?.QuicEndpoint,
                TransportType = sessionModel?.PreferredProtocol,
                UseProbe = e?.StartCatalogRequest?.UseProbe ?? false,
                UseExtendedEndpoints = e?.StartCatalogRequest?.UseExtendedEndpoints ?? false,
                NativeClientProbeTimeout = e?.StartCatalogRequest?.NativeClientProbeTimeout ?? endpointReachabilityCheckTimeout 
            };

            // store the client object
            AppStreamClientMetadataFactory.StartStreamingRequest = streamingRequest;
            // NewUserSession is false when the model or its value is null.
            AppStreamClientMetadataFactory.SignedIn = true;
            AppStreamClientMetadataFactory.TransportType = streamingRequest.TransportType;
            AppStreamClientMetadataFactory.NewUserSession = sessionModel?.NewUserSession ?? false;
            
            try
            {
                BusinessMetrics.Instance.Init(streamingRequest);
            }
            catch (Exception exception)
            {
                Log.Error("Telemetry: error while initializing business metrics", exception);
            }

            // Stopping launchUserSessionTime before InitPortalMetrics and then starting
            // afterLaunchUserSessionToFirstFrameTime splits the launch timing at the handoff.
            PortalMetricsManager.Instance.StopTimer("launchUserSessionTime:windows");
            InitPortalMetrics(streamingRequest);
            PortalMetricsManager.Instance.StartTimer("afterLaunchUserSessionToFirstFrameTime:windows");

            UpdateStackMetadata();
            UserSettingsManager.Instance.Configure();

            // UseExtendedEndpoints is read back from the request stored above; the extended route
            // also needs a non-empty endpoint list on the session model.
            if (sessionModel.ExtendedDcvEndpoints != null && sessionModel.ExtendedDcvEndpoints.Count > 0 && AppStreamClientMetadataFactory.StartStreamingRequest.UseExtendedEndpoints)
            {
                HandleExtendedEndpoints(sessionModel.ExtendedDcvEndpoints, 
                    gatewayEndpoint, 
                    sessionModel.PreferredProtocol, 
                    sessionModel.ConnectionInformation.SessionId, 
                    quicEndpoint);
            }
            else
            {
                // Fall back to existing single endpoint use
                TransportType transportType = GetTransportType(sessionModel?.PreferredProtocol, sessionModel.QuicEndpoint);
                var preSessionData = ParseEndpoint(gatewayEndpoint, transportType, quicEndpoint);
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    PreSessioned?.Invoke(preSessionData);
                });
            }
        }

        /// <summary>
        /// Verifies reachability of all endpoints first and then constructs PreSessionData objects for the native 
        /// client, as only one PreSessionData can be passed ATM. To do this, it zips the endpoint, transport type and
        /// multi-auth token together.
        /// </summary>
        private void HandleExtendedEndpoints(
            List<ExtendedDcvEndpoint> extendedDcvEndpointList, 
            string gatewayEndpoint, 
            string preferredTransport, 
            string sessionId, 
            string quicEndpoint = null)
        {
            // Returns at once while the work runs on a pool thread. An empty input, no reachable
            // endpoint, an unknown probe transport, or an empty PreSessionData list all end in the
            // catch, which builds one PreSessionData for the gateway URL and raises PreSessioned
            // instead.
            _ = Task.Run(async () =>
            {
                try
                {
                    // verify reachability of extended endpoints
                    List<ExtendedDcvEndpoint> reachableExtendedEndpoints = 
                        await ProbeEndpoints(extendedDcvEndpointList);
                        
                    List<PreSessionData> preSessionDataList = ConstructPreSessionDataList(
                        reachableExtendedEndpoints, sessionId);
                    
                    // ConstructPreSessionDataList skips entries it cannot convert, so a list made
                    // only of such entries comes back empty and is treated as a failure here.
                    if (preSessionDataList.Count == 0)
                    {
                        throw new Exception("No endpoints available");
                    }
                    
                    PreSessioned_WithExtendedEndpoints?.Invoke(preSessionDataList);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to probe and construct PreSessionData for extended endpoints", ex);
                    
                    // Final fallback to single endpoint
                    var transportType = GetTransportType(preferredTransport, quicEndpoint);
                    var fallbackPreSessionData = ParseEndpoint(gatewayEndpoint, transportType, quicEndpoint);
                    PreSessioned?.Invoke(fallbackPreSessionData);
                }
            });
        }

        /// <summary>
        /// Fetches the catalog again; a null catalog returns false. Matching is exact on
        /// application Name, so appId "app1" matches only an application named "app1".
        /// </summary>
        private bool ShouldMinimizeCatalogWindow(string appId)
        {
            var catalogModels = AppCatalog.GetInstance().GetCatalog();
            if (catalogModels == null)
            {
                return false;
            }
            
            // Check if the appId exists in any of the applications in the catalogModels
            return catalogModels.Any(catalog => catalog.Applications?.Any(app => app.Name == appId) == true);
        }

        /// <summary>
        /// Construct a list of PreSessionData objects from the presession response. PreSessionDatas are constructed
        /// based on the available transport protocols.
        /// </summary>
        /// <param name="extendedEndpoints">Lists of endpoints and their metadata</param>
        private List<PreSessionData> ConstructPreSessionDataList(List<ExtendedDcvEndpoint> extendedEndpoints, string sessionId)
        {
            // Each endpoint is converted in its own try, so one with a bad port or no routing path
            // is logged and skipped. QUIC and UDP map to QUIC and anything else to WEBSOCKET; on
            // QUIC with a TcpPort, WebPort uses it, e.g. Port "4433" and TcpPort "443" give Port
            // 4433 and WebPort 443, otherwise WebPort equals Port.
            var results = new List<PreSessionData>();
            
            foreach (var endpoint in extendedEndpoints)
            {
                try
                {
                    var preSessionData = new PreSessionData
                    {
                        Host = endpoint.Hostname,
                        Port = uint.Parse(endpoint.Port),
                        transport = (endpoint.Transport.ToUpper() == "QUIC" || endpoint.Transport.ToUpper() == "UDP")
                            ? DcvWpf.TransportType.QUIC
                            : DcvWpf.TransportType.WEBSOCKET
                    };
                    preSessionData.WebPort = preSessionData.transport == DcvWpf.TransportType.QUIC && !string.IsNullOrEmpty(endpoint.TcpPort) 
                        ? uint.Parse(endpoint.TcpPort)
                        : preSessionData.Port;
                    
                    // The parse ignores case, so "v6" gives IpVersion.V6; a null or unknown value
                    // falls back to V6.
                    if (!Enum.TryParse(endpoint.IpVersion, ignoreCase: true, out preSessionData.IpVersion))
                    {
                        preSessionData.IpVersion = IpVersion.V6; // Default IP version if none present
                    }
                    
                    // Without additional attributes there is no auth token, so the entry is
                    // skipped before it reaches the results.
                    if (endpoint.AdditionalEndpointAttributes == null)
                    {
                        Log.Error($"Failed to create PreSessionData from endpoint {endpoint.Hostname}:{endpoint.Port}: missing additional attributes");
                        continue;
                    }
                    
                    preSessionData.AuthToken = endpoint.AdditionalEndpointAttributes.authToken;
                    preSessionData.StartSeamless = App.Configuration.SeamlessWindows;

                    // With a conduit id, that id becomes the SessionID and the gateway auth token
                    // goes into ExtensionData, with no WebUrlPath. Otherwise the shared session id
                    // is used, "/r/x/" as routing path gives WebUrlPath "r/x", and ExtensionData
                    // is the Base64 of that; a null routing path throws and the entry is skipped.
                    if (!string.IsNullOrEmpty(endpoint.AdditionalEndpointAttributes.WSPConduitId))
                    {
                        preSessionData.SessionID = endpoint.AdditionalEndpointAttributes.WSPConduitId;
                        preSessionData.ExtensionData = endpoint.GatewayAuthToken;
                    }
                    else
                    {
                        preSessionData.SessionID = sessionId; 
                        preSessionData.WebUrlPath = endpoint.AdditionalEndpointAttributes.routingPath.Trim('/');
                        preSessionData.ExtensionData = Convert.ToBase64String(Encoding.UTF8.GetBytes(preSessionData.WebUrlPath));
                    }
                    
                    results.Add(preSessionData);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to create PreSessionData from endpoint {endpoint.Hostname}:{endpoint.Port}", e);
                }
            }
            
            return results;
        }

        /// <summary>
        /// Only a transport that upper-cases to "TCP" probes as WEBSOCKET; "quic", "udp" or any
        /// other value probes as QUIC. The probe target is "host:port" for each endpoint.
        /// </summary>
        private DcvWpf.ProbeEndpoint ConvertToProbeEndpoint(ExtendedDcvEndpoint endpoint)
        {
            // we probe with auto ("0"), since if the server furnished an endpoint, it's probably possible if it's active.
            TransportType transportType = endpoint.Transport.ToUpper() == DEFAULT_TRANSPORT_PROTOCOL ? TransportType.WEBSOCKET : TransportType.QUIC;
            IpVersion addressFamily = IpVersion.AUTO;
            return new DcvWpf.ProbeEndpoint(endpoint.Hostname + ":" + endpoint.Port, transportType, addressFamily);
        }

        /// <summary>
        /// Reads the stored request's ApiEndpoint, so it must run after the request is stored. A
        /// failed fetch returns at once and keeps whatever account id and stack name were set
        /// before, and an ARN that does not match keeps them as well.
        /// </summary>
        private void UpdateStackMetadata()
        {
            Stack stackDetails = null;
            try
            {
                var client = new PhotonPortalApiClient(AppStreamClientMetadataFactory.StartStreamingRequest.ApiEndpoint);
                stackDetails = client.GetStack();
            }
            catch (Exception exception)
            {
                Log.Error("Received exception while getting stack details.", exception);
                return;
            }

            try
            {
                (string stackName, string awsAccountId) = parseStackEntityFromArn(stackDetails.arn);
                AppStreamClientMetadataFactory.AwsAccountId = awsAccountId;
                AppStreamClientMetadataFactory.StackName = stackName;
            }
            catch (ArgumentException exception)
            {
                Log.Warn("Failed to parse arn", exception);
            }
        }

        /// <summary>
        /// "arn:p:svc:r:123456789012:stack/demo" gives stack name "demo" and account id
        /// "123456789012". The pattern is not anchored, accountId may be empty, and an ARN with no
        /// resource part gives an empty stack name rather than an exception. A null ARN makes
        /// Regex.Match throw ArgumentNullException, which is an ArgumentException and is logged by
        /// UpdateStackMetadata like a bad format.
        /// </summary>
        private (string, string) parseStackEntityFromArn(string arn)
        {
            var match = Regex.Match(arn, stackArnRegExPattern);
            if (match.Success)
            {
                var awsAccountId = match.Groups["accountId"].Value;
                return (match.Groups["resourceName"].Value, awsAccountId); 
            }

            throw new ArgumentException("Invalid ARN format " + arn);
        }

        /// <summary>
        /// Dimensions are set before ApplyCurrentDimensionsToQueuedMetrics so queued metrics pick
        /// up this session's values. The click-to-first-frame timer starts from the recorded click
        /// time rather than now, so it includes time already spent since the click; a request
        /// without a click time starts no timer. Any failure is logged and the launch goes on.
        /// </summary>
        private void InitPortalMetrics(StartStreamingRequest ssr)
        {
            try
            {
                PortalMetricsManager metricsManager = PortalMetricsManager.Instance;
                metricsManager.Init(ssr.ApiEndpoint);
                metricsManager.SetMultiSession(ssr.IsMultiSession);
                metricsManager.SetSessionDimensions();
                metricsManager.ApplyCurrentDimensionsToQueuedMetrics();

                // to start timer of clicking to first frame time that was emitting same session dimensions
                if (ssr.ApplicationClickTimeInUtc.HasValue)
                {
                    metricsManager.StartTimer("clickToFirstFrameTime:windows", (long)ssr.ApplicationClickTimeInUtc);
                    metricsManager.AddEvent("clickToFirstFrameStarted:windows");
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to initialize PortalMetricsManager", e);
            }
        }

        /// <summary>
        /// A first-try QUIC success emits 0 and a second-try success emits 1.
        /// </summary>
        private void EmitQuicRetryMetric(int retries) 
        {
            try
            {
                AppStreamMetricHandler.EmitCount("QuicRetries", retries);
            }
            catch(Exception e)
            {
                Log.Error("Error while emitting QuicRetriesMetric", e);
            }
        }

        /// <summary>
        /// Emitted once per probe round in which no endpoint answered, just before ProbeEndpoints
        /// throws.
        /// </summary>
        private void EmitAllProbesFailedMetric()
        {
            try
            {
                AppStreamMetricHandler.EmitCount("AllProbesFailed", 1);
            }
            catch(Exception e)
            {
                Log.Error("Error while emitting QuicRetriesMetric", e);
            }
        }

        /// <summary>
        /// Emitted as 0 or 1 on every call that reaches it, so successful QUIC selections are
        /// counted alongside fallbacks.
        /// </summary>
        private void EmitTransportFallbackMetric(bool isFallback)
        {
            try
            {
                AppStreamMetricHandler.EmitCount("TransportFallback", isFallback ? 1 : 0);
            }
            catch(Exception e)
            {
                Log.Error("Error while emitting TransportFallbackMetric", e);
            }
        }

        /// <summary>
        /// Called without await from InitializeWith, so every exception has to be caught here; the
        /// catch logs and ends the flow. It adds a SAML state to the landing URL, tries the
        /// extension path when switched on, and otherwise, or after an extension fallback, opens
        /// the URL in an external browser and waits on a named pipe whose message OnMessageReceived
        /// passes to StartEucSamlStreaming.
        /// </summary>
        private async Task InitializeEucSamlFlowAsync(string eucLandingPageUrl, string preferredBrowser = null)
        {
            try
            {
                var samlState = new CreateSamlState();
                var uriBuilder = new UriBuilder(eucLandingPageUrl);
                var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);

                // Log all query parameters for debugging
                Log.Info($"URL query parameters: {uriBuilder.Query}");

                // Extract preferred browser from URL parameters if not provided directly
                if (string.IsNullOrEmpty(preferredBrowser))
                {
                    // The URL's preferredBrowser value is used only when the caller passed none.
                    preferredBrowser = queryParams["preferredBrowser"];
                    Log.Info($"Extracted preferred browser from URL: {preferredBrowser ?? "null"}");
                }

                // Extract the session ID from the URL query parameters
                var sessionId = queryParams["sessionid"];
                // Keys in the collection from ParseQueryString match without regard to case, so
                // "SessionId" also counts; with no session id the flow stops and the access URL is
                // cleared.
                if (sessionId == null)
                {
                    Log.Warn("SessionId is null, returning from InitializeEucSamlFlow");
                    MainPage.AccessUrl = null;
                    return;
                }

                // Update the state query parameter with the generated SAML state
                queryParams["state"] = samlState.GetSamlState(sessionId);
                // Writing the collection back re-encodes every parameter, the new state included,
                // into the URL that both paths below open.
                uriBuilder.Query = queryParams.ToString();

                // Extension SSO: try the extension fast path first, falling back on a T1 miss.
                if (ExtensionSsoProtocol.IsSwitchOn() && ExtensionSsoProtocol.IsValidSessionId(sessionId))
                {
                    Log.Info($"Extension SSO mode: extension-mode pipe for sessionId {sessionId}; waiting up to {ExtensionSsoT1Milliseconds} ms (connect timeout) for the relay.");
                    NamedPipeServer.ExtensionSsoOutcome outcome = default;
                    // The catch recomputes this from whether the pipe server object was created,
                    // so the initial value only stands when the try completes without setting a
                    // new one.
                    string reason = "pipe_create_failed";
                    NamedPipeServer extensionPipeServer = null;
                    try
                    {
                        var extensionPipe = ExtensionSsoProtocol.PipeNameFor(sessionId);
                        extensionPipeServer = NamedPipeServer.CreateForExtension(extensionPipe);

                        // Reset the handoff failure flags for this attempt.
                        _extensionSsoHandoffFailed = false;
                        // The reset happens before the handler is attached, so no result from this
                        // attempt can be wiped.
                        _extensionSsoHandoffFailedAfterNavigation = null;

                        // Subscribed before RunExtensionSsoAsync so a result arriving during the
                        // wait reaches OnExtensionSsoResult.
                        extensionPipeServer.MessageReceived += OnExtensionSsoResult;

                        // Waits up to ExtensionSsoT1Milliseconds for the relay before treating the
                        // extension as absent.
                        outcome = await extensionPipeServer.RunExtensionSsoAsync(
                            uriBuilder.ToString(), sessionId, TimeSpan.FromMilliseconds(ExtensionSsoT1Milliseconds));

                        // ExtensionSsoErrorReason takes precedence; the failure reason is used
                        // only when it is null.
                        reason = extensionPipeServer.ExtensionSsoErrorReason
                            ?? extensionPipeServer.ExtensionFailureReason;

                        // A connected outcome whose handoff failed counts as an error.
                        if (outcome == NamedPipeServer.ExtensionSsoOutcome.Connected
                            && _extensionSsoHandoffFailed)
                        {
                            // A Connected outcome with the flag set means the result arrived but
                            // the handoff failed before navigation, so it is reclassified as an
                            // error and the browser flow below still runs.
                            outcome = NamedPipeServer.ExtensionSsoOutcome.Error;
                            reason = "handoff_error";
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the pipe had reported ready, the failure counts as an error after
                        // handshake; otherwise it counts as a timeout, which picks the
                        // FallbackAfterT1 metric below.
                        outcome = extensionPipeServer?.ReadyMilliseconds != null
                            ? NamedPipeServer.ExtensionSsoOutcome.Error
                            : NamedPipeServer.ExtensionSsoOutcome.TimedOut;
                        reason = extensionPipeServer == null ? "pipe_create_failed" : "internal_error";
                        Log.Error($"Extension SSO failed unexpectedly ({ex.GetType().Name}).");
                    }

                    // The reason appears in the log only for outcomes other than Connected.
                    Log.Info($"Extension SSO finished: {outcome}{(reason != null && outcome != NamedPipeServer.ExtensionSsoOutcome.Connected ? $" ({reason})" : "")}");
                    EmitExtensionSsoTime("ExtensionSso.RelayConnectTime", extensionPipeServer?.RelayConnectMilliseconds);
                    EmitExtensionSsoTime("ExtensionSso.ReadyTime", extensionPipeServer?.ReadyMilliseconds);
                    // Connected ends the flow here: the handoff either started streaming or failed
                    // after navigation, and in neither case is the browser fallback launched.
                    if (outcome == NamedPipeServer.ExtensionSsoOutcome.Connected)
                    {
                        if (_extensionSsoHandoffFailedAfterNavigation != null)
                        {
                            EmitExtensionSsoMetric(
                                "ExtensionSso.HandoffFailedAfterNavigation",
                                _extensionSsoHandoffFailedAfterNavigation);
                        }
                        else
                        {
                            EmitExtensionSsoMetric("ExtensionSso.Completed", null);
                        }
                        // A failure while disposing the pipe is logged and does not change the
                        // outcome already recorded.
                        try { extensionPipeServer?.Dispose(); }
                        catch (Exception cex) { Log.Warn($"Closing the extension-mode pipe failed ({cex.GetType().Name})."); }
                        return;
                    }

                    // No commit Completed is emitted on the failed paths.
                    try { extensionPipeServer?.Dispose(); }
                    catch (Exception cex) { Log.Warn($"Closing the extension-mode pipe failed ({cex.GetType().Name})."); }
                    // TimedOut picks FallbackAfterT1; Error and every other outcome pick
                    // FallbackAfterHandshake, each with the reason as its dimension.
                    EmitExtensionSsoMetric(
                        outcome == NamedPipeServer.ExtensionSsoOutcome.TimedOut
                            ? "ExtensionSso.FallbackAfterT1"
                            : "ExtensionSso.FallbackAfterHandshake",
                        reason);
                    Log.Warn($"Extension SSO did not complete ({outcome}); falling back to today's flow.");
                    // fall through to today's flow
                }

                // Launch the login page URL in the optimal browser
                Log.Info($"Attempting to launch browser with preferredBrowser: {preferredBrowser ?? "null"}");
                var browserLauncher = new BrowserLauncher();
                // A false return ends the flow without starting the pipe server, so no result can
                // arrive for this session.
                bool launched = browserLauncher.LaunchUrlInOptimalBrowser(uriBuilder.ToString(), preferredBrowser);

                if (!launched)
                {
                    Log.Error("Failed to launch browser");
                    return;
                }
                else
                {
                    Log.Info("Browser launched successfully");
                }

                // Close ongoing update dialog if any
                SendKeys.SendWait("^");

                // Create a named pipe server using the session ID and start the server            
                Log.Info($"Starting named pipe server for sessionId: {sessionId}");
                // This pipe is built from the session id directly, while the extension path uses
                // the name from PipeNameFor; awaiting StartServer keeps this method running until
                // the server returns.
                var pipeServer = new NamedPipeServer(sessionId);

                // EUC Streaming: when the client app receives MessageReceived with the pkce Code verifier, it'll call streamingreqeust with the accesssurl.
                pipeServer.MessageReceived += OnMessageReceived;
                await pipeServer.StartServer();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to initialize EUC Saml Flow", ex);
            }
        }
    }
}
