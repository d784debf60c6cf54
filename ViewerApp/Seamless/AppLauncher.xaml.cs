/*
 * A WPF window that shows the streaming application catalog and leads the user from portal
 * start-up, through Windows logon, into a running session. Initialize authenticates against the
 * portal API, loads the theme, catalog and existing sessions in parallel, fills the bound
 * Applications collection, and then launches a requested app, raises InitSession, or waits for a
 * click. Launch clicks either send a launch message over the data channel when a session is
 * attached or queue the app on the shared StartCatalogRequest and raise InitSession. Session
 * attach and detach arrive through static WindowsSession events that set or clear _currentSession,
 * while data-channel logon messages switch between the catalog and the login curtain. Much of this
 * runs on worker threads, so each change to bound state and to the collection in this class is
 * marshalled through Dispatcher.Invoke.
 */
using ViewerApp.Utils;
using System;
using log4net;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using AppStream.Api;
using ViewerApp.Toolbar;
using AppStream.Model;
using AppStream.Api.Model;
using AppStream.Api.Http;
using System.Linq;
using System.Threading.Tasks;
using AppStream.DataChannel;
using AppStream;
using Photon.DataChannel.Messages;
using AppStream.Components;
using AppStream.Cef;
using AppStream.Log;
using AppStream.Utils;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Web;
using System.Collections.Specialized;
using System.Windows.Shell;
using AppStream.Properties;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using CollectionExtensions;
using Application = System.Windows.Application;

namespace ViewerApp.Seamless
{
    public partial class AppLauncher : DpiWindow, INotifyPropertyChanged
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppLauncher));
        /// <summary>
        /// A new CommandRelay is built on every read of the property; XAML binds it so catalog tile
        /// clicks reach LaunchApplicationIfSessionReady with the clicked entry.
        /// </summary>
        public ICommand LaunchApplicationCommand => new CommandRelay<ApplicationCatalog>(LaunchApplicationIfSessionReady, nameof(LaunchApplicationCommand));
        public ICommand ContextMenuClickCommand => new CommandRelay<string>(ContextMenuClick, nameof(ContextMenuClickCommand));
        /// <summary>
        /// Offered to callers of AsyncTickProgressBar; a bar ticking from 0 to 100 takes 101 ticks,
        /// so about 10 seconds at 100 ms and about 100 seconds at 1000 ms.
        /// </summary>
        public static readonly int TickPeriodMsInitSession = 100; // 10 ticks / sec
        public static readonly int TickPeriodMsOnDemandPolling = 1000; // 1 tick / sec

        /// <summary>
        /// May be raised from a thread-pool thread (Task.Run or a task continuation), so handlers
        /// must not assume they run on the UI thread.
        /// </summary>
        public event EventHandler<InitSessionEventArgs> InitSession;
        public event EventHandler<RoutedEventArgs> RedirectToHome;
        /// <summary>
        /// Static, so subscribers hear every launcher; raised at the start of Initialize and when
        /// closing goes on to terminate.
        /// </summary>
        public static event EventHandler<TimeStampedEventArgs> Launcher_Initializing;
        public static event EventHandler<TimeStampedEventArgs> Launcher_Terminating;

        /// <summary>
        /// Every change in this class goes through Application.Current.Dispatcher, because the
        /// collection is bound to the UI and must only change on the dispatcher thread.
        /// </summary>
        private ObservableCollection<ApplicationCatalog> _applications = new ObservableCollection<ApplicationCatalog>();

        /// <summary>
        /// Set by Initialize; its AppId is overwritten when a click arrives with no session, so the
        /// session started through InitSession knows which app to open.
        /// </summary>
        private StartCatalogRequest _startCatalogRequest;
        /// <summary>
        /// Null means no session is attached, which sends clicks down the InitSession path; set by
        /// the LauncherConnect handler and cleared on disconnect and ResetToPreSession.
        /// </summary>
        private WindowsSession _currentSession;
        /// <summary>
        /// Drives the 30-second timeout of the "checking for apps" spinner started after a
        /// successful logon.
        /// </summary>
        private DispatcherTimer _loadingCatalogTimer;
        /// <summary>
        /// Rebuilt by SetUpApiAuth on each Initialize; reads are null-conditional so a missing
        /// client gives null results instead of exceptions.
        /// </summary>
        private PhotonPortalApiClient _apiClient;
        /// <summary>
        /// Holds the source for the progress animation now running; AsyncTickProgressBar replaces
        /// it and UpdateStatusBarWithCustomMessage cancels it so a custom message is not
        /// overwritten by later ticks.
        /// </summary>
        public CancellationTokenSource statusBarCancellationTokenSource;
        public static AppLauncher appLauncherInstance;
        private Theme _theme;
        /// <summary>
        /// Guards GetAppLauncher so that two threads asking at once still get a single window.
        /// </summary>
        private static readonly object InstanceCreationLock = new();

        /// <summary>
        /// The window is constructed through Dispatcher.Invoke because a WPF window must be created
        /// on the UI thread; calls from any thread then get the same instance, which the
        /// constructor also stores.
        /// </summary>
        public static AppLauncher GetAppLauncher()
        {
            lock (InstanceCreationLock)
            {
                if (appLauncherInstance == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        appLauncherInstance = new AppLauncher());
                }

                return appLauncherInstance;
            }
        }

        /// <summary>
        /// Dependency properties so XAML can bind to them; no metadata is given, so the bools start
        /// false and the string null until the constructor assigns them.
        /// </summary>
        public static readonly DependencyProperty DisplayCatalogProperty = DependencyProperty.Register(
            nameof(DisplayCatalog),
            typeof(bool),
            typeof(AppLauncher));
        public static readonly DependencyProperty DisplayLoginCurtainProperty = DependencyProperty.Register(
            nameof(DisplayLoginCurtain),
            typeof(bool),
            typeof(AppLauncher));

        public static readonly DependencyProperty ProgressBarTextProperty = DependencyProperty.Register(
            nameof(ProgressBarText),
            typeof(string),
            typeof(AppLauncher));

        public static readonly DependencyProperty EnableAppCatalogClicksProperty = DependencyProperty.Register(
            nameof(EnableAppCatalogClicks),
            typeof(bool),
            typeof(AppLauncher));

        public static readonly DependencyProperty ShowToolbarProperty = DependencyProperty.Register(
            nameof(ShowToolbar),
            typeof(bool),
            typeof(AppLauncher));

        public static readonly DependencyProperty ShowPreSessionToolbarProperty = DependencyProperty.Register(
            nameof(ShowPreSessionToolbar),
            typeof(bool),
            typeof(AppLauncher));

        public bool DisplayCatalog
        {
            get
            { return (bool)GetValue(DisplayCatalogProperty); }
            set
            { SetValue(DisplayCatalogProperty, value); }
        }

        public bool DisplayLoginCurtain
        {
            get
            { return (bool)GetValue(DisplayLoginCurtainProperty); }
            set
            { SetValue(DisplayLoginCurtainProperty, value); }
        }

        public string ProgressBarText
        {
            get
            { return (string)GetValue(ProgressBarTextProperty); }
            private set
            { SetValue(ProgressBarTextProperty, value); }
        }
        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the calling thread waits until the UI has applied
        /// the value; the tick loop relies on this to pace itself with the screen.
        /// </summary>
        private void SetStatusBarValue(double value, bool isIndeterminate = false) =>
            Dispatcher.Invoke(() =>
            {
                pbStatus.Value = value;
                pbStatus.IsIndeterminate = isIndeterminate;
            });

        /// <summary>
        /// Besides the text, the automation name is set and keyboard focus moved to the label so
        /// screen readers announce each status change; any exception is logged and not passed to
        /// the caller.
        /// </summary>
        private void SetStatusBarText(string text) =>
            Dispatcher.Invoke(() =>
            {
                try
                {
                    ProgressBarText = text;
                    AutomationProperties.SetName(pbTextAbove, text);
                    pbTextAbove.Focusable = true;
                    Keyboard.Focus(pbTextAbove);
                }
                catch (Exception e)
                {
                    Log.Warn("Caught exception updating progress bar text", e);
                }
            });

        /// <summary>
        /// Cancels the running tick animation first; otherwise its next tick would overwrite this
        /// value and its finish step would replace this message.
        /// </summary>
        public void UpdateStatusBarWithCustomMessage(string message, int pbValue, bool isIndeterminate = false)
        {
            statusBarCancellationTokenSource?.Cancel();
            SetStatusBarText(message);
            SetStatusBarValue(pbValue, isIndeterminate);
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the bar keeps its layout space and the window does not
        /// shift when it toggles.
        /// </summary>
        public void SetProgressBarVisibility(bool visible) =>
            Dispatcher.Invoke(() =>
            {
                var visibility = visible ? Visibility.Visible : Visibility.Hidden;
                pbStatusContainer.Visibility = visibility;
            });

        public bool EnableAppCatalogClicks
        {
            get
            { return (bool)GetValue(EnableAppCatalogClicksProperty); }
            set
            { SetValue(EnableAppCatalogClicksProperty, value); }
        }

        public bool ShowToolbar
        {
            get
            { return (bool)GetValue(ShowToolbarProperty); }
            set
            { SetValue(ShowToolbarProperty, value); }
        }

        public bool ShowPreSessionToolbar
        {
            get
            { return (bool)GetValue(ShowPreSessionToolbarProperty); }
            set
            { SetValue(ShowPreSessionToolbarProperty, value); }
        }

        /// <summary>
        /// Private so instances come only from GetAppLauncher; DataContext is set before
        /// InitializeComponent so the XAML bindings resolve against this window's own properties.
        /// </summary>
        private AppLauncher()
        {
            DataContext = this;
            InitializeComponent();
            DisplayCatalog = true;
            IsCheckingForApps = true;
            ShowToolbar = false;
            ShowPreSessionToolbar = true;
            // Created here, on the UI thread, so its Tick callbacks run on that thread and may set
            // bound properties directly.
            _loadingCatalogTimer = new DispatcherTimer();
            ProgressBarText = string.Empty;
            // Turns collection changes into a PropertyChanged for Applications.
            _applications.CollectionChanged += new NotifyCollectionChangedEventHandler(ApplicationsContentCollectionChanged);
            // The session events are static on WindowsSession, so this window hears connects and
            // disconnects of any session without holding a reference to one.
            WindowsSession.LauncherConnect += CurrentSession_LauncherConnect;
            WindowsSession.LauncherDisconnect += CurrentSession_LauncherDisconnect;
            // Subscribes to the shared data channel instance so logon prompts and results from the
            // remote side switch the curtain on and off.
            PhotonDataChannel dataChannel = PhotonDataChannel.GetInstance();
            dataChannel.RequestDisplayLogonFormReceived += new Action<Photon.DataChannel.Messages.RequestDisplayLogonFormMessage>(RequestDisplayLogonForm);
            dataChannel.LogonResultReceived += new Action<Photon.DataChannel.Messages.LogonResultMessage>(LogonResultReceived);
            FleetLoginControl.LogonRequestSent += new Action<string>(LogonRequestSent);
            FleetLoginControl.LogonRequestFailed += LogonRequestFailed;
            appLauncherInstance = this;
        }

        /// <summary>
        /// Payload of WindowsSession's static LauncherConnect and LauncherDisconnect events,
        /// carrying the session that attached or detached.
        /// </summary>
        public class AssociateLauncherEventArgs : EventArgs
        {
            public WindowsSession WindowsSession { get; set; }
        }

        /// <summary>
        /// AppClickTimeUtc is set from a click as Unix epoch milliseconds; this class never sets
        /// IsOnDemand or IsReconnect, so they stay false in every event it raises.
        /// </summary>
        public class InitSessionEventArgs : EventArgs
        {
            public StartCatalogRequest StartCatalogRequest { get; set; }
            public bool IsOnDemand { get; set; }
            public double? AppClickTimeUtc { get; set; }
            public bool IsReconnect { get; set; }
        }

        private bool _isCheckingForApps;

        /// <summary>
        /// A plain property with manual notification rather than a dependency property, so it can
        /// be set from any thread; the event fires on every set, even when the value is unchanged.
        /// </summary>
        public bool IsCheckingForApps
        {
            get
            { return _isCheckingForApps; }
            set
            {
                _isCheckingForApps = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckingForApps)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public ObservableCollection<ApplicationCatalog> Applications => _applications;
        /// <summary>
        /// Only Add, Remove and Reset raise the notification; Replace and Move do not.
        /// </summary>
        public void ApplicationsContentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add ||
                e.Action == NotifyCollectionChangedAction.Remove ||
                e.Action == NotifyCollectionChangedAction.Reset)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Applications)));
            }
        }

        /// <summary>
        /// Blocks its caller while it waits for the theme and catalog tasks, then chooses one of
        /// three ways forward. ResetToPreSession runs first so a repeated call starts from an empty
        /// catalog and no theme.
        /// </summary>
        public void Initialize(StartCatalogRequest startCatalogRequest)
        {
            ResetToPreSession();
            UpdateStatusBarWithCustomMessage("Initializing App Launcher", 0, isIndeterminate: true);
            Launcher_Initializing?.Invoke(this, new TimeStampedEventArgs());
            // Throws when browser cookies cannot be collected, which stops Initialize before any
            // portal query is started.
            SetUpApiAuth(startCatalogRequest);

            // Started first so the session query overlaps the theme and catalog loads; the
            // exception is rethrown so the task ends faulted, which the continuation below reads
            // as no sessions.
            var checkSessionTask = Task.Run(() =>
            {
                try
                {
                    Log.Info("Starting query for existing sessions...");
                    return _apiClient?.GetSessions();
                }
                catch (Exception e)
                {
                    Log.Error("Query for existing sessions failed.", e);
                    throw;
                }

            });

            var applicationCatalog = AppCatalog.GetInstance();

            var getThemeTask = Task.Run(() =>
            {
                return _apiClient?.GetTheme();
            });

            var catalogResultTask = Task.Run(() =>
            {
                return applicationCatalog.GetCatalog();
            });

            _startCatalogRequest = startCatalogRequest;
            AppStreamClientMetadataFactory.StartCatalogRequest = startCatalogRequest;
            SetUpJumpList();

            try
            {
                // GetAwaiter().GetResult() rethrows the task's own exception instead of an
                // AggregateException, which is what lets the HttpClientException clause match.
                _theme = getThemeTask.GetAwaiter().GetResult();
            }
            catch (HttpClientException e)
            {
                Log.Warn($"AppLauncher.Initialize - failed to get theme due to http exception: ", e);
            }
            catch (Exception e)
            {
                Log.Error($"AppLauncher.Initialize - failed to get theme due to exception: ", e);
            }

            // A missing or invalid theme is swapped for the default, so the dispatcher block below
            // can read _theme without null checks.
            if ((_theme == null) || (!_theme.isValid()))
            {
                _theme = Theme.GenerateDefaultTheme();
            }

            // Catalog failures are not caught, so they leave Initialize at this point and none of
            // the launch paths below run.
            var catalogResult = catalogResultTask.GetAwaiter().GetResult();
            // Each catalog overwrites the DesktopViewEnabled and IsElasticFleet flags, so with
            // several catalogs the last one decides both.
            catalogResult.ForEach(catalog =>
            {
                AppStreamClientMetadataFactory.DesktopViewEnabled = catalog.DesktopViewEnabled;
                AppStreamClientMetadataFactory.IsElasticFleet = FleetType.ELASTIC.ToString().Equals(catalog.FleetType);
                catalog.Applications.ForEach(application =>
                {
                    // Disabled apps never reach the view; a missing DisplayName falls back to
                    // Name, and portal entries are marked IsDynamic false so
                    // ClearCatalog(onlyClearDynamic: true) keeps them.
                    if (!application.Enabled) return;
                    Log.Info("Updating Application Catalog View with Application : " + application.DisplayName + " : " + application.Name);
                    ApplicationCatalog displayableApplication = new ApplicationCatalog
                    {
                        AppName = application.Name,
                        DisplayName = application.DisplayName ?? application.Name,
                        IconUrl = application.IconURL,
                        AppId = application.AppId,
                        AppSourceArn = application.AppSourceArn,
                        LaunchPath = application.LaunchDetails?.ExecutablePath,
                        IsDynamic = false
                    };
                    InsertAppToCatalog(displayableApplication);
                });
            });


            // Desktop view turns seamless windows off and adds a synthetic tile placed at index 0
            // with Insert rather than SortedInsert, so it sits ahead of the sorted apps.
            if (AppStreamClientMetadataFactory.DesktopViewEnabled) {
                App.Configuration.SeamlessWindows = false;
                ApplicationCatalog desktopViewApp = new ApplicationCatalog
                {
                    AppName = "as2_desktopview",
                    DisplayName = AppStream.Properties.Resources.DesktopViewIconDisplayName,
                    IconUrl = "pack://application:,,,/Resources/photon-icon-desktop-view.png",
                    IsDynamic = false
                };
                Application.Current.Dispatcher.Invoke(() => _applications.Insert(0, desktopViewApp));
            }
            Dispatcher.Invoke(() =>
            {
                // The logo is loaded only for a pack URI or a valid URL; otherwise the image stays
                // empty from the reset.
                if (!string.IsNullOrEmpty(_theme.OrganizationLogoURL))
                {
                    if (AppStreamUtils.IsPackUri(_theme.OrganizationLogoURL) || AppStreamUtils.IsValidUrl(_theme.OrganizationLogoURL))
                    {
                        ThemeLogoImage.Source = new BitmapImage(new Uri(_theme.OrganizationLogoURL, UriKind.Absolute));
                    }
                }
                IsCheckingForApps = false;
                FooterLinksItemsControl.ItemsSource = _theme.FooterLinks;
            });

            // A request naming an AppId launches it at once, and with no session attached that
            // raises InitSession carrying the AppId; the dynamic catalog starts a session right
            // away; otherwise the session query decides.
            if (startCatalogRequest.AppId != null)
            {
                ApplicationCatalog appToLaunch = new ApplicationCatalog();
                appToLaunch.AppName = startCatalogRequest.AppId;
                Dispatcher.Invoke(() => LaunchApplicationIfSessionReady(appToLaunch));
            }
            // If DynamicApplicationCatalog is supported, always launch a session,
            // so user can see their applications as soon as possible
            else if (applicationCatalog.IsDynamicApplicationCatalogEnabled()) {
                Dispatcher.Invoke(() => ShowPreSessionToolbar = false);
                InitSession?.Invoke(this, new InitSessionEventArgs { StartCatalogRequest = _startCatalogRequest });
            }
            else
            {
                // The continuation runs on a pool thread, so the UI changes go through
                // Dispatcher.Invoke and InitSession is raised off the UI thread.
                checkSessionTask.ContinueWith(checkTask =>
                {
                    Log.Info("Finishing querying for existing sessions.");
                    var sessions = (checkTask.IsFaulted) ? null : checkTask.Result;

                    // Any existing session is enough to start streaming; only the first one is
                    // logged, and its details are not passed on.
                    if (sessions?.Sessions?.Count > 0)
                    {
                        Log.Info("Existing session found. Launching session");
                        Log.Info(sessions.Sessions[0].ToLoggableString());
                        Dispatcher.Invoke(() => ShowPreSessionToolbar = false);
                        InitSession?.Invoke(this, new InitSessionEventArgs { StartCatalogRequest = _startCatalogRequest });
                    }
                    else
                    {
                        Log.Info("No existing sessions found. Enabling app clicks");
                        // With no session the user picks an app: the start prompt is shown and
                        // tile clicks are enabled.
                        Dispatcher.Invoke(() =>
                        {
                            UpdateStatusBarWithCustomMessage(AppStream.Properties.Resources.AppLauncherProgressBarStartText, 0, false);
                            EnableAppCatalogClicks = true;
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Applies the bounds to the shared singleton rather than to this; nothing happens if
        /// either the singleton or the bounds is null.
        /// </summary>
        public void SetWindowBounds(WindowBounds bounds)
        {
            if (appLauncherInstance != null && bounds != null)
            {
                Log.Info($"Setting AppLauncher bounds to match: {bounds}");
                var rect = bounds.Rect;

                appLauncherInstance.Top = bounds.Rect.Top;
                appLauncherInstance.Left = bounds.Rect.Left;
                appLauncherInstance.Width = bounds.Rect.Width;
                appLauncherInstance.Height = bounds.Rect.Height;
                appLauncherInstance.WindowState = bounds.State;
            }
        }

        /// <summary>
        /// Puts every bound flag back to its pre-session value, drops the theme and logo, and
        /// clears the whole catalog, portal entries included, so Initialize must run again to
        /// refill it.
        /// </summary>
        public void ResetToPreSession()
        {
            Dispatcher.Invoke(() =>
            {
                _currentSession = null;
                ShowToolbar = false;
                toolbar.DataContext = null;
                ShowPreSessionToolbar = true;
                EnableAppCatalogClicks = false;
                DisplayCatalog = true;
                IsCheckingForApps = true;
                DisplayLoginCurtain = false;
                UpdateStatusBarWithCustomMessage("", 0);
                pbTextAbove.Focusable = false;
                ThemeLogoImage.Source = null;
                FooterLinksItemsControl.ItemsSource = null;
                _theme = null;
            });
            ClearCatalog();
        }

        /// <summary>
        /// The StartStreamingRequest stored on the shared factory is read later by
        /// RequestDisplayLogonForm for the user name.
        /// </summary>
        private void SetUpApiAuth(StartCatalogRequest startCatalogRequest)
        {
            var apiEndpoint = startCatalogRequest.ApiEndpoint;
            var fleetName = startCatalogRequest.FleetName;

            var csrfToken = startCatalogRequest.CSRFToken;
            AppStreamClientMetadataFactory.StartStreamingRequest = new StartStreamingRequest() { CSRFToken = csrfToken, ApiEndpoint = apiEndpoint };
            if (!AppStreamBrowserUtils.RevisitAuthCookies(AppStreamClientMetadataFactory.StartStreamingRequest)) {
                throw new System.InvalidOperationException(@"Unable to collect browser authentication cookies.");
            }
            _apiClient = new PhotonPortalApiClient(apiEndpoint);
        }

        private void ContextMenuClick(string appname)
        {
            Log.Info("TODO! Context menu click. App clicked = " + appname);
        }

        /// <summary>
        /// Must be called on the UI thread, since it sets dependency properties and pbStatus
        /// directly. For elastic fleets the text after "app-block/" in AppSourceArn is stored, so
        /// "prefix/app-block/Editor" stores "Editor"; if the marker is absent the stored value is
        /// left as it was.
        /// </summary>
        private void LaunchApplicationIfSessionReady(ApplicationCatalog app)
        {
            // appSourceArns are the same as appids for Exclusive Catalog browsing, launching directly with appId
            // For Elastic Catalog browsing, update catalog appname to be just the app-block
            if (AppStreamClientMetadataFactory.IsElasticFleet)
            {
                var splitAppBlock = new string[] { "app-block/" };
                var sourceArnParts = app.AppSourceArn?.Split(splitAppBlock, StringSplitOptions.None);
                if (sourceArnParts != null && sourceArnParts.Length > 1)
                {
                    AppStreamClientMetadataFactory.LaunchedAppSourceArn = sourceArnParts[1];
                    Log.Info("Saving clicked app-block as: " + AppStreamClientMetadataFactory.LaunchedAppSourceArn);
                }
            }
            // The entry is captured before the work moves to the pool, and clicks are disabled at
            // once so a second click cannot start another launch while this one is pending.
            string appName = app.AppName;
            EnableAppCatalogClicks = false;
            ShowPreSessionToolbar = false;
            pbStatus.Value = 0;
            // The rest runs on a pool thread so the click handler returns at once.
            Task.Run(async () =>
            {
                long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Log.Info("Received launch app request from receiver...");
                if (_currentSession != null)
                {
                    Log.Info("Currently in session. Launching app");
                    string appDisplayName = !string.IsNullOrWhiteSpace(app.DisplayName) ? app.DisplayName : app.AppName;
                    // Animates at 5 ms per tick, so from 0 the bar fills in about half a second;
                    // the source is kept only in statusBarCancellationTokenSource.
                    AsyncTickProgressBar(5, pbStatus, loadingText: $"Launching application: {appDisplayName}", finishedText: appDisplayName + " launched");
                    await SendLaunchApplicationCommand(appName);
                }
                else
                {
                    Log.Info("Not in session. Queueing app launch and initializing session");
                    // Mutates the shared request so the session that InitSession starts carries
                    // this app.
                    _startCatalogRequest.AppId = appName;
                    InitSession?.Invoke(this, new InitSessionEventArgs
                    {
                        StartCatalogRequest = _startCatalogRequest,
                        AppClickTimeUtc = (double?)startTime
                    });
                }
            });
        }

        /// <summary>
        /// Clicks are enabled again before the launch message is awaited, so the user can pick
        /// another app while this one is in flight; failures are logged and not rethrown.
        /// </summary>
        private async Task SendLaunchApplicationCommand(string appName)
        {
            try
            {
                Log.Info($"SendLaunchApplicationCommand for {appName}");
                var launchRequest = new Photon.DataChannel.Messages.LaunchAppRequest
                {
                    AppId = appName,
                    LaunchParams = null // No support for launch params yet
                };

                Dispatcher.Invoke(() => EnableAppCatalogClicks = true);
                Log.Info($"Launching app: {appName}");
                await AppStream.DataChannel.PhotonDataChannel.GetInstance().LaunchApp(launchRequest);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to Launch Application: ", ex);
            }
        }

        /// <summary>
        /// Animates pb one step per tick up to 100 and then shows finishedText at 100. For example,
        /// at value 40 with tickPeriod 5 it runs 61 ticks, about 305 ms plus dispatcher time.
        /// Cancelling the returned source stops the loop at its next check and suppresses the
        /// finish message.
        /// </summary>
        public CancellationTokenSource AsyncTickProgressBar(int tickPeriod, ProgressBar pb, string loadingText, string finishedText = null, bool finishIndeterminate = false, bool showProgressBar = true)
        {
            SetProgressBarVisibility(showProgressBar);

            CancellationTokenSource newCTS = new CancellationTokenSource();
            CancellationToken progressToken = newCTS.Token;
            // The previous animation is cancelled before the field is replaced, so only one loop
            // writes the bar at a time.
            statusBarCancellationTokenSource?.Cancel();
            statusBarCancellationTokenSource = newCTS;
            // The loop starts from the bar's current value rather than 0; a value already above
            // 100 skips the ticks and goes straight to the finish step.
            double currentVal = Dispatcher.Invoke(() => pb.Value);
            SetStatusBarText(loadingText);

            Log.Info($"Starting receiver progress bar tick with tickPeriod: {tickPeriod}ms for loading event: '{loadingText}'");

            Task.Run(() =>
            {
                try
                {
                    for (var tick = currentVal; tick <= 100; tick++)
                    {
                        if (progressToken.IsCancellationRequested)
                        {
                            Log.Info($"Cancelling progress bar tick for loading event: {loadingText}");
                            break;
                        }
                        SetStatusBarValue(tick);

                        Thread.Sleep(tickPeriod);
                    }

                    // Display final complete state unless caller canceled
                    if (finishedText != null && (!progressToken.IsCancellationRequested))
                    {
                        UpdateStatusBarWithCustomMessage(finishedText, 100, finishIndeterminate);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Exception while ticking progress bar.", e);
                }
            }, progressToken);

            return newCTS;
        }

        /// <summary>
        /// Shows the spinner and restarts a 30-second timer whose tick turns it off; Stop before
        /// Start means a second call restarts the full 30 seconds.
        /// </summary>
        public void StartCheckingForAppSpinner () {
            IsCheckingForApps = true;
            _loadingCatalogTimer?.Stop();
            _loadingCatalogTimer.Tick += new EventHandler(CheckingForAppEventHandler);
            _loadingCatalogTimer.Interval = new TimeSpan(0,0,30);
            _loadingCatalogTimer?.Start();
        }   

        private void CheckingForAppEventHandler(object sender, EventArgs e) {
            IsCheckingForApps = false;
            _loadingCatalogTimer?.Stop();
        }
        
        /// <summary>
        /// With onlyClearDynamic the entries whose IsDynamic is true are removed, keeping the
        /// portal catalog and the desktop view tile; otherwise everything is removed.
        /// </summary>
        public void ClearCatalog(bool onlyClearDynamic = false)
        {
            if (onlyClearDynamic)
            {
                Application.Current.Dispatcher.Invoke(() => _applications.RemoveAll(app => { return app.IsDynamic; }));
            } 
            else
            {
                Application.Current.Dispatcher.Invoke(() => _applications.Clear());
            }
        }

        public void RemoveFromAppCatalog(ApplicationCatalog app)
        {
            Application.Current.Dispatcher.Invoke(() => _applications.Remove(app));
        }

        /// <summary>
        /// SortedInsert places the entry by that extension's ordering, so the view stays sorted
        /// without re-sorting the whole collection.
        /// </summary>
        public void InsertAppToCatalog(ApplicationCatalog app)
        {
            Application.Current.Dispatcher.Invoke(() => _applications.SortedInsert(app));
        }

        /// <summary>
        /// Reuses the jump list already attached to the application, or starts an empty one when
        /// none exists.
        /// </summary>
        private JumpList GetCurrentJumpList()
        {
            JumpList jumplist = JumpList.GetJumpList(Application.Current);
            if (jumplist == null)
            {
                jumplist = new JumpList();
            }
            return jumplist;
        }

        /// <summary>
        /// Replaces the taskbar jump list with two tasks; a JumpTask without ApplicationPath starts
        /// the current executable, here with the /QuitApp or /Disconnect argument.
        /// </summary>
        private void SetUpJumpList()
        {
            Dispatcher.Invoke(() =>
            {
                JumpList jumplist = GetCurrentJumpList();
                ClearJumpList(jumplist);

                AddJumpTask(jumplist, @"/QuitApp", AppStream.Properties.Resources.JumpListQuitAppText);
                AddJumpTask(jumplist, @"/Disconnect", AppStream.Properties.Resources.JumpListDisconnectText);
                jumplist.Apply();
                JumpList.SetJumpList(Application.Current, jumplist);
            });
        }

        private void AddJumpTask(JumpList jumplist, string argument, string title)
        {
            var jumpTask = new JumpTask
            {
                Arguments = argument,
                Title = title
            };

            jumplist.JumpItems.Add(jumpTask);
        }

        /// <summary>
        /// Called from inside SetUpJumpList's dispatcher block; a nested Dispatcher.Invoke on the
        /// UI thread runs inline, so the list is cleared before the new tasks are added.
        /// </summary>
        private void ClearJumpList(JumpList jumplist)
        {
            Dispatcher.Invoke(() =>
            {
                jumplist?.JumpItems?.Clear(); 
                jumplist.Apply();
                JumpList.SetJumpList(Application.Current, jumplist);
            });
        }

        /// <summary>
        /// Sent by the remote side when Windows logon is needed: the catalog is hidden, the left
        /// toolbar menu disabled, and the login control offered password and/or smart card as the
        /// message allows.
        /// </summary>
        private void RequestDisplayLogonForm(RequestDisplayLogonFormMessage msg)
        {
            UpdateStatusBarWithCustomMessage("", 0);
            Dispatcher.Invoke(() =>
            {
                toolbar.menuLeftPart.IsEnabled = false;
                DisplayCatalog = false;
                FleetLoginControl.EnableInputs(true);
                FleetLoginControl.UserName = AppStreamClientMetadataFactory.StartStreamingRequest.UserName;
                FleetLoginControl.SetAuthType(msg.PasswordLogonEnabled, msg.SmartCardLogonEnabled);
                DisplayLoginCurtain = true;
            });
        }

        /// <summary>
        /// On success both login timers are stopped and metrics flushed, and with a dynamic catalog
        /// the spinner runs while session apps arrive. On failure the timers are aborted, and the
        /// curtain is shown again only when CertificateAuthFallback is nonzero; otherwise the UI is
        /// left as it is.
        /// </summary>
        private void LogonResultReceived(LogonResultMessage msg)
        {
            Log.Info($"AppLauncher handling LogonResultReceived. Success: {msg.Success}");
            if (msg.Success)
            {
                try
                {
                    var metrics = PortalMetricsManager.Instance;
                    metrics.StopTimer("authenticateWithUsernameAndPasswordTime:windows");
                    metrics.StopTimer("authenticateWithCertificateTime:windows");
                    metrics.Flush();
                }
                catch (Exception e)
                {
                    Log.Warn("Failed to emit login metrics", e);
                }

                // Started before the curtain is lowered, so the catalog appears with the spinner
                // already showing.
                if (AppCatalog.GetInstance().IsDynamicApplicationCatalogEnabled()) StartCheckingForAppSpinner();
                
                Dispatcher.Invoke(() =>
                {
                    DisplayLoginCurtain = false;
                    DisplayCatalog = true;
                    toolbar.menuLeftPart.IsEnabled = true;
                });
            }
            else
            {
                try
                {
                    var metrics = PortalMetricsManager.Instance;
                    metrics.AbortTimer("authenticateWithUsernameAndPasswordTime:windows");
                    metrics.AbortTimer("authenticateWithCertificateTime:windows");
                }
                catch (Exception e)
                {
                    Log.Warn("Failed to abort login timers", e);
                }

                UpdateStatusBarWithCustomMessage("", 0);
                if (msg == null || msg.CertificateAuthFallback != 0)
                {
                    Dispatcher.Invoke(() =>
                    {
                        toolbar.menuLeftPart.IsEnabled = false;
                        DisplayCatalog = false;
                        DisplayLoginCurtain = true;
                    });
                }
            }
        }

        /// <summary>
        /// Starts the password timer that LogonResultReceived later stops or aborts, and shows an
        /// indeterminate full bar with the user name until the result arrives.
        /// </summary>
        private void LogonRequestSent(string userName)
        {
            Log.Info($"Initiating logon request...");
            try
            {
                PortalMetricsManager.Instance.StartTimer("authenticateWithUsernameAndPasswordTime:windows");
            }
            catch (Exception e)
            {
                Log.Warn("Failed to start login timer", e);
            }

            UpdateStatusBarWithCustomMessage(string.Format(AppStream.Properties.Resources.LoginSpinnerTextTemplate, userName), 100, isIndeterminate: true);
        }

        private void LogonRequestFailed()
        {
            UpdateStatusBarWithCustomMessage("Domain logon failed", 0);
        }

        /// <summary>
        /// Opens footer links in the local browser only when the URI passes the URL check; anything
        /// else is only logged.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Documents.Hyperlink)
            {
                var hyperlink = (System.Windows.Documents.Hyperlink)sender;
                var stringUrl = hyperlink?.NavigateUri?.ToString();
                if (stringUrl != null && AppStreamUtils.IsValidUrl(stringUrl))
                {
                    AppStreamUtils.OpenUrlInLocalBrowserConsumeException(stringUrl);
                }
                else
                {
                    Log.Info("AppLauncher.Hyperlink_Click - not a valid url: " + stringUrl);
                }
            }
        }

        private void MenuRedirectToHome_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Info("RedirectToHome clicked in AppLauncher");
            RedirectToHome?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Hooks the session's notification list so new notifications flash the taskbar, hands the
        /// connection's input component to the login control, then switches to the in-session
        /// toolbar. The first two steps are skipped with an error log when their objects are
        /// missing.
        /// </summary>
        private void CurrentSession_LauncherConnect(object sender, AssociateLauncherEventArgs e)
        {
            if (e.WindowsSession?.currentNotificationManager?.NotificationsList != null)
            {
                e.WindowsSession.currentNotificationManager.NotificationsList.CollectionChanged += HandleWindowsSessionNotification;
            }
            else
            {
                Log.Error($"Could not set up NotificationsList CollectionChanged watcher. Notifications won't cause TaskBar flash");
            }
            if (e.WindowsSession?.currentConnection != null)
            {
                FleetLoginControl.InputComponent = e.WindowsSession.currentConnection.Input;
            }
            else
            {
                Log.Error("Could not set up FleetLoginControl InputComponent. Bundles expecting manual ESC keys (01-22-2019 and before) will not receive them");
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                // _currentSession is set on the UI thread in the same step as the toolbar switch,
                // so the click path sees the session together with the in-session toolbar.
                toolbar.DataContext = e.WindowsSession;
                _currentSession = e.WindowsSession;
                ShowPreSessionToolbar = false;
                ShowToolbar = true;
            });
        }

        /// <summary>
        /// Stops the spinner timer without resetting IsCheckingForApps, drops only session-provided
        /// apps, and returns to the no-session state while keeping the portal catalog visible.
        /// </summary>
        private void CurrentSession_LauncherDisconnect(object sender, AssociateLauncherEventArgs e)
        {
            _loadingCatalogTimer?.Stop();
            ClearCatalog(onlyClearDynamic: true);
            Application.Current.Dispatcher.Invoke(() =>
            {
                toolbar.DataContext = null;
                _currentSession = null;
                ShowToolbar = false;
                EnableAppCatalogClicks = false;
            });
        }

        private void HandleWindowsSessionNotification(object sender, NotifyCollectionChangedEventArgs args)
        {
            Log.Info("NotificationList collection was changed...");
            // Only additions flash the window; removals and resets, which have no NewItems, do
            // not.
            if (args.NewItems != null)
            {
                WinApiHelper.SetWindowFlash(this);
            }
        }

        /// <summary>
        /// In seamless mode with a live connection the close is cancelled and the window minimized,
        /// so the session keeps running; in every other case Launcher_Terminating is raised and the
        /// close goes ahead.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Log.Info("AppLauncher onClosing event...");

            if (App.Configuration.SeamlessWindows)
            {
                Log.Info("OnClosing: Seamless mode detected");

                if (_currentSession?.currentConnection?.IsConnected ?? false)
                {
                    e.Cancel = true;
                    Log.Info("OnClosing: Minimizing AppLauncher");
                    WindowState = WindowState.Minimized;
                } 
                else 
                {
                    Log.Info("OnClosing: Currently not in session. Invoking MainWindow termination");
                    Launcher_Terminating?.Invoke(this, new TimeStampedEventArgs());
                }
            }
            else
            {
                Log.Info("OnClosing: Classic mode detected. Invoking MainWindow termination");
                Launcher_Terminating?.Invoke(this, new TimeStampedEventArgs());
            }
        }
    }
}
