/*
 * Drives the in-session viewer for one streaming connection at a time. Show wires an
 * IDcvConnection into toolbars, dialogs, shortcuts, and display, audio and webcam events, and the
 * disconnect handler tears them down again on the UI thread. Window, DPI and scaling changes
 * become single-monitor layout requests. Fullscreen builds a SecondaryWindow and VisualWindow pair
 * per monitor and requests multi-monitor layouts, and each request is logged in
 * layoutRequestHistory so the server's answer can be checked. Post-connect tasks wait until both
 * the data and display channels report ready, and an initialization countdown makes disconnect
 * wait for Show's background tasks.
 */
using AppStream;
using AppStream.Api;
using AppStream.Api.Model;
using AppStream.Api.Model.Storage;
using AppStream.Components;
using AppStream.Components.TimerDialogs;
using AppStream.DataChannel;
using AppStream.FileSystemRedirection;
using AppStream.Interfaces;
using AppStream.Log;
using AppStream.Model;
using AppStream.Utils;
using DcvWpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Photon.DataChannel.Messages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ViewerApp.FileSystemRedirection;
using ViewerApp.Seamless;
using ViewerApp.Toolbar;
using ViewerCommon;
using ViewerWPF;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using WindowState = System.Windows.WindowState;

namespace ViewerApp
{
    /// <summary>
    /// Bound as the DataContext of the windowed and fullscreen toolbars and of the dynamic catalog,
    /// so every notifying property below raises PropertyChanged by its literal name for those
    /// bindings.
    /// </summary>
    public class WindowsSession : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Shared by all instances; every log line from session, layout and fullscreen handling
        /// goes through it.
        /// </summary>
        private static readonly Logger logger = new Logger("");

        /// <summary>
        /// Hosts the windowed toolbar and DcvStreamingContainer; IsFullScreen moves the container
        /// between grid rows 0 and 1 and collapses or shows that toolbar.
        /// </summary>
        private readonly AppStreamInSessionControl inSessionControl;
        /// <summary>
        /// Created once in the constructor and reused. StartCheckingForAppSpinner arms it for 30
        /// seconds, CheckingForAppEventHandler stops it and clears IsCheckingForApps, and
        /// EndSession_Confirm stops it if it is still running.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _loadingCatalogTimer;
        private readonly MainWindow mainWindow;
        /// <summary>
        /// Monitors of the current multi-monitor fullscreen, already shifted by
        /// AdjustSelectedMonitors to start at 0,0. ConnectionLayoutChanged compares the server's
        /// reply with it, and SetRememberFullscreenMode saves monitor IDs from it.
        /// </summary>
        private List<MonitorWrapper> selectedLayout;
        /// <summary>
        /// The dialog windows below are built per connection in Show (the file storage window in
        /// InitFileStorageWindowAsync) and are shut down and set to null in CleanSessionData;
        /// MainWindow_UxCleanup only hides them.
        /// </summary>
        private StreamingModeWindow currentStreamingModeWindow;
        private FileSystemRedirectionWindow currentFileSystemRedirectionWindow;
        private AboutWindow currentAboutWindow;
        private FileStorageWindow currentFileStorageWindow;
        private DevicesWindow currentUsbWindow;
        private WebcamWindow currentWebcamWindow;
        private SessionExpiryWarningDialog _currentSessionExpiryWarningDialog;
        private RegionalSettingsWindow currentRegionalSettingsWindow;
        /// <summary>
        /// Created in Show, which also auto-shares persistent folders and drives through it;
        /// SwitchUser turns auto-sharing off after the user switch succeeds.
        /// </summary>
        private IFileSystemRedirectionManager fileSystemRedirectionManager;
        private ViewerApp.FileSystemRedirection.LocalDrivesAndFoldersWindow currentLocalDrivesAndFoldersWindow;
        /// <summary>
        /// Created only for fleet sessions, so it stays null for image and app block builders;
        /// CleanSessionData disposes it through a null-conditional call.
        /// </summary>
        private SessionTimeManager sessionTimeManager;
        /// <summary>
        /// clientOptionsWindow and sendDiagnosticLogsWindow are created fresh on every open, unlike
        /// the per-connection dialogs.
        /// </summary>
        private ClientOptionsWindow clientOptionsWindow;
        private SendDiagnosticLogsWindow sendDiagnosticLogsWindow;
        /// <summary>
        /// Created in Show with EndSession_Confirm attached, and shown by ShowEndSessionDialog
        /// centered on the dialog owner.
        /// </summary>
        private EndSessionWindow endSessionWindow;
        /// <summary>
        /// Set by a window state change, or by a display-settings change while maximized or
        /// fullscreen. The next MainWindow_SizeChanged sees it, sends one resolution request for
        /// the new container size and clears it.
        /// </summary>
        private bool stateChangedResizeNeeded;
        /// <summary>
        /// Window state seen at the previous StateChanged, so a transition out of Minimized resumes
        /// the stream instead of asking for a new resolution.
        /// </summary>
        private WindowState lastWindowState;
        /// <summary>
        /// True while a resolution request came from the container's own size.
        /// FitWindowToPhysicalPixels then leaves the window where the user put it, and it clears
        /// the flag after every fit, so only one fit is skipped.
        /// </summary>
        private bool userResizeRequestWithDragAndDrop;
        /// <summary>
        /// True when Show ran with the window not maximized. The first ConnectionLayoutChanged
        /// consumes it to apply the launch-time choice: minimize for seamless, launch fullscreen,
        /// or the initial resolution.
        /// </summary>
        private bool requestInitialResolution;
        /// <summary>
        /// While true, ChangeResolution builds no request. OnSelectedMonitors sets it while it
        /// hides the main window and builds monitor windows, then clears it before asking for the
        /// real layout.
        /// </summary>
        private bool disableNewLayoutRequests;
        /// <summary>
        /// Fullscreen mode the session is in or heading to; the windowed, single and multi-monitor
        /// branches throughout read it. It differs from IsFullScreen, which only tracks whether the
        /// fullscreen UI is shown.
        /// </summary>
        private FullScreenState currentFullScreenState;
        /// <summary>
        /// True once a remember choice has been loaded from or saved to the preference store. While
        /// false, a successful user fullscreen transition shows the remember prompt instead of
        /// saving anything.
        /// </summary>
        private bool hasRememberFullscreenModePreference;
        /// <summary>
        /// Gates RestoreFullscreenMode so that a remembered fullscreen mode is applied at most once
        /// per Show; see FullscreenRestorePhase.
        /// </summary>
        private FullscreenRestorePhase fullscreenRestorePhase;
        /// <summary>
        /// Set when the user asks for selected-monitors fullscreen. That request only opens the
        /// picker, so OnSelectedMonitors checks this flag to know that the transition it finishes
        /// was started by the user.
        /// </summary>
        private bool pendingSelectedMonitorsUserRequest;
        /// <summary>
        /// The launch configuration's fullscreen flag captured in Show; when set, it wins over the
        /// remembered fullscreen mode in ConnectionLayoutChanged.
        /// </summary>
        private bool explicitFullscreenLaunchRequest;
        /// <summary>
        /// Non-null only while the remember prompt is open, which keeps a second prompt from
        /// opening on top of it.
        /// </summary>
        private DoubleButtonDialog rememberFullscreenModeDialog;
        /// <summary>
        /// Bounds of the target screen in DIPs, scaled by ModeAwareDpi; RequestSingleFullScreen
        /// uses its size as the resolution to request.
        /// </summary>
        private Rect fullscreenRectangle;
        /// <summary>
        /// beforeFullscreenRect, beforeFullscreenSize and beforeFullscreenState are saved together
        /// by SaveAndConfigMainWindowFullScreen and restore the window and resolution on the way
        /// back to windowed. beforeFullscreenSize holds the server's virtual size, not the window
        /// size.
        /// </summary>
        private Rect beforeFullscreenRect;
        private Size beforeFullscreenSize;
        private WindowState beforeFullscreenState;
        /// <summary>
        /// Set while a switch to classic mode is in flight. It is volatile because the display
        /// status handler reads it on another thread to decide whether seamless mode must be
        /// re-activated.
        /// </summary>
        private volatile bool _classicModeRequested;
        /// <summary>
        /// DPI scale of the monitor hosting the window at the last move. Both values start at 0, so
        /// the first LocationChanged in windowed mode always refits to the current layout.
        /// </summary>
        private double _lastWindowedMonitorDpiX;
        private double _lastWindowedMonitorDpiY;
        /// <summary>
        /// One VisualWindow toolbar overlay per fullscreen screen, in the same order as the layout
        /// used to build them; OnSelectedMonitors relies on that order to mark the primary toolbar
        /// by index.
        /// </summary>
        private List<VisualWindow> fullScreenToolbarWindows = new List<VisualWindow>();
        /// <summary>
        /// One SecondaryWindow per monitor in multi-monitor fullscreen. MakeSortedRenderingControls
        /// hands their DcvStreamingContainers to the display component, and
        /// CloseSecondaryAndFullScreenToolbarWindows empties both lists together.
        /// </summary>
        private List<SecondaryWindow> secondaryWindows = new List<SecondaryWindow>();

        public event PropertyChangedEventHandler PropertyChanged;

        public WindowsSession(AppStreamInSessionControl inSessionControl, MainWindow mainWindow, Scaling scaling)
        {
            // The history is static, so constructing a session discards every layout request made
            // by an earlier instance.
            layoutRequestHistory = new List<Tuple<int, MonitorsLayout>>();

            this.inSessionControl = inSessionControl;

            this.mainWindow = mainWindow;
            this.lastWindowState = mainWindow.WindowState;
            // Forwards catalog changes as an Applications notification; the collection itself
            // never changes identity.
            _applications.CollectionChanged += ApplicationsContentCollectionChanged;
            // Static event from the data channel extension; the handler fills the regional
            // settings window and sets menu visibility when regional settings arrive.
            AppStream.DataChannel.PhotonDataChannelExtension.RegionalSettingsReceived += PhotonDataChannelExtension_RegionalSettingsReceived;
            _loadingCatalogTimer = new System.Windows.Threading.DispatcherTimer();

            IsReadyForFileStorageOperation = false;
            MainWindow.UxCleanup += MainWindow_UxCleanup;
            // The idle-disconnect warning's static events lead straight to EndSession or
            // KeepSessionActive, so those can run whenever the dialog raises them.
            AppStream.Components.TimerDialogs.IdleDisconnectWarningDialog.EndSession += delegate (object sender, EventArgs args) { EndSession(); };
            AppStream.Components.TimerDialogs.IdleDisconnectWarningDialog.KeepMeActive += delegate (object sender, EventArgs args) { KeepSessionActive(); };

            // Process-wide system event; Dispose removes this subscription again.
            SystemEvents.DisplaySettingsChanged += new EventHandler(DisplaySettingsChanged);
            // Goes through the property setter, which also writes and saves the AdaptiveResize
            // setting, so the stored value is rewritten on every construction.
            CurrentResizeMode = App.Configuration.AdaptiveResize ? ResizeMode.Adaptive : ResizeMode.NonAdaptive;
            // Assigns the backing field instead of CurrentScaling. The setter would push the
            // scaling to the connection and send a resolution request through currentConnection,
            // which is still null here.
            _currentScaling = scaling;
            IsScreenShotAvailable = !App.Configuration.DisableScreenShot;
            // Reads the remember flag, the saved fullscreen mode and the monitor IDs before any
            // connection exists, so ConnectionLayoutChanged can restore them after the first
            // layout.
            LoadFullscreenPreferences();
        }

        /// <summary>
        /// Assigned in Show and set back to null at the end of CleanSessionData; handlers that may
        /// run after a disconnect check it for null first.
        /// </summary>
        public IDcvConnection currentConnection { get; private set; }
        public string SelectedWebcamName
        {
            get
            {
                // Falls back when the stored name is not among the known devices. Example: stored
                // Cam A with devices Cam B and Cam C returns Cam B; with an empty device list the
                // first device is null, so the stored name is kept. A null device list makes the
                // comparison null rather than false, which also keeps the name. The fallback
                // writes the field without raising PropertyChanged.
                if (this.currentConnection?.Webcam?.Devices?.Any(x => x.DeviceName == _selectedWebcamName) == false)
                {
                    _selectedWebcamName = this.currentConnection?.Webcam?.Devices?.FirstOrDefault()?.DeviceName ?? _selectedWebcamName;
                }
                return _selectedWebcamName;
            }
            private set
            {
                _selectedWebcamName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedWebcamName"));
            }
        }
        /// <summary>
        /// Public backing field; writing it directly skips the setter's PropertyChanged
        /// notification.
        /// </summary>
        public string _selectedWebcamName = "";

        /// <summary>
        /// Every command property builds a new CommandRelay on each read, so bindings receive a
        /// fresh instance that holds no state between reads.
        /// </summary>
        public ICommand LaunchApplicationCommand => new CommandRelay<string>(LaunchApplication, nameof(LaunchApplicationCommand));
        public ICommand ShowFileStorageCommand => new CommandRelay(OpenFileStorage, nameof(ShowFileStorageCommand));
        public ICommand OpenDevicesWindowCommand => new CommandRelay(OpenDevicesWindow, nameof(OpenDevicesWindowCommand));
        public ICommand SwitchApplicationsCommand => new CommandRelay(SwitchApplications, nameof(SwitchApplicationsCommand));
        public ICommand SwitchUserCommand => new CommandRelay(SwitchUser, nameof(SwitchUserCommand));
        public ICommand SendFeedbackCommand => new CommandRelay(SendFeedback, nameof(SendFeedbackCommand));
        /// <summary>
        /// Picking a fixed resolution switches to NonAdaptive (saved as a setting) and clears the
        /// drag flag, so the fit that follows may move and resize the window to the new stream
        /// size.
        /// </summary>
        public ICommand ChangeResolutionCommand => new CommandRelay<DisplayResolution>(dr => { CurrentResizeMode = ResizeMode.NonAdaptive; userResizeRequestWithDragAndDrop = false; ChangeResolution(dr); }, nameof(ChangeResolutionCommand));
        public ICommand ChangeResizeModeCommand => new CommandRelay<ResizeMode>(ChangeResizeMode, nameof(ChangeResizeModeCommand));
        public ICommand TriggerNotificationPannelCommand => new CommandRelay(TriggerNotificationPannel, nameof(TriggerNotificationPannelCommand));
        public ICommand OpenStreamingModeCommand => new CommandRelay(OpenStreamingMode, nameof(OpenStreamingModeCommand));
        public ICommand FileSystemRedirectionCommand => new CommandRelay(OpenFileSystemRedirection, nameof(FileSystemRedirectionCommand));
        public ICommand OpenAboutWindowCommand => new CommandRelay(OpenAboutWindow, nameof(OpenAboutWindowCommand));
        public ICommand SaveConnectionCommand => new CommandRelay(SaveConnection, nameof(SaveConnectionCommand));
        public ICommand TakeScreenShotCommand => new CommandRelay(TakeScreenShot, nameof(TakeScreenShotCommand));
        public ICommand CtrlAltDelCommand => new CommandRelay(CtrlAltDel, nameof(CtrlAltDelCommand));
        public ICommand TriggerMuteCommand => new CommandRelay(TriggerMute, nameof(TriggerMuteCommand));
        public ICommand TriggerVideoCommand => new CommandRelay(TriggerVideo, nameof(TriggerVideoCommand));
        public ICommand SetMediaOptInCommand => new CommandRelay<string>(SettingsOptIn, nameof(SetMediaOptInCommand));
        public ICommand SetRememberFullscreenModeCommand => new CommandRelay<string>(SetRememberFullscreenMode, nameof(SetRememberFullscreenModeCommand));
        public ICommand SetVideoDeviceCommand => new CommandRelay<string>(SetVideoDevice, nameof(SetVideoDeviceCommand));
        public ICommand EnterRelativeMouseCommand => new CommandRelay(EnterRelativeMouse, nameof(EnterRelativeMouseCommand));
        public ICommand ToggleClientModeCommand => new CommandRelay(CommandToggleClientMode, nameof(ToggleClientModeCommand));
        public ICommand DisconnectCommand => new CommandRelay(Disconnect, nameof(DisconnectCommand));
        /// <summary>
        /// Toolbar fullscreen requests go through UserFullScreen, which records user intent for the
        /// remember prompt; internal callers use FullScreen directly.
        /// </summary>
        public ICommand FullScreenCommand => new CommandRelay<FullScreenState>(UserFullScreen, nameof(FullScreenCommand));
        public ICommand ShowEndSessionConfirmationCommand => new CommandRelay(ShowEndSessionDialog, nameof(ShowEndSessionConfirmationCommand));
        public ICommand ShowSessionExpiryWarningCommand => new CommandRelay<TimerDialogViewModel>(ShowSessionExpiryWarning, nameof(ShowSessionExpiryWarningCommand));
        public ICommand OpenClientOptionsCommand => new CommandRelay(OpenClientOptions, nameof(OpenClientOptionsCommand));
        public ICommand ShowSendDiagnosticLogsCommand => new CommandRelay(ShowSendDiagnosticLogs, nameof(ShowSendDiagnosticLogsCommand));
        public ICommand TriggerScalingMode => new CommandRelay(ScalingChanged, nameof(TriggerScalingMode));
        public ICommand OpenRegionalSettingsCommand => new CommandRelay(OpenRegionalSettings, nameof(OpenRegionalSettingsCommand));
        public ICommand OpenLocalDrivesAndFoldersCommand => new CommandRelay(OpenLocalDrivesAndFolders, nameof(OpenLocalDrivesAndFoldersCommand));

        /// <summary>
        /// Static events, so subscribers hear every WindowsSession instance. FirstLayOutChanged
        /// fires once per connection with a UTC timestamp; SessionExpired fires from ExpireSession
        /// on the UI thread.
        /// </summary>
        public static event EventHandler<TimeStampedEventArgs> FirstLayOutChanged;
        public static event EventHandler<TimeStampedEventArgs> SessionExpired;
        /// <summary>
        /// LauncherConnect is raised at the end of Show with this session; LauncherDisconnect is
        /// raised by CleanSessionData with null event args.
        /// </summary>
        public static event EventHandler<AppLauncher.AssociateLauncherEventArgs> LauncherConnect;
        public static event EventHandler<AppLauncher.AssociateLauncherEventArgs> LauncherDisconnect;

        /// <summary>
        /// The notifying properties from here to IsCheckingForApps raise PropertyChanged on every
        /// set, even when the value does not change, unlike IsMediaOptIn and
        /// RememberFullscreenMode.
        /// </summary>
        private bool _showAppSwitcherMenu;
        public bool ShowAppSwitcherMenu
        {
            get { return _showAppSwitcherMenu; }
            set { _showAppSwitcherMenu = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowAppSwitcherMenu")); }
        }

        private bool _showAppCatalogMenu;
        public bool ShowAppCatalogMenu
        {
            get { return _showAppCatalogMenu; }
            set { _showAppCatalogMenu = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowAppCatalogMenu")); }
        }

        private bool _isSeamless;
        public bool IsSeamless
        {
            get { return _isSeamless; }
            set { _isSeamless = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSeamless")); }
        }

        private bool _isFleet;
        public bool IsFleet
        {
            get { return _isFleet; }
            set { _isFleet = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsFleet")); }
        }

        private bool _isImageBuilder;
        public bool IsImageBuilder
        {
            get { return _isImageBuilder; }
            set { _isImageBuilder = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsImageBuilder")); }
        }

        private bool _isAppBlockBuilder;
        public bool IsAppBlockBuilder
        {
            get { return _isAppBlockBuilder; }
            set { _isAppBlockBuilder = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsAppBlockBuilder")); }
        }

        private bool _isWindowsPlatform;
        public bool IsWindowsPlatform
        {
            get { return _isWindowsPlatform; }
            set { _isWindowsPlatform = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWindowsPlatform")); }
        }

        /// <summary>
        /// Derived in UpdateUiVisibilityParams from the start request's platform type compared with
        /// a platform constant.
        /// </summary>
        private bool _isNotAL2Platform;
        public bool IsNotAL2Platform
        {
            get { return _isNotAL2Platform; }
            set { _isNotAL2Platform = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotAL2Platform")); }
        }

        /// <summary>
        /// Visible in windowed and single-monitor fullscreen and collapsed while multi-monitor
        /// fullscreen is entered; OnSelectedMonitorsCancelled makes it visible again.
        /// </summary>
        private Visibility _staticResolutionsVisibility;
        public Visibility StaticResolutionsVisibility
        {
            get { return _staticResolutionsVisibility; }
            set { _staticResolutionsVisibility = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StaticResolutionsVisibility")); }
        }

        /// <summary>
        /// Fixed for the session's lifetime by the DisableScreenShot setting read at construction.
        /// </summary>
        public bool IsScreenShotAvailable
        {
            get;
            private set;
        }

        /// <summary>
        /// True while the dynamic catalog is being checked; cleared by the 30-second timer or by
        /// CleanSessionData.
        /// </summary>
        private bool _isCheckingForApps = false;
        public bool IsCheckingForApps
        {
            get { return _isCheckingForApps; }
            set { _isCheckingForApps = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsCheckingForApps")); }
        }

        private bool _regionalSettingsVisibility = false;
        public bool RegionalSettingsVisibility
        {
            get
            {
                // Builder sessions never show regional settings, whatever value was last set. The
                // setter raises no notification, so bindings only see a new value when something
                // else refreshes them.
                if (IsImageBuilder || IsAppBlockBuilder)
                {
                    return false;
                }
                else
                {
                    return _regionalSettingsVisibility;
                }
            }
            set { _regionalSettingsVisibility = value; }
        }

        private bool _isFullScreen;
        public bool IsFullScreen
        {
            get { return _isFullScreen; }
            set
            {
                _isFullScreen = value;
                // Entering fullscreen collapses the windowed toolbar and moves the streaming
                // container into row 0 so it takes the toolbar's space; every overlay toolbar is
                // shown and told it is in fullscreen. Leaving reverses both steps and hides the
                // overlays rather than closing them.
                if (value)
                {
                    inSessionControl.toolbarWindowed.Visibility = Visibility.Collapsed;
                    Grid.SetRow(inSessionControl.DcvStreamingContainer, 0);
                    foreach (var window in fullScreenToolbarWindows)
                    {
                        window.toolbarFullScreen.Visibility = System.Windows.Visibility.Visible;
                        window.toolbarFullScreen.GoToFullScreen();
                    }
                }
                else
                {
                    inSessionControl.toolbarWindowed.Visibility = System.Windows.Visibility.Visible;
                    Grid.SetRow(inSessionControl.DcvStreamingContainer, 1);
                    foreach (var window in fullScreenToolbarWindows)
                    {
                        window.toolbarFullScreen.Visibility = System.Windows.Visibility.Hidden;
                        window.toolbarFullScreen.ExitFullScreen();
                    }
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsFullScreen"));
            }
        }

        private bool _isReadyForFileStorageOperation;
        public bool IsReadyForFileStorageOperation
        {
            get { return _isReadyForFileStorageOperation; }
            set { _isReadyForFileStorageOperation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsReadyForFileStorageOperation")); }
        }

        /// <summary>
        /// Changed only through mainWindow's dispatcher, since it is bound to UI. Entries with
        /// IsDynamic set survive UpdateCatalogAsync, which removes only the other entries before
        /// re-inserting them.
        /// </summary>
        private ObservableCollection<ApplicationCatalog> _applications = new ObservableCollection<ApplicationCatalog>();
        public ObservableCollection<ApplicationCatalog> Applications
        {
            get { return _applications; }
        }

        /// <summary>
        /// Returns the same live collection as Applications, not a copy.
        /// </summary>
        public ObservableCollection<ApplicationCatalog> GetApplicationCatalogs()
        {
            return _applications;
        }

        private string _feedBackUrl;
        public string FeedBackUrl
        {
            get { return _feedBackUrl; }
            set { _feedBackUrl = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FeedBackUrl")); }
        }

        /// <summary>
        /// Read from the configuration manager on every access, so it always shows the current
        /// setting but never raises a change notification.
        /// </summary>
        public bool IsUserUploadOfClientLogsAllowed
        {
            get
            {
                return AppConfigurationManager.Instance.UserUploadOfClientLogsAllowed;
            }
        }

        private ResizeMode _currentResizeMode;
        public ResizeMode CurrentResizeMode
        {
            get { return _currentResizeMode; }
            private set
            {
                _currentResizeMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentResizeMode"));
                // Every assignment also saves the mode as the AdaptiveResize setting, including
                // assignments that keep the same value.
                App.Configuration.AdaptiveResize = (_currentResizeMode == ResizeMode.Adaptive);
                App.Configuration.SaveSetting("AdaptiveResize");
            }
        }

        private Scaling _currentScaling = new Scaling(ScalingMode.OSScaling);
        public Scaling CurrentScaling
        {
            get { return _currentScaling; }
            private set
            {
                _currentScaling = value;
                // Order matters: the connection receives the new image scaling before
                // ApplyScalingChange asks for a resolution measured under it, and the notification
                // comes last.
                ChangeControlScaling(_currentScaling);
                ApplyScalingChange();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentScaling"));
            }
        }

        private bool _isMediaOptIn;
        public bool IsMediaOptIn
        {
            get { return _isMediaOptIn; }
            set
            {
                // Notifies only on an actual change, so reloading the same saved value causes no
                // UI refresh.
                if (_isMediaOptIn != value)
                {
                    _isMediaOptIn = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsMediaOptIn"));
                }
            }
        }

        /// <summary>
        /// Used when no remember preference is stored or loading it fails, so a fresh install
        /// neither remembers nor restores fullscreen until the user chooses.
        /// </summary>
        private const bool DefaultRememberFullscreenMode = false;

        private bool _rememberFullscreenMode = DefaultRememberFullscreenMode;
        public bool RememberFullscreenMode
        {
            get { return _rememberFullscreenMode; }
            private set
            {
                if (_rememberFullscreenMode != value)
                {
                    _rememberFullscreenMode = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RememberFullscreenMode"));
                }
            }
        }

        /// <summary>
        /// Shown only in classic mode when the server allows client resizing; recalculated by
        /// UpdateUiVisibilityParams.
        /// </summary>
        private bool _showDisplayLayoutMenuEntry;
        public bool ShowDisplayLayoutMenuEntry
        {
            get { return _showDisplayLayoutMenuEntry; }
            private set { _showDisplayLayoutMenuEntry = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowDisplayLayoutMenuEntry")); }
        }

        private bool _showRelativeMouseMenuEntry;
        public bool ShowRelativeMouseMenuEntry
        {
            get { return _showRelativeMouseMenuEntry; }
            private set { _showRelativeMouseMenuEntry = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowRelativeMouseMenuEntry")); }
        }

        /// <summary>
        /// Read from configuration on each access; Show uses the same setting to decide whether the
        /// file system redirection window exists at all.
        /// </summary>
        public bool IsFsRedirectionUIEnabled
        {
            get
            {
                return App.Configuration.EnableFsRedirectionUI;
            }
        }

        /// <summary>
        /// Created in Show and announced by PropertyChanged so bindings pick it up;
        /// CleanSessionData shuts down its window and sets it to null.
        /// </summary>
        public NotificationManager currentNotificationManager { get; private set; }

        public CollaboratorsManager currentCollaboratorsManager { get; private set; }

        /// <summary>
        /// Its window is the monitor picker that FullScreen shows for selected-monitors fullscreen;
        /// Dispose also detaches its OSDisplayChanged handler from system display events.
        /// </summary>
        public MonitorsManager CurrentMonitorsManager { get; private set; }

        /// <summary>
        /// Readiness flags that are read and written only under channelReadinessLock; the
        /// disconnect handler resets all three so the next connection runs the both-ready
        /// initialization again.
        /// </summary>
        private bool isDataChannelOpen = false;
        private bool isDisplayChannelReady = false;
        private bool dataAndDisplayChannelInitialized = false;

        /// <summary>
        /// Pairs of the request task's Id and the layout asked for, appended by ChangeResolution
        /// and RequestMultiFullScreen; ConnectionLayoutChanged treats the last entry as the layout
        /// the server should now have. It is static and public, so every instance shares and can
        /// read it.
        /// </summary>
        public static List<Tuple<int, MonitorsLayout>> layoutRequestHistory;

        #region Event Handler

        private void DragEnterWindow(object s, DragEventArgs e)
        {
            // Attached to each SecondaryWindow. Dragging files over a monitor window opens the
            // file storage window only when a connection exists, file storage is available and the
            // window is not already visible; the event is marked handled in every case.
            if (currentConnection != null && currentConnection.FileStorage.IsFileStorageAvailable && e.Data.GetDataPresent(DataFormats.FileDrop) && ! this.currentFileStorageWindow.IsVisible)
            {
                OpenFileStorage();
            }
            e.Handled = true;
        }

        private void ShowSpinners()
        {
            // Called from OnStreamingStatusChanged handler on Dcv thread.
            // Ensure UI changes are made in UI thread context. Verified empirically 
            // that not ensuring UI thread context is highly unreliable (Thanks WPF!).
            mainWindow.Dispatcher.Invoke(() =>
            {
                // Only secondary windows carry spinner grids; the main window's container is not
                // touched here.
                foreach (var window in secondaryWindows)
                {
                    window.streamingGrid.Visibility = System.Windows.Visibility.Collapsed;
                    window.spinnersGrid.Visibility = System.Windows.Visibility.Visible;
                }
            });
        }

        private void HideSpinners()
        {
            // Called from OnStreamingStatusChanged handler on Dcv thread.
            // Ensure UI changes are made in UI thread context. Verified empirically 
            // that not ensuring UI thread context is highly unreliable (Thanks WPF!).
            mainWindow.Dispatcher.Invoke(() =>
            {
                foreach (var window in secondaryWindows)
                {
                    window.streamingGrid.Visibility = System.Windows.Visibility.Visible;
                    window.spinnersGrid.Visibility = System.Windows.Visibility.Collapsed;
                }
            });
        }

        public void ApplicationsContentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Replace and Move keep the count the same and raise no Applications notification.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Applications"));
        }

        private void PhotonDataChannelExtension_RegionalSettingsReceived(object sender, RegionalSettingsEventArgs e)
        {
            // Builders never get regional settings. For other sessions the received settings go to
            // the regional settings window before the menu entry is made visible.
            if (e.IsRegionalSettingsEnabled && !IsImageBuilder && !IsAppBlockBuilder)
            {
                currentRegionalSettingsWindow.GetSupportedRegionalSettingsMessage = e.RegionalSettings;
                RegionalSettingsVisibility = true;
            }
            else
            {
                RegionalSettingsVisibility = false;
            }
        }

        /// <summary>
        /// Guards isDataChannelOpen, isDisplayChannelReady and dataAndDisplayChannelInitialized,
        /// which the data channel, the display status handler and the disconnect handler set from
        /// different threads.
        /// </summary>
        private readonly object channelReadinessLock = new object();
        #endregion
        /// <summary>
        /// Pending until the first layout change decides what to do. Deferred when the session
        /// starts in seamless mode and the remembered mode must wait for classic mode. Completed
        /// once the mode was applied or there was nothing to apply.
        /// </summary>
        private enum FullscreenRestorePhase
        {
            Pending,
            Deferred,
            Completed
        }
        /// <summary>
        /// Last fullscreen mode saved by PersistFullscreenState or loaded by
        /// LoadFullscreenPreferences; Windowed means there is nothing to restore.
        /// </summary>
        private FullScreenState rememberedFullscreenState = FullScreenState.Windowed;
        /// <summary>
        /// Device names of the monitors in a remembered selected-monitors fullscreen, unique
        /// ignoring case; empty for every other mode.
        /// </summary>
        private List<string> rememberedFullscreenMonitorIds = new List<string>();
        /// <summary>
        /// Builds the resize spinner placed in each SecondaryWindow's spinner grid.
        /// </summary>
        private SpinnersFactory spinnersFactory = new SpinnersFactory();

        // Called from main app after startup request if successful.
        internal async Task Show(IDcvConnection connection)
        {
            // The countdown starts at 1 for Show itself. UpdateCatalogAsync, SetFeedBackUrlAsync
            // and InitFileStorageWindowAsync each add one and signal when done, and Show signals
            // last. ConnectionDisconnected waits up to 10 seconds for it to reach zero before
            // cleaning up, so those tasks do not race the teardown.
            initializationCountdown = new CountdownEvent(1);
            currentConnection = connection;
            // Each connection starts with the restore undecided and no pending picker request.
            fullscreenRestorePhase = FullscreenRestorePhase.Pending;
            pendingSelectedMonitorsUserRequest = false;
            // Captured before ConnectionLayoutChanged clears App.Configuration.Fullscreen, so the
            // launch request is still known after that setting is reset.
            explicitFullscreenLaunchRequest = App.Configuration.Fullscreen;
            // Nullable so the high color accuracy request is sent at most once: the display
            // handler below sends it when the feature becomes available and then sets this to
            // null.
            DisplayConfiguration? requestedDisplayConfiguration = new DisplayConfiguration(App.Configuration.EnableHighColorAccuracy);
            PhotonDataChannel photonDataChannelInstance = PhotonDataChannel.GetInstance();
            // Emitted on every Show; dataChannelSetupSuccess follows from OnDataChannelOpened only
            // the first time the channel opens for this connection.
            EmitPortalDataChannelMetric("dataChannelSetupAttempt:windows");
            // Removing before adding keeps a repeated Show from subscribing the handler twice to
            // the singleton channel.
            photonDataChannelInstance.DataChannelOpened -= OnDataChannelOpened;
            photonDataChannelInstance.DataChannelOpened += OnDataChannelOpened;
            // The channel may already be open at subscription time
            if (photonDataChannelInstance.DataChannel.Status == ComponentStatus.Ready)
            {
                logger.Info("WindowsSession: DataChannel already active at subscription time, triggering OnDataChannelOpened");
                OnDataChannelOpened();
            }

            // Seamless mode takes no image scaling from the session; classic mode gets the current
            // scaling at once.
            if (!currentConnection.Display.IsSeamlessWindowsActive)
            {
                currentConnection.Display.ImageScaling = CurrentScaling;
            }

            logger.Info(
                "Initial system display layout: {0} (initial window state: {1})", GetPhysicalOSDesktopLayoutDescription(), mainWindow.WindowState);
            // Registers a keyboard map that pairs left Control+Alt+End with left
            // Control+Alt+Delete on the input component.
            currentConnection.Input.RegisterKeyboardMap(
                new DcvWpf.ShortcutMap(
                    new DcvWpf.DCVShortcut
                    {
                        { "Control", DcvWpf.KeyboardLocation.Left, true },
                        { "Alt", DcvWpf.KeyboardLocation.Left, true },
                        { "End", KeyboardLocation.NA, true }
                    },
                    new DcvWpf.DCVShortcut
                    {
                        { "Control", DcvWpf.KeyboardLocation.Left, true },
                        { "Alt", DcvWpf.KeyboardLocation.Left, true },
                        { "Delete", KeyboardLocation.NA, true }
                    }
                )
            );

            // Optional shortcuts from configuration; RegisterFullscreenShortcut logs and ignores
            // anything other than F1 to F24 with an optional Shift+ prefix.
            if (!string.IsNullOrWhiteSpace(App.Configuration.FullscreenKeyboardShortcut))
            {
                RegisterFullscreenShortcut(App.Configuration.FullscreenKeyboardShortcut, FullScreenState.FullScreen);
            }

            if (!string.IsNullOrWhiteSpace(App.Configuration.FullscreenMultimonitorKeyboardShortcut))
            {
                RegisterFullscreenShortcut(App.Configuration.FullscreenMultimonitorKeyboardShortcut, FullScreenState.FullScreen_AllMonitors);
            }

            RegisterRelativeMouseShortcut();

            RegisterClearKeyboardFocusShortcut();

            // Configures and shows whatever toolbar windows are already in the list; the
            // constructor and CleanSessionData leave it empty.
            ConfigureAndShowFullScreenToolbarWindows();

            this.inSessionControl.toolbarWindowed.DataContext = this;
            this.inSessionControl.DynamicAppCatalog.DataContext = this;
            // The in-session control sends local input through this connection's input component.
            this.inSessionControl.InputComponent = this.currentConnection.Input;

            // Session time tracking applies only to fleet sessions, so image and app block
            // builders have no sessionTimeManager.
            if (!AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder && !AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder)
            {
                sessionTimeManager = new SessionTimeManager(AppStreamClientMetadataFactory.StartStreamingRequest.SessionRemainingTimeInSeconds, this);
            }

            this.inSessionControl.toolbarWindowed.DataContext = this;
            currentStreamingModeWindow = new StreamingModeWindow(this.currentConnection);
            // The redirection window exists only when the UI setting is on;
            // OpenFileSystemRedirection and the cleanup code check it for null.
            if (App.Configuration.EnableFsRedirectionUI)
            {
                currentFileSystemRedirectionWindow = new FileSystemRedirectionWindow(this.currentConnection);
            }
            currentAboutWindow = new AboutWindow(this.currentConnection.Info);
            currentUsbWindow = new DevicesWindow(this.currentConnection.Usb);

            currentWebcamWindow = new WebcamWindow(this.currentConnection.Webcam, this.currentNotificationManager);
            (this.currentConnection.Webcam as INotifyPropertyChanged).PropertyChanged += (object s, PropertyChangedEventArgs e) =>
            {
                // Webcam status changes arrive off the UI thread. Only CurrentStatus changes are
                // marshalled to StatusUpdated, which may attach a saved webcam automatically.
                if (e.PropertyName == nameof(this.currentConnection.Webcam.CurrentStatus))
                {
                    // Called from OnStreamingStatusChanged handler on Dcv thread.
                    // Ensure UI changes are made in UI thread context. Verified empirically 
                    // that not ensuring UI thread context is highly unreliable (Thanks WPF!).
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        StatusUpdated();
                    });
                }
            };

            // Set up audio mute listener FIRST to ensure it catches the recording available callback
            (this.currentConnection.Audio as INotifyPropertyChanged).PropertyChanged += (object s, PropertyChangedEventArgs e) =>
            {
                // Either the mute state or availability changing can be the first sign that
                // recording works; RestoreMicrophonePreference checks availability and its
                // once-per-connection flag itself.
                if (e.PropertyName == "IsRecordingMuted" || e.PropertyName == "IsRecordingAvailable")
                {
                    // Restore microphone preference when recording becomes available
                    // This allows microphone preference to be restored after reconnect
                    if (!_microphonePreferenceRestored)
                    {
                        RestoreMicrophonePreference();
                    }
                }
            };

            // Check if recording is already available and apply microphone preference
            // This handles the case where the recording became available before we subscribed to the event
            if (this.currentConnection.Audio.IsRecordingAvailable && !_microphonePreferenceRestored)
            {
                RestoreMicrophonePreference();
            }

            // A warning dialog from an earlier connection must not block ShowSessionExpiryWarning,
            // which opens a dialog only while this is null.
            _currentSessionExpiryWarningDialog = null;
            // The managers are replaced per connection and announced by name, since bindings read
            // them through PropertyChanged.
            currentNotificationManager = new NotificationManager(this.currentConnection);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("currentNotificationManager"));

            currentCollaboratorsManager = new CollaboratorsManager(this.currentConnection);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("currentCollaboratorsManager"));

            CurrentMonitorsManager = new MonitorsManager(this);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentMonitorsManager"));

            /* Display any connection errors before starting up other async tasks.
             * The code below only executes if we failed to notify the user when attempting to
             * connect when the connect error dialog was shown.  This can occur if the user has
             * a non-fulfilled and non-visible dialog window (e.g. file upload dialog).  To
             * maximize the number of connection info for the user, we will check and show any outstanding
             * messages that we may have failed to show with the connect error dialog.
             */
            foreach (var errorMessage in mainWindow.PreSession.PreSessionErrors)
            {
                currentNotificationManager.CreateError(errorMessage, true, "Error.");
            }
            // Cleared so the same pre-session errors are not reported again on a later Show.
            mainWindow.PreSession.PreSessionErrors.Clear();

            // The manager is bound to this connection and a user-preference store.
            // AutoSharePersistentFoldersAndDrives re-shares what the user saved, and status
            // changes are subscribed after that.
            fileSystemRedirectionManager = new AppStream.FileSystemRedirection.FileSystemRedirectionManager(this.currentConnection, new FileSystemRedirectionUserPreferenceStoreManager());
            currentLocalDrivesAndFoldersWindow = new ViewerApp.FileSystemRedirection.LocalDrivesAndFoldersWindow(fileSystemRedirectionManager, currentNotificationManager);
            //Verify and automap drives
            fileSystemRedirectionManager.AutoSharePersistentFoldersAndDrives();
            fileSystemRedirectionManager.RegisterFileRedirectionStatusChangeEvent();

            // Used later by EndSession, ShowSessionExpiryWarning, SetFeedBackUrlAsync and
            // InitFileStorageWindowAsync, so it must exist before those tasks start below.
            apiClient = new PhotonPortalApiClient(AppStreamClientMetadataFactory.StartStreamingRequest.ApiEndpoint);
            // updating the latest Fullscreen State.  
            this.currentFullScreenState = FullScreenState.Windowed;

            ((INotifyPropertyChanged)currentConnection.Display).PropertyChanged +=
                (object s, PropertyChangedEventArgs e) =>
                {
                    // CurrentLayout is also forwarded to ConnectionLayoutChanged by
                    // DisplayChannel_PropertyChangedHandler. Besides that, this handler sends the
                    // pending display configuration once high color accuracy is available and, in
                    // multi-window mode, toggles secondary-window spinners between Setup and
                    // Active.
                    if (e.PropertyName == nameof(currentConnection.Display.CurrentLayout))
                    {
                        mainWindow.Dispatcher.Invoke(() => { ConnectionLayoutChanged(); });
                    }
                    else if (e.PropertyName == (nameof(IDisplayComponent.IsHighColorAccuracyAvailable)))
                    {
                        if (currentConnection.Display.IsHighColorAccuracyAvailable && requestedDisplayConfiguration != null)
                        {
                            logger.Info("Requesting new display configuration {0} as high color accuracy feature is supported", requestedDisplayConfiguration.Value);
                            currentConnection.Display.RequestNewConfigurationAsync((DisplayConfiguration)requestedDisplayConfiguration);
                            requestedDisplayConfiguration = null;
                        }
                    }
                    else if (e.PropertyName == nameof(IDisplayComponent.StreamingStatus))
                    {
                        if (currentConnection.Display.StreamingStatus == DisplayStreamingStatus.Setup)
                        {
                            logger.Info("Streaming status is now setup.");
                            if (App.Configuration.MultiWindow)
                            {
                                ShowSpinners();
                            }
                        }
                        else if (currentConnection.Display.StreamingStatus == DisplayStreamingStatus.Active)
                        {
                            logger.Info("Streaming status is now active.");
                            if (App.Configuration.MultiWindow)
                            {
                                HideSpinners();
                            }
                        }
                    }
                };

            // monitor display status changes to reflect connect/reconnect state
            var displayChannel = (INotifyPropertyChanged)currentConnection.Display;
            displayChannel.PropertyChanged += DisplayChannel_PropertyChangedHandler;
            // A fallback from seamless to classic is reported with a reason, and
            // StreamingModeSwitch_HandleUi shows it to the user.
            currentConnection.Display.OnFallbackToClassic += DisplayChannel_OnFallbackToClassic;
            // The display may already be active at subscription time
            if (currentConnection.Display.StreamingStatus == DisplayStreamingStatus.Active)
            {
                logger.Info("WindowsSession: Display already active at subscription time, triggering OnDisplayChannelReady");
                OnDisplayChannelReady();
            }

            connection.Disconnected +=
                    (object s, DisconnectEventArgs e) =>
                    {
                        // Reset channel flags on disconnect to ensure clean state for reconnect
                        logger.Info("Connection disconnected - resetting channel flags");
                        lock (channelReadinessLock)
                        {
                            isDataChannelOpen = false;
                            isDisplayChannelReady = false;
                            dataAndDisplayChannelInitialized = false;
                        }
                        // Reset microphone preference flag to allow restoration on next connection
                        _microphonePreferenceRestored = false;
                        // Unsubscribe from event to prevent stale references and duplicate calls
                        photonDataChannelInstance.DataChannelOpened -= OnDataChannelOpened;
                        // The rest of the teardown runs on the disconnecting thread: wait for
                        // Show's tasks, emit metrics, then clean up on the UI thread.
                        ConnectionDisconnected(e);
                    };

            // Window events drive resolution requests and toolbar placement; CleanSessionData
            // removes all four on disconnect.
            mainWindow.LocationChanged += MainWindow_LocationChanged;
            mainWindow.SizeChanged += MainWindow_SizeChanged;
            mainWindow.SizeChangeExited += MainWindow_SizeChangeExited;
            mainWindow.StateChanged += MainWindow_StateChanged;

            // Lines up the toolbar overlay windows with the main window's current bounds; it
            // returns at once when there are none.
            LocateWindowLayer();

            if (mainWindow.WindowState == System.Windows.WindowState.Maximized)
            {
                logger.Info("Connection initiated in Maximized state");
                // Cleared here because a maximized start sends its own request below instead of
                // waiting for the first layout change.
                requestInitialResolution = false;
                // starting state of the AppstreamViewer is maximized (or fullscreen)
                // in case we connect to maximized window, we don't need to request resolution, as resoultion of the client is same as server
                // unless there is some resolution saved by user for user session restore, we should apply that when user connects to maximized window 
                if (!AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder && !AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder)
                {
                    // Only a saved value that is not adaptive overrides the maximized container
                    // size; a missing value or adaptive falls through to a container-based
                    // request.
                    string resolutionStr = UserSettingsManager.Instance.ReadValue("DisplayResolution");
                    if (resolutionStr != null && resolutionStr.ToLower() != "adaptive")
                    {
                        int width, height;
                        // Expect a string of the format: 1920x1080
                        if (TryParseResolution(resolutionStr, out width, out height) && width != 0 && height != 0)
                        {
                            logger.Info($"Setting the display resolution to the user saved value: {width} x {height}");
                            // Set the sticky Custom mode and then set the resolution
                            CurrentResizeMode = ResizeMode.NonAdaptive;
                            ChangeResolution(new DisplayResolution(width, height));
                        }
                        else
                        {
                            logger.Warn($"Failed to parse the resolution string. Setting display resolution to adaptive.");
                        }
                    }
                    else
                    {
                        // Asks for the maximized container's own size, a request that
                        // RequestServerResolutionForContainer skips when the resize mode is
                        // NonAdaptive.
                        RequestServerResolutionForContainer();
                    }
                }
                else
                {
                    // in case of image builder and app block builder, we don't need to load the resolution from user sessions as we don't create user sessions in this cases
                    RequestServerResolutionForContainer();
                }
            }
            else
            {
                // A normal-sized window defers the first request until ConnectionLayoutChanged
                // handles the first layout from the server.
                requestInitialResolution = true;
            }

            stateChangedResizeNeeded = false;
            userResizeRequestWithDragAndDrop = false;

            // Sharp is used when the profile says sharp in any case or when the transport is
            // WebSockets; the profile setting is saved only for other transports.
            bool SHARP = App.Configuration.StreamingProfile.ToLower().Equals("sharp");
            currentConnection.Display.StreamingMode = SHARP || currentConnection.Info.TransportType == TransportType.WebSockets ? StreamingMode.Sharp : StreamingMode.Adaptive;
            if (currentConnection.Info.TransportType != TransportType.WebSockets)
            {
                App.Configuration.SaveSetting("StreamingProfile");
            }

            // Quality updates and the debug layer and window are taken straight from configuration
            // on each connection.
            currentConnection.Display.QualityUpdatesEnabled = !App.Configuration.DisableQU;
            currentConnection.Display.DebugLayerVisible = App.Configuration.DebugLayer;
            currentConnection.Display.DebugWindowVisible = App.Configuration.DebugWindowVisible;

            // Zero means no limit was configured, and the component's own maximum is left alone.
            if (App.Configuration.MaxRequestableNumberOfMonitors != 0)
            {
                currentConnection.Display.SetMaxNumberOfMonitors(App.Configuration.MaxRequestableNumberOfMonitors);
            }
            // A limit that cannot be parsed is logged and ignored rather than failing the
            // connection; ParseResolution accepts values such as 3840x2160.
            if (!string.IsNullOrEmpty(App.Configuration.MaxRequestableResolution))
            {
                uint maxRequestableResolutionWidth, maxRequestableResolutionHeight;
                if (!ParseResolution(App.Configuration.MaxRequestableResolution, out maxRequestableResolutionWidth, out maxRequestableResolutionHeight))
                {
                    logger.Warn("Failed to parse max resolution limitation {0}", App.Configuration.MaxRequestableResolution);
                }
                else
                {
                    logger.Info("Setting max resolution limitation {0}x{1}", maxRequestableResolutionWidth, maxRequestableResolutionHeight);
                    currentConnection.Display.SetMaxMonitorResolution(maxRequestableResolutionWidth, maxRequestableResolutionHeight);
                }
            }

            // Runs after currentConnection is set, since the layout menu entry depends on whether
            // the server allows client resizing.
            this.UpdateUiVisibilityParams();

            // Created before the Info subscription and the immediate status call below, both of
            // which set its timezone redirection mode.
            currentRegionalSettingsWindow = new RegionalSettingsWindow();
            currentRegionalSettingsWindow.TimezoneRedirectionSettingChanged += TriggerTimezoneRedirection;
            ((INotifyPropertyChanged)currentConnection.Info).PropertyChanged += (object s, PropertyChangedEventArgs e) =>
            {
                if (e.PropertyName == nameof(currentConnection.Info.TimezoneRedirectionFeatureStatus))
                {
                    OnTimezoneRedirectionFeatureStatusChange(currentConnection.Info.TimezoneRedirectionFeatureStatus);
                }
            };
            OnTimezoneRedirectionFeatureStatusChange(currentConnection.Info.TimezoneRedirectionFeatureStatus);
            // Picks the initial checkbox state: a saved user choice wins over the stack's setting.
            SetTimezoneRedirection();

            // Builder sessions keep no media preferences. For other sessions, a saved true in any
            // case turns IsMediaOptIn on and any other saved value turns it off.
            if (!(AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder))
            {
                string mediaStatus = UserSettingsManager.Instance.ReadValue("RememberMediaSettings");
                if (mediaStatus != null)
                {
                    IsMediaOptIn = mediaStatus.ToLower() == "true" ? true : false;
                    logger.Info($"Setting Remember Audio & Video to state: {IsMediaOptIn}");
                }
            }

            endSessionWindow = new EndSessionWindow();
            endSessionWindow.EndSession += EndSession_Confirm;

            // metrics
            (this.currentConnection.Printer as INotifyPropertyChanged).PropertyChanged += EmitPrinterRedirectionStatusMetric;


            // Tasks below takes time to return value. As no dependency, asynchronously set them
            Task updateCatalogTask = UpdateCatalogAsync();
            // The catalog, feedback URL and file storage fetches run in parallel, and each adds to
            // and signals the initialization countdown on its own.
            Task setFeedBackUrlTasks = SetFeedBackUrlAsync();
            Task initFileStorageWindowTask = InitFileStorageWindowAsync();

            // Show completes only after all three have finished, so LauncherConnect subscribers
            // see a session whose catalog and file storage setup have been attempted.
            await Task.WhenAll(updateCatalogTask,
                          setFeedBackUrlTasks,
                          initFileStorageWindowTask);

            LauncherConnect?.Invoke(this, new AppLauncher.AssociateLauncherEventArgs() { WindowsSession = this });
            // Balances the count of 1 set at the start, which lets ConnectionDisconnected proceed
            // without waiting.
            CountdownEventSafeSignal(initializationCountdown);
        }

        private void OnTimezoneRedirectionFeatureStatusChange(TimezoneRedirectionFeatureStatus state)
        {
            // AlwaysOn and AlwaysOff lock the setting. Every other status, including Enabled and
            // Disabled set by TriggerTimezoneRedirection, leaves the choice to the user.
            switch (state)
            {
                case TimezoneRedirectionFeatureStatus.AlwaysOn:
                    currentRegionalSettingsWindow.TimezoneRedirectionSetting = RegionalSettingsWindow.TimezoneRedirectionState.AlwaysOn;
                    break;
                case TimezoneRedirectionFeatureStatus.AlwaysOff:
                    currentRegionalSettingsWindow.TimezoneRedirectionSetting = RegionalSettingsWindow.TimezoneRedirectionState.AlwaysOff;
                    break;
                default:
                    currentRegionalSettingsWindow.TimezoneRedirectionSetting = RegionalSettingsWindow.TimezoneRedirectionState.User;
                    break;
            }
        }

        private void UpdateUiVisibilityParams()
        {
            // Derives menu visibility from configuration and the start request. Show calls it once
            // the connection exists, and StreamingModeSwitch_HandleUi calls it again after a mode
            // switch. Example: a classic fleet session whose server allows resizing shows the
            // catalog, app switcher and display layout entries; seamless mode hides all three.
            this.IsSeamless = App.Configuration.SeamlessWindows;
            this.IsImageBuilder = AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder;
            this.IsAppBlockBuilder = AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder;

            this.IsFleet = (!AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder && !AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder);

            this.IsNotAL2Platform = (AppStreamClientMetadataFactory.StartStreamingRequest.PlatformType != AppStream.Constants.AmazonLinux2OSType);
            // IsWindowsPlatform also excludes every type in the supported Linux list;
            // SwitchApplications picks its shortcut from it.
            this.IsWindowsPlatform = this.IsNotAL2Platform && !AppStream.Constants.SupportedLinuxOSTypes.Contains(AppStreamClientMetadataFactory.StartStreamingRequest.PlatformType);
            this.ShowAppCatalogMenu = (!this.IsSeamless) && this.IsFleet;
            this.ShowAppSwitcherMenu = (!this.IsSeamless) && this.IsFleet;
            this.ShowDisplayLayoutMenuEntry = (!this.IsSeamless) && currentConnection.Display.ClientResizeEnabled;
        }

        public void StartCheckingForAppSpinner()
        {
            IsCheckingForApps = true;
            // A running timer is stopped, the tick handler is attached, and the timer restarts
            // with a full 30-second interval.
            if (_loadingCatalogTimer?.IsEnabled == true)
            {
                _loadingCatalogTimer?.Stop();
            }
            _loadingCatalogTimer.Tick += new EventHandler(CheckingForAppEventHandler);
            _loadingCatalogTimer.Interval = new TimeSpan(0, 0, 30);
            _loadingCatalogTimer?.Start();
        }

        private void CheckingForAppEventHandler(object sender, EventArgs e)
        {
            // Runs on the dispatcher timer's tick: the spinner is limited to 30 seconds, after
            // which checking is reported as done.
            IsCheckingForApps = false;
            _loadingCatalogTimer?.Stop();
        }

        public Task UpdateCatalogAsync()
        {
            // Counted before the task starts so a disconnect waits for it; the finally block
            // signals even on the early return for builders or after an exception.
            CountdownEventSafeAddCount(initializationCountdown);
            return Task.Run(() =>
            {
                try
                {
                    if (this.IsImageBuilder || this.IsAppBlockBuilder)
                    {
                        return;
                    }
                    // The catalog is fetched on the worker thread; only changes to the bound
                    // collection are marshalled to the UI thread below.
                    var catalogs = AppCatalog.GetInstance().GetCatalog();
                    // With a dynamic catalog, the spinner runs on the app launcher in seamless
                    // mode and on this session otherwise.
                    if (AppCatalog.GetInstance().IsDynamicApplicationCatalogEnabled())
                    {
                        if (App.Configuration.SeamlessWindows)
                        {
                            AppLauncher.GetAppLauncher().StartCheckingForAppSpinner();
                        }
                        else
                        {
                            StartCheckingForAppSpinner();
                        }
                    }
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        // Clears the static entries before re-inserting them, so repeated calls do
                        // not duplicate them, while dynamic entries stay.
                        CollectionExtensions.ObservableCollectionExtension.RemoveAll(_applications, app => app.IsDynamic == false);
                    });

                    catalogs.ForEach(catalog =>
                    {
                        catalog.Applications.ForEach(application =>
                        {
                            // Disabled applications never reach the list.
                            if (!application.Enabled)
                            {
                                return;
                            }
                            logger.Debug(" Updating Application Catalog View with Application : " + application.DisplayName + " : " + application.Name);
                            // DisplayName falls back to Name when it is absent, and LaunchPath is
                            // null when there are no launch details; SortedInsert keeps the
                            // collection ordered as items arrive.
                            var app = new ApplicationCatalog()
                            {
                                AppName = application.Name,
                                DisplayName = application.DisplayName == null ? application.Name : application.DisplayName,
                                IconUrl = application.IconURL,
                                AppId = application.AppId,
                                LaunchPath = application.LaunchDetails?.ExecutablePath,
                                IsDynamic = false
                            };
                            // The events which make this call take place on a background thread. Ensure
                            // the operation on the UI collection happens in the UI thread.
                            mainWindow.Dispatcher.Invoke(() => { CollectionExtensions.ObservableCollectionExtension.SortedInsert(_applications, app); });
                        });
                    });

                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Failed to get ApplicationCatalog from PhotonPortal API Client: ");
                }
                finally
                {
                    CountdownEventSafeSignal(initializationCountdown);
                }
            });
        }

        public void KeepSessionActive()
        {
            try
            {
                // Reset idle timeout
                logger.Info("Calling ResetIdleTimeout()");
                // Resets the remote idle timer when the user asks to stay active from the
                // idle-disconnect warning. It does nothing without a connection, and failures are
                // only logged.
                currentConnection?.ResetIdleTimeout();
            }
            catch (Exception e)
            {
                logger.Error("KeepSessionActive failure", e);
            }
        }

        public void EndSession(bool isSessionExpired = false)
        {
            EndSessionModel endSessionResult = null;

            try
            {
                // Disconnect prior to HandlePostSession so redirect UX more responsive
                mainWindow.Dispatcher.InvokeAsync(() =>
                {
                    // Queued, not awaited: the local disconnect starts on the UI thread while the
                    // end-session API call below blocks this thread.
                    mainWindow.DisconnectCurrentConnection();
                });

                // The API result may carry a redirect URL. If the call throws, the result stays
                // null and HandlePostSession still runs from the finally block.
                endSessionResult = apiClient.EndSession();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Received exception while end session");
            }
            finally
            {
                HandlePostSession(endSessionResult);
            }
        }

        public void HandlePostSession(EndSessionModel endSessionResult)
        {
            try
            {
                // A redirect URL from the end-session result replaces the one fetched earlier by
                // ShowSessionExpiryWarning; otherwise the earlier value, possibly null, is opened.
                if (endSessionResult?.RedirectUrl != null)
                {
                    redirectUrl = endSessionResult.RedirectUrl;
                }

                // The helper consumes its own exceptions; the catch here guards the rest of the
                // method.
                AppStreamUtils.OpenUrlInLocalBrowserConsumeException(redirectUrl);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Received exception while handling post session.");
            }
        }

        public void ExpireSession()
        {
            // Closing the warning and raising SessionExpired are queued on the UI thread, while
            // EndSession then runs synchronously on the caller's thread.
            mainWindow.Dispatcher.InvokeAsync(() =>
            {
                _currentSessionExpiryWarningDialog?.Close();
                SessionExpired?.Invoke(this, new TimeStampedEventArgs());
            });
            EndSession(true);
        }

        private void RegisterClearKeyboardFocusShortcut()
        {
            logger.Info("Using Control + Alt + Shift + F11 as shortcut for clearing keyboard focus");
            // Control, Alt and Shift at any location with F11; the handler moves keyboard focus
            // away from the stream and onto the toolbar's catalog menu.
            var clearFocusShortcut = new DCVShortcut
            {
                { "Control", KeyboardLocation.Any, true },
                { "Alt", KeyboardLocation.Any, true },
                { "Shift", KeyboardLocation.Any, true },
                { "F11", KeyboardLocation.NA, true }
            };

            // Checks for a missing connection or input component before registering anything.
            if (currentConnection?.Input == null)
            {
                logger.Error("Current dcv connection or input is null, Ignore Registering Ctrl+Alt+Shift+F11");
                return;
            }

            currentConnection.Input.RegisterKeyboardEvent(clearFocusShortcut, null);
            // Every registered shortcut reports through the same KeyboardShortcutEvent, so each
            // handler filters by key count and key names. Example: Control+Shift+F8 has three keys
            // and leaves this handler at the count check.
            currentConnection.Input.KeyboardShortcutEvent += (object sender, ShortcutEventArgs triggeredShortcut) =>
            {
                const int keyCount = 4;
                if (triggeredShortcut.Shortcut.Count != keyCount)
                {
                    return;
                }

                // The first three keys may be any of the three modifiers in any order; only the
                // last key must be F11.
                for (int i = 0; i < keyCount - 1; i++)
                {
                    string keyName = triggeredShortcut.Shortcut[i].KeyName;
                    if (keyName != "Control" && keyName != "Alt" && keyName != "Shift")
                    {
                        return;
                    }
                }

                if (triggeredShortcut.Shortcut[keyCount - 1].KeyName != "F11")
                {
                    return;
                }

                // Focus is cleared immediately, while focusing the catalog menu is queued on the
                // UI thread.
                Keyboard.ClearFocus();
                mainWindow.Dispatcher.InvokeAsync(() =>
                {
                    inSessionControl.toolbarWindowed.menuLeftPart.menuAppCatalog.Focus();
                });
            };
        }

        private void RegisterRelativeMouseShortcut()
        {
            logger.Info("Using Control + Shift + F8 as shortcut for relative mouse");
            // Control and Shift at any location with F8 toggle relative mouse mode.
            var relativeMouseShortcut = new DCVShortcut
            {
                { "Control", KeyboardLocation.Any, true },
                { "Shift", KeyboardLocation.Any, true },
                { "F8", KeyboardLocation.NA, true }
            };

            currentConnection.Input.RegisterKeyboardEvent(relativeMouseShortcut, null);
            currentConnection.Input.KeyboardShortcutEvent += (object sender, ShortcutEventArgs triggeredShortcut) =>
            {
                const int keyCount = 3;
                if (triggeredShortcut.Shortcut.Count != keyCount)
                {
                    return;
                }

                for (int i = 0; i < keyCount - 1; i++)
                {
                    string keyName = triggeredShortcut.Shortcut[i].KeyName;
                    if (keyName != "Control" && keyName != "Shift")
                    {
                        return;
                    }
                }

                if (triggeredShortcut.Shortcut[keyCount - 1].KeyName != "F8")
                {
                    return;
                }

                // A shortcut that arrives after a disconnect finds currentConnection null and is
                // ignored.
                if (currentConnection == null)
                {
                    return;
                }

                // Toggling is skipped with a warning unless the input component reports the mode
                // as Available.
                if (currentConnection.Input.RelativeMouseModeAvailability != RelativeMouseAvailability.Available)
                {
                    logger.Warn("Relative mouse mode not available");
                    return;
                }

                currentConnection.Input.RelativeMouseModeActive = !currentConnection.Input.RelativeMouseModeActive;
            };
        }

        private void ConfigureAndShowFullScreenToolbarWindow(VisualWindow window)
        {
            // The toolbar and its window bind to this session, and ParentWindow links the toolbar
            // back to the overlay window that hosts it. A manual startup location lets
            // MoveWindowToScreen and FitWindowToScreen place the window.
            window.toolbarFullScreen.DataContext = this;
            window.toolbarFullScreen.ParentWindow = window;
            window.DataContext = this;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.UseLayoutRounding = false;
            logger.Info($"Showing the toolbar window for streaming window: {window.Owner?.Title}");
            window.Show();
        }

        private void ConfigureAndShowFullScreenToolbarWindows()
        {
            foreach (var window in fullScreenToolbarWindows)
            {
                ConfigureAndShowFullScreenToolbarWindow(window);
            }
        }

        private void RegisterFullscreenShortcut(string shortcutExpression, FullScreenState fullscreenType)
        {
            // Accepts F1 to F24, optionally prefixed by Shift+ in any case. Example: shift+f11
            // becomes F11 with Shift; F25 is rejected because the pattern matches only F2 and the
            // whole-string check fails.
            const string shiftPrefix = "SHIFT+";
            string fullscreenShortcutKey = shortcutExpression.ToUpper();
            bool shifted = false;
            if (fullscreenShortcutKey.StartsWith(shiftPrefix))
            {
                shifted = true;
                fullscreenShortcutKey = fullscreenShortcutKey.Substring(shiftPrefix.Length);
            }

            // The match must equal the whole key string, because Regex.Match would also accept a
            // prefix such as F2 inside F25.
            Match match = Regex.Match(fullscreenShortcutKey, "(F1[0-9]?)|(F2[0-4]?)|(F[3-9])");
            if (!match.Success || match.Value != fullscreenShortcutKey)
            {
                logger.Warn("Cannot use shortcut {0} for {1} keyboard shortcut", shortcutExpression, fullscreenType);
                return;
            }

            logger.Info("Using {0} as shortcut for {1}", shortcutExpression, fullscreenType);
            DCVShortcut fullscreenShortcut;
            if (shifted)
            {
                // The registered shortcut uses left Shift, while the handler below compares only
                // key names.
                fullscreenShortcut = new DCVShortcut
                {
                    { "Shift", KeyboardLocation.Left, true },
                    { fullscreenShortcutKey, KeyboardLocation.NA, true }
                };
            }
            else
            {
                fullscreenShortcut = new DCVShortcut
                {
                    { fullscreenShortcutKey, KeyboardLocation.NA, true }
                };
            }

            currentConnection.Input.RegisterKeyboardEvent(fullscreenShortcut, null);
            // The handler captures shifted and the key name. Example: with Shift+F11, a triggered
            // shortcut of exactly Shift then F11 toggles fullscreen; plain F11 has one key and is
            // ignored.
            currentConnection.Input.KeyboardShortcutEvent += (object sender, ShortcutEventArgs triggeredShortcut) =>
            {
                int expectedKeyCount = shifted ? 2 : 1;
                if (triggeredShortcut.Shortcut.Count != expectedKeyCount)
                {
                    return;
                }

                int index = 0;
                if (shifted)
                {
                    if (triggeredShortcut.Shortcut[index].KeyName != "Shift")
                    {
                        return;
                    }
                    index++;
                }

                if (triggeredShortcut.Shortcut[index].KeyName == fullscreenShortcutKey)
                {
                    // Toggles: while fullscreen is shown, any match returns to windowed; otherwise
                    // it enters the configured fullscreen type. UserFullScreen may then offer the
                    // remember prompt.
                    UserFullScreen(IsFullScreen ? FullScreenState.Windowed : fullscreenType);
                }
            };
        }

        private static bool EqualsWithThreshold(Size first, Size second)
        {
            // Sizes match when both dimensions differ by less than 10. Example: 1920x1080 against
            // 1912x1083 matches; 1920 against 1910 differs by exactly 10 and does not match.
            return Math.Abs(first.Width - second.Width) < 10 && Math.Abs(first.Height - second.Height) < 10;
        }

        public void ConnectionDisconnected(DisconnectEventArgs e)
        {
            // Blocks for up to InitializationCountdownWaitTimeoutMs, 10 seconds, while Show's
            // background tasks finish; after a timeout, cleanup proceeds anyway.
            initializationCountdown.Wait(InitializationCountdownWaitTimeoutMs);

            try
            {
                var portalMetricsManager = PortalMetricsManager.Instance;
                // Emit "connectionDisconnected:windows" event for backwards compatibility with existing metrics.
                portalMetricsManager.AddEvent("connectionDisconnected:windows");
                // Also emit a D-code subdimension event if one is mapped for this disconnect reason.
                if (AppStream.Constants.DisconnectionReasonToDCode.TryGetValue(e.DisconnectionReason, out int disconnectDCode))
                {
                    // Example: a disconnect reason mapped to 3 also emits
                    // connectionDisconnected_D3:windows. Reasons mapped to zero or below, or not
                    // mapped at all, emit only the generic event.
                    if(disconnectDCode > 0)
                    {
                        // D-codes
                        string metricName = $"connectionDisconnected_D{disconnectDCode}:windows";
                        portalMetricsManager.AddEvent(metricName);
                    }
                }
                // Metric failures are logged as warnings and never stop CleanSessionData from
                // running.
                portalMetricsManager.Flush();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to emit portal disconnect metric", ex);
            }

            CleanSessionData(e);
        }

        private void CleanSessionData(DisconnectEventArgs e)
        {
            // Raised before the UI cleanup, with null event args.
            LauncherDisconnect?.Invoke(this, null);

            // All window teardown runs synchronously on the UI thread, so the caller resumes only
            // after the session's windows are closed.
            mainWindow.Dispatcher.Invoke(() =>
            {
                logger.Info("Closing virtual window due to disconnect");

                // Detached first so that closing and restoring windows below does not trigger
                // resolution requests or toolbar moves.
                mainWindow.LocationChanged -= MainWindow_LocationChanged;
                mainWindow.SizeChanged -= MainWindow_SizeChanged;
                mainWindow.SizeChangeExited -= MainWindow_SizeChangeExited;
                mainWindow.StateChanged -= MainWindow_StateChanged;

                // Leaving fullscreen restores the main window and closes the monitor windows
                // before the dialogs go away.
                if (IsFullScreen)
                {
                    FullScreen(FullScreenState.Windowed);
                }

                this.inSessionControl.toolbarWindowed.DataContext = null;
                CloseSecondaryAndFullScreenToolbarWindows();

                if (currentFileStorageWindow != null)
                {
                    currentFileStorageWindow.ShutDown();
                    currentFileStorageWindow = null;
                }

                // These windows were all created in Show and are shut down without checks. The
                // file storage, monitors and file system redirection windows may be missing and
                // are checked first.
                currentAboutWindow.ShutDown();
                currentAboutWindow = null;

                currentNotificationManager.Window.ShutDown();
                // The notification is raised while the field still holds the old manager; the
                // field is cleared right after.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("currentNotificationManager"));
                currentNotificationManager = null;

                if (CurrentMonitorsManager != null)
                {
                    CurrentMonitorsManager.Window.ShutDown();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentMonitorsManager"));
                    CurrentMonitorsManager = null;
                }

                currentUsbWindow.ShutDown();
                currentUsbWindow = null;

                // The streaming mode window receives the disconnect details before it is shut
                // down.
                currentStreamingModeWindow.ConnectionDisconnected(e);
                currentStreamingModeWindow.ShutDown();
                currentStreamingModeWindow = null;
                currentRegionalSettingsWindow.ShutDown();
                currentRegionalSettingsWindow = null;
                currentLocalDrivesAndFoldersWindow.ShutDown();
                currentLocalDrivesAndFoldersWindow = null;
                _currentSessionExpiryWarningDialog?.Close();
                // Catalog state is reset so the next connection starts with an empty list and no
                // spinner.
                IsCheckingForApps = false;
                _applications.Clear();
                this.inSessionControl.HideDynamicAppCatalog();
                sessionTimeManager?.Dispose();
                // Lets FirstLayOutChanged fire again for the next connection.
                _layoutChangedOnce = false;

                currentFileSystemRedirectionWindow?.Close();
                currentFileSystemRedirectionWindow = null;

                // reset the metric
                _is4KMetricEmitted = false;
                _isAppClickMetricEmitted = false;

                (this.currentConnection.Printer as INotifyPropertyChanged).PropertyChanged -= EmitPrinterRedirectionStatusMetric;

                // Cleared last, because removing the printer handler above still needs the
                // connection.
                this.currentConnection = null;

            });
        }

        private void HandleFirstLayoutChanged()
        {
            // Runs once per connection: it raises FirstLayOutChanged with a UTC timestamp and only
            // then enables file storage operations.
            if (!_layoutChangedOnce)
            {
                var args = new TimeStampedEventArgs
                {
                    TimeStamp = DateTime.UtcNow
                };

                FirstLayOutChanged?.Invoke(this, args);
                _layoutChangedOnce = true;
                IsReadyForFileStorageOperation = true;
            }
        }

        /// <summary>
        /// Called when both DataChannel and DisplayChannel are ready.
        /// </summary>
        private void OnBothChannelsReadyInitialization()
        {
            logger.Info("DataChannel and DisplayChannel are ready - performing initialization tasks");
            // Skipped only for a domain-joined session that is also a new user session. Every
            // other combination mounts storage, launches the start request's application and
            // configures regional settings.
            if (!AppStreamClientMetadataFactory.StartStreamingRequest.IsDomainJoined || !AppStreamClientMetadataFactory.NewUserSession)
            {
                // Send mount storage request in independent thread to avoid blocking multi-window thread of client app
                Task.Run(() => PhotonDataChannelExtension.MountStorageUsingStartStreamingRequest(PhotonDataChannel.GetInstance()));

                // Each task runs on its own and is not awaited; the launch call logs its
                // exceptions.
                Task.Run(() =>
                {
                    try
                    {
                        logger.Info("Calling launch application");
                        PhotonDataChannelExtension.LaunchApplicationUsingStartStreamingRequest(PhotonDataChannel.GetInstance());
                    }
                    catch (Exception e)
                    {
                        logger.Error("Received exception while launching application", e);
                    }
                });

                Task.Run(() => PhotonDataChannelExtension.ConfigureRegionalSettings(PhotonDataChannel.GetInstance()));
            }

            // The app launcher may not exist. When it does, its status bar reports the first
            // frame, and catalog clicks are enabled on its own dispatcher.
            var appLauncher = AppLauncher.GetAppLauncher();
            if (appLauncher != null)
            {
                appLauncher.UpdateStatusBarWithCustomMessage(Properties.Resources.AppLauncherFirstFrameReadyMessage, 100, false);

                // Update Appcatalog
                appLauncher.Dispatcher.Invoke(() =>
                {
                    appLauncher.EnableAppCatalogClicks = true;
                });
            }
        }

        private void CloseSecondaryAndFullScreenToolbarWindows()
        {
            // Close all secondary windows, if any
            foreach (var window in fullScreenToolbarWindows)
            {
                // Toolbar DataContexts are cleared before closing, so closed overlays no longer
                // bind to this session.
                window.toolbarFullScreen.DataContext = null;
                window.DataContext = null;
                window.Close();
            }

            foreach (var window in secondaryWindows)
            {
                window.Close();
            }

            // Both lists are emptied after closing, which leaves the session with only the main
            // window.
            fullScreenToolbarWindows.Clear();
            secondaryWindows.Clear();
        }

        public Size CalculateVirtualSize(List<MonitorWrapper> monitors)
        {
            // Starts from a zero-size rectangle at the origin, so the result always spans from 0,0
            // to the far edge of the monitors. Example: 1920x1080 at 0,0 and 1280x1024 at 1920,0
            // give 3200x1080; an empty list gives 0x0.
            Rect virtualSize = new Rect();
            foreach (var monitor in monitors)
            {
                virtualSize = Rect.Union(
                    virtualSize,
                    new Rect(monitor.X, monitor.Y, monitor.Width, monitor.Height));
            }
            return new Size(virtualSize.Width, virtualSize.Height);
        }

        /// <summary>
        /// Sync DCV StreamDisplays with application windows. Called after server approves
        /// a display layout, the current OS layout has changed, or windowed mode switch
        /// occurs terminating a prior multimonitor streaming mode. Must always be called
        /// from within the UI thread context.
        /// </summary>
        private void SyncRenderingContainers()
        {
            // Dispatcher.Invoke also runs synchronously when already on the UI thread; sync
            // failures are logged and do not propagate.
            mainWindow.Dispatcher.Invoke(() =>
            {
                // Rendering containers are ordered by window position (top, then left).
                List<ContentControl> displays = MakeSortedRenderingControls();

                try
                {
                    // The array is passed in the window order built by
                    // MakeSortedRenderingControls.
                    currentConnection.Display.SyncRenderingContainers(displays.ToArray());
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Failed to sync rendering containers");
                }
            });
        }

        private void ConnectionLayoutChanged()
        {
            // Runs on the UI thread for each CurrentLayout change reported by either display
            // handler, and reconciles the window with the last requested layout.
            logger.Info("Connection layout changed to {0}", currentConnection.Display.CurrentLayout);
            logger.Info($"And the current status is: {currentConnection.Display.StreamingStatus}");

            // Log current server layout
            logger.Debug("Monitor Layout Requests List:\n");
            foreach (var request in layoutRequestHistory)
            {
                logger.Debug(request.ToString());
            }

            // When nothing has been requested yet, the server's current layout is recorded under
            // id 1 so the checks below have a last entry.
            if (layoutRequestHistory.Count == 0)
            {
                var currentLayoutHistoryElement = new Tuple<int, MonitorsLayout>(1, currentConnection.Display.CurrentLayout);
                layoutRequestHistory.Add(currentLayoutHistoryElement);
            }

            // Grab the latest layout that the server is aware of.
            var lastLayoutRequest = layoutRequestHistory.Last();
            MonitorsLayout lastLayout = lastLayoutRequest.Item2;

            if (this.currentFullScreenState == FullScreenState.Windowed)
            {
                // When in windowed mode, the expected change has already transpired
                // by the time this layout changes handler is called. We just want to
                // explicitly fit to that changed size in case the client has failed
                // to fit to a size change causes by client initiated requests.
                mainWindow.Dispatcher.Invoke(() =>
                {
                    FitWindowedToStream(lastLayout.VirtualSize);
                });
            }

            // For multi-monitor fullscreen, the server's answer must have as many monitors as
            // selectedLayout and a virtual size within 10 of it. Otherwise the session falls back
            // to single-window rendering and windowed mode and shows a persistent error.
            if (currentFullScreenState == FullScreenState.FullScreen_AllMonitors
                || currentFullScreenState == FullScreenState.FullScreen_SelectedMonitors)
            {
                List<MonitorWrapper> expectedLayout = this.selectedLayout;
                Size expectedVirtualSize = CalculateVirtualSize(expectedLayout);
                if (lastLayout.Monitors.Length != expectedLayout.Count
                    || !EqualsWithThreshold(lastLayout.VirtualSize, expectedVirtualSize))
                {
                    // The expectation from user request and what we received differs.
                    // This is possible and we need to handle this in graceful way:
                    // - Rollback to windowed mode
                    // - Inform user that things do not work as expected
                    currentNotificationManager.CreateError($"The server cannot configure the requested layout (server responded with {currentConnection.Display.CurrentLayout}, {expectedVirtualSize} was expected).", /*persistent*/true, "Error.");
                    logger.Warn("Server layout {0} do not match current fullscreen layout {1}, rollback to windowed mode", currentConnection.Display.CurrentLayout, expectedVirtualSize);

                    App.Configuration.MultiWindow = false;
                    currentConnection.Display.RenderingMode = AppStream.Constants.SingleWindowRenderMode;
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        FullScreen(FullScreenState.Windowed);
                    });
                }
            }

            // Consumed on the first layout change after a non-maximized start; only one of the
            // branches below runs, in priority order.
            if (requestInitialResolution)
            {
                requestInitialResolution = false;

                // These special cases deal with launch profile arguments and saved/user
                // preferences that take effect after the connection starts but before
                // an initial request for a resolution.
                if (App.Configuration.SeamlessWindows)
                {
                    // In seamless windows mode the main window is minimized.
                    mainWindow.Dispatcher.Invoke(() => { mainWindow.WindowState = System.Windows.WindowState.Minimized; });
                }
                else if (App.Configuration.Fullscreen)
                {
                    // Marks the restore as done so the remembered mode is not applied on top of
                    // the launch request.
                    fullscreenRestorePhase = FullscreenRestorePhase.Completed;
                    mainWindow.Dispatcher.Invoke(() => { FullScreen(App.Configuration.UseAllMonitors ? FullScreenState.FullScreen_AllMonitors : FullScreenState.FullScreen); });
                    // Clear the fullscreen flag from client configuration so that the client will connect windowed the next time.
                    App.Configuration.Fullscreen = false;
                }
                else if (RememberFullscreenMode && rememberedFullscreenState != FullScreenState.Windowed)
                {
                    // No windowed resolution is sent; RestoreFullscreenMode, called further down
                    // in this same pass, decides the size instead.
                    logger.Info("Skipping initial windowed resolution because fullscreen restoration is pending");
                }
                else if (CurrentResizeMode == ResizeMode.Adaptive)
                {
                    uint width;
                    uint height;

                    // Expect a string of the format: 1920x1080
                    if (!ParseResolution(App.Configuration.Resolution, out width, out height))
                    {
                        // Example: an empty or malformed saved Resolution, such as 0x0, falls back
                        // to 1024x768.
                        width = 1024;
                        height = 768;
                        logger.Warn("Failed to parse initial resolution {0}, using default {1}x{2}", App.Configuration.Resolution, width, height);
                    }
                    logger.Info("Requesting initial resolution {0}x{1}", width, height);
                    ChangeResolution(new DisplayResolution(width, height));
                }
            }

            // An explicit launch request that the branch above did not handle, such as one made
            // with the window maximized, enters fullscreen now. Without a launch request the
            // remembered mode is restored, which returns at once when already Completed.
            if (this.explicitFullscreenLaunchRequest)
            {
                if (fullscreenRestorePhase != FullscreenRestorePhase.Completed)
                {
                    fullscreenRestorePhase = FullscreenRestorePhase.Completed;
                    if (App.Configuration.Fullscreen && !App.Configuration.SeamlessWindows)
                    {
                        FullScreen(App.Configuration.UseAllMonitors ? FullScreenState.FullScreen_AllMonitors : FullScreenState.FullScreen);
                        App.Configuration.Fullscreen = false;
                    }
                }
            }
            else
            {
                RestoreFullscreenMode();
            }

            // In multi-window mode the rendering containers are synced again with the new layout.
            if (App.Configuration.MultiWindow)
            {
                SyncRenderingContainers();
            }

            // Save the resolution for the user session restore feature, only when the server also has one display
            if (currentConnection.Display.CurrentLayout.Monitors.Length == 1)
            {
                // Example: a 2560x1440 single-monitor layout saves Resolution as 2560x1440, which
                // ParseResolution reads back on the next non-maximized start.
                App.Configuration.Resolution = $"{currentConnection.Display.CurrentLayout.VirtualSize.Width}x{currentConnection.Display.CurrentLayout.VirtualSize.Height}";
                App.Configuration.SaveSetting("Resolution");
            }
        }

        internal void RefitToCurrentLayout()
        {
            // Called from LocationChanged after a DPI change; fullscreen states and a missing
            // connection are skipped.
            if (currentConnection == null || currentFullScreenState != FullScreenState.Windowed)
                return;

            var streamPixels = currentConnection.Display.CurrentLayout.VirtualSize;
            mainWindow.Dispatcher.Invoke(() =>
            {
                FitWindowedToStream(streamPixels);
            });
        }

        private void FitWindowedToStream(Size streamPixels)
        {
            // NativeScaling fits physical pixels to the stream one to one, while OSScaling first
            // scales the stream by the window's DPI. Example: a 1280x720 stream at 150% becomes a
            // 1920x1080 physical fit.
            switch (CurrentScaling.Mode)
            {
                case ScalingMode.NativeScaling:
                    FitWindowToPhysicalPixels(streamPixels);
                    break;
                case ScalingMode.OSScaling:
                    // Scale the client window by the same factor the desktop was scaled by.
                    var scaledLayout = ScaleByCurrentDpi(streamPixels);
                    FitWindowToPhysicalPixels(scaledLayout);
                    break;
            }
        }

        private Size ScaleByCurrentDpi(Size size)
        {
            // Uses the DPI of the main window, not of any particular monitor.
            DpiScale dpi = VisualTreeHelper.GetDpi(mainWindow);
            return new Size(size.Width * dpi.DpiScaleX, size.Height * dpi.DpiScaleY);
        }

        private List<ContentControl> MakeSortedRenderingControls()
        {
            var renderingContainers = new List<ContentControl>();
            // With no secondary windows, only the main container is returned. Otherwise windows
            // are ordered by top first, then left. Example: windows at 0,0, 1920,0 and 0,1080 come
            // out in that order, and a hidden main window is left out.
            if (secondaryWindows.Count > 0)
            {
                // we use a list of win+dcvControl to decouple secondaryWindows & toolWindow from the dcvControl order
                var allWindows = new List<Window>();
                // if main window is displayed in fullscreen mode allWindows will be empty
                if (mainWindow.IsVisible)
                {
                    allWindows.Add(mainWindow);
                }
                allWindows.AddRange(secondaryWindows);

                // sort based on window top,left
                allWindows.Sort((w1, w2) =>
                {
                    if (w1.Top < w2.Top) return -1;
                    if (w1.Top > w2.Top) return 1;
                    if (w1.Left < w2.Left) return -1;
                    if (w1.Left > w2.Left) return 1;
                    return 0;
                });
                foreach (Window w in allWindows)
                {
                    // add the dcv container in the window-sorted order
                    if (w is MainWindow)
                    {
                        logger.Info("Adding main window for the SyncRenderingContainers request.");
                        renderingContainers.Add(inSessionControl.DcvStreamingContainer);
                    }
                    else if (w is SecondaryWindow)
                    {
                        logger.Info("Adding secondary window for the SyncRenderingContainers request.");
                        renderingContainers.Add(((SecondaryWindow)w).DcvStreamingContainer);
                    }
                    else
                    {
                        // Any other window type adds no container, which shortens the array passed
                        // to the display.
                        logger.Warn($"Unknown window type: {w.GetType()}, SyncRenderingContainers may behave unexpectedly.");
                    }
                }
            }
            else
            {
                renderingContainers.Add(this.inSessionControl.DcvStreamingContainer);
            }
            return renderingContainers;
        }

        private bool ParseResolution(string resolution, out uint width, out uint height)
        {
            // Requires two numbers of one to four digits, with no leading zero, around x or X.
            // Example: 1920x1080 gives 1920 and 1080; 0x0 or empty text returns false with both
            // outputs set to 0.
            Regex regex = new Regex("[1-9][0-9]{0,3}[xX][1-9][0-9]{0,3}");
            if (!string.IsNullOrWhiteSpace(resolution) && regex.IsMatch(resolution))
            {
                string[] tokenized = resolution.ToLower().Split('x');
                uint newWidth, newHeight;
                if (uint.TryParse(tokenized[0], out newWidth) && uint.TryParse(tokenized[1], out newHeight))
                {
                    width = newWidth;
                    height = newHeight;
                    return true;
                }
            }
            height = width = 0;
            return false;
        }

        internal void ChangeControlScaling(Scaling currentScaling)
        {
            // Seamless mode ignores image scaling, and without a connection the value is only kept
            // in CurrentScaling.
            if (currentConnection != null && !(currentConnection.Display.IsSeamlessWindowsActive))
            {
                currentConnection.Display.ImageScaling = currentScaling;
            }
        }

        private void ChangeResolution(DisplayResolution resolution)
        {
            // Both guards return with only a log line: servers that disallow client resizing and
            // seamless sessions never receive layout requests.
            if (!currentConnection.Display.ClientResizeEnabled)
            {
                logger.Info("Client resize is disabled in server.");
                return;
            }

            if (currentConnection.Display.IsSeamlessWindowsActive)
            {
                logger.Info("Client resize is disabled in seamless windows mode");
                return;
            }

            // Every resolution change is sent as a one-monitor layout at 0,0 named NativeViewer,
            // with DPI 96 and the primary flag false.
            var singleMonitorLayout = new MonitorsLayout(
                new[]{
                    new DcvWpf.Monitor(
                        "NativeViewer",
                        resolution.Width,
                        resolution.Height,
                        0,
                        0,
                        false,
                        96)
                });
            // Skipped while OnSelectedMonitors builds its windows. Otherwise the request is sent
            // without awaiting it and is recorded with its task Id.
            if (!disableNewLayoutRequests)
            {
                Task layoutRequest = this.currentConnection.Display.RequestNewLayoutAsync(singleMonitorLayout);
                layoutRequestHistory.Add(new Tuple<int, MonitorsLayout>(layoutRequest.Id, singleMonitorLayout));
            }
        }

        private void Emit4kResolutionMetric()
        {
            // Emitted once per connection, and CleanSessionData resets the flag. A monitor counts
            // when both its width and its height reach the 4K minimums.
            if (_is4KMetricEmitted)
            {
                return;
            }

            var layout = currentConnection.Display.CurrentLayout;
            int count = 0;
            foreach (var monitor in layout.Monitors ?? Enumerable.Empty<DcvWpf.Monitor>())
            {
                if (monitor.Width >= AppStreamViewerApp.Common.Constants.MinimumWidth4k && monitor.Height >= AppStreamViewerApp.Common.Constants.MinimumHeight4k)
                {
                    count++;
                }
            }

            if (count > 0)
            {
                AppStreamMetricHandler.EmitCount(AppStreamViewerApp.Common.Constants.StreamingResolution4kMetric, 1);
                _is4KMetricEmitted = true;
                logger.Info("User is streaming with 4K monitor. Number of 4K monitors connected: ", count);
            }
        }

        private void EmitAppClickMetrics()
        {
            // Runs on each Active streaming status but emits only for the first one per
            // connection.
            if (!_isAppClickMetricEmitted)
            {
                BusinessMetrics.Instance.OnStreamingStatusActive(this.currentConnection);
                EmitPortalStreamingMetrics();
                _isAppClickMetricEmitted = true;
            }
        }

        private void EmitPortalStreamingMetrics()
        {
            try
            {
                var portalMetricsManager = PortalMetricsManager.Instance;

                portalMetricsManager.AddEvent("firstFrameReceived:windows");

                // End of clickToFirstFrameTime marks the end of "Time taken to see anything on the screen" 
                if (portalMetricsManager.StopTimer("clickToFirstFrameTime:windows"))
                {
                    // clickToFirstFrameEnded is added only when StopTimer returns true for the
                    // click timer.
                    portalMetricsManager.AddEvent("clickToFirstFrameEnded:windows");
                }

                // Gets emitted whenever the first frame is received
                portalMetricsManager.StopTimer("connectToInstanceFirstFrameTime:windows");
                portalMetricsManager.StopTimer("afterLaunchUserSessionToFirstFrameTime:windows");

                portalMetricsManager.AddEvent("streamingStarted:windows");

                // The success event name depends on whether the session is multi-session, as
                // chosen by the metrics manager.
                var connectToInstanceSuccessEvent = portalMetricsManager.GetSessionAwareMetricName(
                    "connectToInstanceSuccess:windows",
                    "connectToInstanceSuccess:multisession:windows");
                portalMetricsManager.AddEvent(connectToInstanceSuccessEvent);

                // Flushed immediately; any failure is logged and swallowed.
                portalMetricsManager.Flush();
            }
            catch (Exception ex)
            {
                // Don't throw if Portal metrics fail, its ok.
                logger.Warn("Failed to emit Portal streaming metrics", ex);
            }
        }

        // Called to inform the server of a new client resolution when the client resizes from
        // user request (IE the user dragged the window border)
        private void RequestServerResolutionForContainer()
        {
            // Fixed resolutions are never replaced by the container size.
            if (this.CurrentResizeMode == ResizeMode.NonAdaptive)
            {
                logger.Info("CurrentResizeMode is NonAdaptive, skipping server layout request.");
                return;
            }

            // Map the window size to pixels and request best fit resolution
            userResizeRequestWithDragAndDrop = true;
            // The drag flag set just above tells the next fit not to move or resize the window,
            // because the window size is where this request came from. The size is read from the
            // streaming container, so the toolbar and window borders are excluded.
            Size sizeInDips = new Size(
                    mainWindow.InSession.DcvStreamingContainer.ActualWidth,
                    mainWindow.InSession.DcvStreamingContainer.ActualHeight);

            Size sizeInPhysicalPixels = sizeInDips;
            // Example: a 1280x680 DIP container at 150% asks for 1920x1020 under NativeScaling but
            // for 1280x680 under OSScaling.
            switch (CurrentScaling.Mode)
            {
                case ScalingMode.NativeScaling:
                    sizeInPhysicalPixels = ScaleByCurrentDpi(sizeInDips);
                    break;
                case ScalingMode.OSScaling:
                    // The DCV streaming region is scaled by the same factor
                    // we see the client desktop scaled in display settings.
                    // The streaming region should NOT be physical pixels.
                    sizeInPhysicalPixels = sizeInDips;
                    break;
            }

            logger.Info("Container size for resolution request: {0}x{1} (mode: {2}, toolbar height: {3})",
                sizeInPhysicalPixels.Width, sizeInPhysicalPixels.Height, CurrentScaling.Mode, mainWindow.InSession.toolbarWindowed.ActualHeight);

            ChangeResolution(new DisplayResolution(sizeInPhysicalPixels.Width, sizeInPhysicalPixels.Height));
        }

        internal void FitWindowToPhysicalPixels(Size sizeInPhysicalPixels)
        {
            // Fullscreen windows are sized to their screens elsewhere and are never fitted here.
            if (IsFullScreen)
            {
                logger.Info("Skip fit to new window size, window is in fullscreen mode");
                return;
            }

            PresentationSource source = System.Windows.PresentationSource.FromVisual(mainWindow);
            // TransformToDevice gives the DPI scale the window is rendered at; the identity matrix
            // is used before the window has a composition target.
            Matrix transformToDevice = source?.CompositionTarget != null
                ? source.CompositionTarget.TransformToDevice
                : Matrix.Identity;

            // Compare the DPI of the monitor hosting this window with the DPI the window is rendered at.
            HwndSource hwndSource = source as HwndSource;
            System.Windows.Forms.Screen screenForCurrentWindow = hwndSource != null
                ? System.Windows.Forms.Screen.FromHandle(hwndSource.Handle)
                : null;

            var monitorDpiForCurrentWindow = screenForCurrentWindow != null
                ? GetMonitorDpiOrDefault(screenForCurrentWindow)
                : new DpiScale(1.0, 1.0);

            // The scale factors stretch the container when the monitor's DPI is higher than the
            // window's rendering DPI and never shrink it. Example: rendered at 1.0 on a 1.5
            // monitor gives 1.5; rendered at 1.5 on a 1.0 monitor gives max(1, 0.67), which is 1.
            double currentWindowDpiX = transformToDevice.M11 != 0 ? transformToDevice.M11 : 1.0;
            double currentWindowDpiY = transformToDevice.M22 != 0 ? transformToDevice.M22 : 1.0;
            double scaleFactorX = Math.Max(1.0, monitorDpiForCurrentWindow.DpiScaleX / currentWindowDpiX);
            double scaleFactorY = Math.Max(1.0, monitorDpiForCurrentWindow.DpiScaleY / currentWindowDpiY);
            // The transform is applied before the maximized check, so a maximized window still
            // makes up for the DPI difference.
            mainWindow.InSession.DcvStreamingContainer.LayoutTransform = new ScaleTransform(scaleFactorX, scaleFactorY);

            // client is probably already fit for the server layout, do not attempt fit again below
            if (mainWindow.WindowState == System.Windows.WindowState.Maximized)
            {
                logger.Info("Skip fit to new window size, window is maximized (container transform applied)");
                return;
            }

            var factor = VisualTreeHelper.GetDpi(mainWindow);

            double widthOffset;
            double heightOffset;
            // compute the menuOffsets controlling for the implicit shrink factor
            if (mainWindow.mainGrid.ActualWidth > 0 && mainWindow.mainGrid.ActualHeight > 0)
            {
                // The chrome size is the window minus its main grid; before layout has measured
                // the grid, the system frame thickness is used instead.
                widthOffset = mainWindow.ActualWidth - mainWindow.mainGrid.ActualWidth;
                heightOffset = mainWindow.ActualHeight - mainWindow.mainGrid.ActualHeight;
            }
            else
            {
                widthOffset = SystemParameters.WindowNonClientFrameThickness.Left + SystemParameters.WindowNonClientFrameThickness.Right;
                heightOffset = SystemParameters.WindowNonClientFrameThickness.Top + SystemParameters.WindowNonClientFrameThickness.Bottom;
            }
            // The offsets are turned into physical pixels, and the height also includes the
            // windowed toolbar. Example: at DPI 1.0, with 16 and 39 of chrome and a toolbar 40
            // high, a 1920x1080 stream needs a 1936x1159 window.
            widthOffset *= factor.DpiScaleX;
            heightOffset = (heightOffset + mainWindow.InSession.toolbarWindowed.ActualHeight) * factor.DpiScaleY;

            var windowWidth = sizeInPhysicalPixels.Width * scaleFactorX + widthOffset;
            var windowHeight = sizeInPhysicalPixels.Height * scaleFactorY + heightOffset;

            // Only fits that were not caused by the user's own resize move the window.
            if (!this.userResizeRequestWithDragAndDrop)
            {
                var handle = PresentationSource.FromVisual(mainWindow) as HwndSource;
                var workingArea = Screen.FromHandle(handle.Handle).WorkingArea;

                NativeRect r;
                NativeMethods.GetWindowRect(handle.Handle, out r);

                // Oversized windows are clamped to the monitor's working area. Too large in both
                // directions fills the area; too wide spans it and centers vertically; too tall
                // spans it and centers horizontally; otherwise the top-left corner stays. Example:
                // a 1920x1040 area at 0,0 and a 1936x900 window give x 0, y 70 and width 1920.
                bool widthTooLarge = windowWidth >= workingArea.Width;
                bool heightTooLarge = windowHeight >= workingArea.Height;

                var newX = r.Left;
                var newY = r.Top;
                var newWidth = (int)windowWidth;
                var newHeight = (int)windowHeight;

                if (widthTooLarge && heightTooLarge)
                {
                    newX = workingArea.Left;
                    newY = workingArea.Top;
                    newWidth = workingArea.Width;
                    newHeight = workingArea.Height;
                }
                else if (widthTooLarge)
                {
                    newX = workingArea.Left;
                    newY = workingArea.Top + (workingArea.Height - newHeight) / 2;
                    newWidth = workingArea.Width;
                }
                else if (heightTooLarge)
                {
                    newX = workingArea.Left + (workingArea.Width - newWidth) / 2;
                    newY = workingArea.Top;
                    newHeight = workingArea.Height;
                }

                logger.Info(
                    "Fitting to physical Window Size: {0}x{1} at {2},{3}, StreamingControlSize: {4}, WidthOffset: {5}, HeightOffset: {6}, Dpi: ({7},{8}).",
                    newWidth, newHeight, newX, newY, sizeInPhysicalPixels, widthOffset, heightOffset, factor.DpiScaleX, factor.DpiScaleY);
                // MoveWindow works in physical pixels, the same units as GetWindowRect and the
                // working area.
                NativeMethods.MoveWindow(handle.Handle, newX, newY, newWidth, newHeight, true);
            }
            else
            {
                logger.Info("Skip fit to new window size, new layout has been requested by user");
            }

            // Cleared after every fit, so the drag flag affects only the one fit after the user's
            // resize.
            userResizeRequestWithDragAndDrop = false;
        }

        private void LocateWindowLayer()
        {
            // Keeps the overlay toolbar windows exactly over the main window while windowed; in
            // fullscreen they are placed on their screens instead.
            if (fullScreenToolbarWindows.Count == 0)
                return;
            if (!IsFullScreen)
            {
                NativeRect r;
                var windowHandle = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
                NativeMethods.GetWindowRect(windowHandle, out r);

                // Update toolbar windows bounding rect
                foreach (var window in fullScreenToolbarWindows)
                {
                    var toolbarWindowHandle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    NativeMethods.MoveWindow(toolbarWindowHandle, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, true);
                    logger.Trace($"Visual window moved to rect({r.Left},{r.Top},{r.Right - r.Left},{r.Bottom - r.Top})");
                }
            }
        }

        /// <summary>
        /// Handle window display settings change events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplaySettingsChanged(object sender, EventArgs e)
        {
            logger.Info($"System display settings changed to {GetPhysicalOSDesktopLayoutDescription()} (fullscreen status: {this.currentFullScreenState}, window state: {mainWindow.WindowState})");

            // System display changes can arrive between connections and are ignored then.
            if (this.currentConnection == null)
            {
                logger.Info($"Ignoring system display setting changed while no connection");
                return;
            }

            // In windowed or single-monitor fullscreen, a maximized or fullscreen window waits for
            // the next size change before requesting, while a normal window applies scaling again
            // at once. Multi-monitor fullscreen returns to windowed, because the monitor set it
            // was built on may have changed.
            if (this.currentFullScreenState == FullScreenState.FullScreen || this.currentFullScreenState == FullScreenState.Windowed)
            {
                if (mainWindow.WindowState == WindowState.Maximized || IsFullScreen)
                {
                    stateChangedResizeNeeded = true;
                }
                else
                {
                    this.ApplyScalingChange();
                }
            }
            else
            {
                logger.Info($"Exit from multimonitor fullscreen after display setting change");
                FullScreen(FullScreenState.Windowed);
            }
        }

        private void MainWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Toolbar relocation is queued with BeginInvoke, so it runs after the size change has
            // been applied.
            mainWindow.Dispatcher.BeginInvoke(
                              new Action(() =>
                              {
                                  LocateWindowLayer();
                              }));
            // A pending state-change resize is turned into exactly one resolution request.
            if (stateChangedResizeNeeded)
            {
                logger.Info("Resizing due to window state change");
                RequestServerResolutionForContainer();
                stateChangedResizeNeeded = false;
            }
        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            mainWindow.Dispatcher.BeginInvoke(
                              new Action(() =>
                              {
                                  LocateWindowLayer();
                              }));

            // Fit windowed container when the window moves to a monitor with a different DPI.
            if (this.currentConnection != null && this.currentFullScreenState == FullScreenState.Windowed)
            {
                var windowHandle = System.Windows.PresentationSource.FromVisual(mainWindow) as System.Windows.Interop.HwndSource;
                if (windowHandle != null)
                {
                    var screenManaging = System.Windows.Forms.Screen.FromHandle(windowHandle.Handle);
                    var dpiManaging = GetMonitorDpiOrDefault(screenManaging);

                    // Only a change of monitor DPI triggers a refit; moving between monitors with
                    // the same DPI does not. Example: dragging from a 100% to a 150% monitor
                    // changes 1.0 to 1.5 and refits the window to the current stream.
                    if (dpiManaging.DpiScaleX != _lastWindowedMonitorDpiX || dpiManaging.DpiScaleY != _lastWindowedMonitorDpiY)
                    {
                        _lastWindowedMonitorDpiX = dpiManaging.DpiScaleX;
                        _lastWindowedMonitorDpiY = dpiManaging.DpiScaleY;
                        RefitToCurrentLayout();
                    }
                }
            }
        }

        private void MainWindow_SizeChangeExited(object sender, System.EventArgs e)
        {
            // Each SizeChangeExited from the main window sends one resolution request for the
            // container size.
            logger.Info("Main window size changed to {0}x{1}", mainWindow.Width, mainWindow.Height);
            RequestServerResolutionForContainer();
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            logger.Info("Main window status has changed to {0}", mainWindow.WindowState);
            if (IsFullScreen)
            {
                // No one appears to need to resize from fullscreen.
                // Don't confuse Dcv with unintended resolution changes.
                logger.Info("Main window status change ignored as window is in fullscreen mode");
                return;
            }

            // Minimizing pauses the classic stream, and leaving Minimized resumes it without a new
            // resolution. Any other change, such as maximize or restore, marks the next size
            // change to request a resolution.
            if (mainWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                // Pause streaming when minimized.
                if (!currentConnection.Display.IsSeamlessWindowsActive)
                {
                    currentConnection.Display.PauseStream();
                }
            }
            else if (lastWindowState == System.Windows.WindowState.Minimized)
            {
                // Resume streaming if previous state was minimized
                if (!currentConnection.Display.IsSeamlessWindowsActive)
                {
                    currentConnection.Display.ResumeStream();
                }
            }
            // This flag is used to determine if a resolution change is needed on the next size change.
            else
            {
                stateChangedResizeNeeded = true;
            }

            // Recorded after handling, so the next change can tell a restore from a minimized
            // state.
            lastWindowState = mainWindow.WindowState;
        }

        private void MainWindow_UxCleanup(object sender, MainWindow.UxCleanupEventArgs args)
        {
            try
            {
                // Runs on the application dispatcher and hides dialogs rather than closing them,
                // except the remember prompt, which is closed; regional settings are hidden in
                // every toolbar.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    currentStreamingModeWindow?.Hide();
                    currentFileSystemRedirectionWindow?.Hide();
                    currentAboutWindow?.Hide();
                    currentFileStorageWindow?.Hide();
                    currentUsbWindow?.Hide();
                    _currentSessionExpiryWarningDialog?.Hide();
                    currentRegionalSettingsWindow?.Hide();
                    currentLocalDrivesAndFoldersWindow?.Hide();
                    currentNotificationManager?.Window?.Hide();
                    clientOptionsWindow?.Hide();
                    endSessionWindow?.Hide();
                    rememberFullscreenModeDialog?.Close();
                    this.inSessionControl.toolbarWindowed.menuLeftPart.ShowRegionalSettings(false);
                    this.RegionalSettingsVisibility = false;

                    foreach (var window in this.fullScreenToolbarWindows)
                    {
                        window.toolbarFullScreen.menuLeftPart.ShowRegionalSettings(false);
                    }
                });
            }
            catch (Exception e)
            {
                logger.Warn(e, "Caught exception while cleaning WindowsSession windows on MainWindow_UxCleanup. Non-Fatal.");
            }
        }

        private void TriggerNotificationPannel()
        {
            // The dialog openers share ShowDialogWindow, which only focuses a window that already
            // has an owner.
            this.ShowDialogWindow(this.currentNotificationManager.Window);
        }

        private void OpenFileSystemRedirection()
        {
            if (currentFileSystemRedirectionWindow != null)
            {
                this.ShowDialogWindow(this.currentFileSystemRedirectionWindow);
            }
        }

        private void OpenStreamingMode()
        {
            this.ShowDialogWindow(this.currentStreamingModeWindow);
        }

        private void OpenRegionalSettings()
        {
            this.ShowDialogWindow(this.currentRegionalSettingsWindow);
        }

        private void OpenLocalDrivesAndFolders()
        {
            this.ShowDialogWindow(currentLocalDrivesAndFoldersWindow);
        }

        private void OpenFileStorage()
        {
            this.ShowDialogWindow(this.currentFileStorageWindow);
            // Contents are refreshed only when the user may upload or download.
            if (AppStreamClientMetadataFactory.UserSettings.IsFileUploadAllowed() || AppStreamClientMetadataFactory.UserSettings.IsFileDownloadAllowed())
            {
                currentFileStorageWindow.OpenRefresh();
            }
        }

        private void OpenDevicesWindow()
        {
            this.ShowDialogWindow(this.currentUsbWindow);
        }

        private void OpenAboutWindow()
        {
            this.ShowDialogWindow(this.currentAboutWindow);
        }

        private void OpenClientOptions()
        {
            // A new options window is created on every open, so it never has an owner yet and
            // always takes the centering path.
            clientOptionsWindow = new ClientOptionsWindow();
            this.ShowDialogWindow(clientOptionsWindow);
        }

        private void ShowSendDiagnosticLogs()
        {
            sendDiagnosticLogsWindow = new SendDiagnosticLogsWindow();
            this.ShowDialogWindow(sendDiagnosticLogsWindow);
        }

        private void ShowSessionExpiryWarning(TimerDialogViewModel viewModel)
        {
            // Perform synchronous fetch of stack details only in fleet mode
            if (this.IsFleet)
            {
                // .Result blocks the calling thread until GetStack returns; a failure yields null
                // and leaves redirectUrl null. The fetch runs even when a warning dialog is
                // already open.
                AppStream.Api.Model.Stack stack = GetStackAsync().Result;
                redirectUrl = stack?.redirectUrl;
                logger.Info("User will be redirected to: " + redirectUrl + " , after the session expires.");
            }

            // Only one warning dialog exists at a time; a second request while one is showing only
            // refreshes redirectUrl.
            if (_currentSessionExpiryWarningDialog != null)
            {
                return;
            }

            _currentSessionExpiryWarningDialog = new SessionExpiryWarningDialog(viewModel);
            _currentSessionExpiryWarningDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _currentSessionExpiryWarningDialog.Owner = mainWindow.GetDialogOwner();
            // ShowDialog is modal, so the field is cleared only after the dialog is closed by the
            // user, by ExpireSession or by cleanup.
            _currentSessionExpiryWarningDialog.ShowDialog();
            _currentSessionExpiryWarningDialog = null;
        }

        /// <summary>
        /// Show the window without having to set the owner of that window.
        /// This ensures the windows can go to background without issues 
        /// and avoids being unable to set the owner multiple times.
        /// </summary>
        /// <param name="window">The window to show centered in the Main Window</param>
        private void ShowDialogWindow(Window window)
        {
            // An owner means the window was shown before, so it is only focused. Seamless mode
            // centers on the dialog owner; classic mode positions the window manually.
            if (window.Owner != null)
            {
                // Window has already been shown
                window.Focus();
            }
            else if (App.Configuration.SeamlessWindows)
            {
                ShowWindowInCenterDialogOwner(window);
            }
            else
            {
                ShowWindowInCenterWindow(window);
            }
        }

        /// <summary>
        /// Unlike ShowWindowInCenterWindow, show the window in the center window of the 
        /// window set to Dialog owner. This can avoid setting the owner of the window 
        /// multiple times and avoids causing crashes opening a window that is already
        /// owned and being shown again.
        /// </summary>
        /// <param name="window">Event-provided window as 1st argument.</param>
        private void ShowWindowInCenterDialogOwner(Window window)
        {
            // With CenterOwner, WPF positions the window when it is shown; no coordinates are set
            // by hand.
            window.Owner = mainWindow.GetDialogOwner();
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Show();
        }

        private void ShowWindowInCenterWindow(Window window)
        {
            // The window is shown before positioning, because ActualWidth and ActualHeight are
            // known only after it has been shown.
            window.Owner = mainWindow.GetDialogOwner();
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Show();

            // All-monitor fullscreen centers the window on the primary screen.
            if (this.currentFullScreenState == FullScreenState.FullScreen_AllMonitors)
            {
                window.Left = (SystemParameters.PrimaryScreenWidth - window.ActualWidth) / 2;
                window.Top = (SystemParameters.PrimaryScreenHeight - window.ActualHeight) / 2;
            }
            else
            {
                if (mainWindow.WindowState == System.Windows.WindowState.Maximized)
                {
                    // left and top are in device independent coordinates, but screen is in device coordinates
                    var pWindow = PresentationSource.FromVisual(mainWindow) as System.Windows.Interop.HwndSource;
                    var screen = Screen.FromHandle(pWindow.Handle);
                    DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(mainWindow);
                    // Example: a screen whose left edge is at 1920 physical pixels, at DPI 1.5,
                    // starts at 1280 DIPs.
                    window.Left = screen.Bounds.Left / dpi.DpiScaleX;
                    window.Top = screen.Bounds.Top / dpi.DpiScaleY;
                }
                else
                {
                    window.Left = mainWindow.Left;
                    window.Top = mainWindow.Top;
                }
                // Both cases then center the dialog by the difference between the actual sizes of
                // the main window and the dialog.
                window.Left += (mainWindow.ActualWidth - window.ActualWidth) / 2;
                window.Top += (mainWindow.ActualHeight - window.ActualHeight) / 2;
            }
            // The main window is focused first to bring the application forward before the dialog
            // takes focus.
            mainWindow.Focus();
            window.Focus();
        }

        private void TriggerMute()
        {
            // Ignored with a warning when no recording device is available.
            if (!currentConnection.Audio.IsRecordingAvailable)
            {
                logger.Warn("Requested to Audio trigger mute when the feature is not available");
                return;
            }

            // Update the actual mute state
            currentConnection.Audio.IsRecordingMuted = !currentConnection.Audio.IsRecordingMuted;

            if (!(AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder))
            {
                // Saved only for fleet sessions with Remember media settings on; MicrophoneStatus
                // stores true for unmuted.
                bool.TryParse(UserSettingsManager.Instance.ReadValue("RememberMediaSettings"), out bool optIn);

                if (optIn)
                {
                    UserSettingsManager.Instance.SaveValue("MicrophoneStatus", (!currentConnection.Audio.IsRecordingMuted).ToString());
                }
            }
        }

        public void SetTimezoneRedirection()
        {
            var enabled = AppStreamClientMetadataFactory.UserSettings.IsTimezoneRedirectionEnabled();
            logger.Info($"Automatic timezone redirection set on the stack: {enabled}");
            string timezoneRedirectionSetting = UserSettingsManager.Instance.ReadValue("EnableTimezoneRedirection");
            // A saved user choice wins; when the saved value is empty, the stack setting is used.
            // A saved value that is not a boolean parses as false.
            if (timezoneRedirectionSetting.IsNullOrEmpty())
            {
                this.currentRegionalSettingsWindow.SetInitialTimezoneRedirectionCheck(enabled);
            }
            else
            {
                bool.TryParse(timezoneRedirectionSetting, out bool optInTimezoneRedirection);
                logger.Info($"User saved timezone redirection: {optInTimezoneRedirection}");
                this.currentRegionalSettingsWindow.SetInitialTimezoneRedirectionCheck(optInTimezoneRedirection);
            }
        }

        private void TriggerTimezoneRedirection(bool enabled)
        {
            // Checking the box sets Enabled and unchecking it sets Disabled; both map to the
            // user-choice mode in OnTimezoneRedirectionFeatureStatusChange.
            this.currentConnection.Info.TimezoneRedirectionFeatureStatus = enabled ? TimezoneRedirectionFeatureStatus.Enabled : TimezoneRedirectionFeatureStatus.Disabled;
        }

        private void TriggerVideo()
        {
            bool optIn;
            // Builder sessions never remember webcam state, so optIn stays false for them.
            if (!(AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder))
            {
                bool.TryParse(UserSettingsManager.Instance.ReadValue("RememberMediaSettings"), out optIn);
            }
            else
            {
                optIn = false;
            }

            // Setup attaches the selected device and saves it as on and as the last one used.
            // Attaching or Attached detaches and records off only with opt-in. Initializing and
            // Detaching are busy states, and nothing is done.
            switch (this.currentConnection.Webcam.CurrentStatus)
            {
                case StreamingStatus.Setup:
                    // Attach the selected webcam device, if it exists
                    IStreamingDevice device = this.currentConnection.Webcam.Devices.FirstOrDefault(x => x.DeviceName == SelectedWebcamName);
                    if (device != null)
                    {
                        logger.Info("Attaching webcam: " + device.DeviceName);
                        // AttachAsync is started without awaiting it.
                        _ = this.currentConnection.Webcam.AttachAsync(device);
                        UserSettingsManager.Instance.SaveValue("WebcamStatus", true.ToString());
                        UserSettingsManager.Instance.SaveValue("LastAccessedWebcamName", device.DeviceName);
                        break;
                    }
                    else
                    {
                        break;
                    }
                case StreamingStatus.Attaching:
                case StreamingStatus.Attached:
                    this.currentConnection.Webcam.Detach();
                    if (optIn)
                    {
                        UserSettingsManager.Instance.SaveValue("WebcamStatus", false.ToString());
                    }
                    break;
                case StreamingStatus.Initializing:
                case StreamingStatus.Detaching:
                    logger.Warn("User Should not be able to trigger while service is busy");
                    break;
            }
        }

        private void SetVideoDevice(string name)
        {
            // A device choice is accepted only while no webcam is attached (Setup); otherwise the
            // request is ignored.
            if (this.currentConnection.Webcam.CurrentStatus == StreamingStatus.Setup)
            {
                this.SelectedWebcamName = name;
                IStreamingDevice device = this.currentConnection.Webcam.Devices.FirstOrDefault(x => x.DeviceName == SelectedWebcamName);
                if (!(AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder))
                {
                    UserSettingsManager.Instance.SaveValue("LastAccessedWebcamName", device.DeviceName);
                }
            }
        }

        private void SettingsOptIn(string optIn)
        {
            // Convert.ToBoolean accepts true or false in any case and throws FormatException for
            // other text.
            IsMediaOptIn = Convert.ToBoolean(optIn);
            UserSettingsManager.Instance.SaveValue("RememberMediaSettings", IsMediaOptIn.ToString());
            logger.Info($"Remember Audio & Video settings checked: {IsMediaOptIn}");

            if (IsMediaOptIn)
            {

                // Saving Mic settings
                logger.Info("Saving Audio settings");
                UserSettingsManager.Instance.SaveValue("MicrophoneStatus", (!currentConnection.Audio.IsRecordingMuted).ToString());
                // Saving Web Cam settings
                logger.Info("Saving Video settings");
                // Webcam state is saved as off in Setup, Detaching and Initializing and as on in
                // every other status.
                if (this.currentConnection.Webcam.CurrentStatus == StreamingStatus.Setup
                    || this.currentConnection.Webcam.CurrentStatus == StreamingStatus.Detaching
                    || this.currentConnection.Webcam.CurrentStatus == StreamingStatus.Initializing)
                {
                    UserSettingsManager.Instance.SaveValue("WebcamStatus", false.ToString());
                }
                else
                {
                    UserSettingsManager.Instance.SaveValue("WebcamStatus", true.ToString());
                }
            }
            else
            {
                logger.Info("Resetting Audio & Video settings.");
                // Turning the option off clears all saved media settings.
                UserSettingsManager.Instance.ClearMediaSettings();
            }
        }

        private void LoadFullscreenPreferences()
        {
            try
            {
                // A stored value that is not a boolean counts as no preference, so the prompt will
                // be offered again.
                var rememberDefinedRaw = AppStream.UserPreferenceStore.Instance.Get(AppStream.Constants.UserPreferenceRememberFullscreenMode);
                hasRememberFullscreenModePreference = bool.TryParse(rememberDefinedRaw, out var rememberRaw);
                RememberFullscreenMode = hasRememberFullscreenModePreference
                    ? rememberRaw
                    : DefaultRememberFullscreenMode;

                // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers with no
                // matching member; either failure falls back to Windowed.
                if (!Enum.TryParse<FullScreenState>(AppStream.UserPreferenceStore.Instance.Get(AppStream.Constants.UserPreferenceFullscreenMode), out var savedState) || !Enum.IsDefined(typeof(FullScreenState), savedState))
                {
                    savedState = FullScreenState.Windowed;
                }

                rememberedFullscreenState = savedState;

                var rawMonitorIds = AppStream.UserPreferenceStore.Instance.Get(AppStream.Constants.UserPreferenceFullscreenMonitorIds);
                // Example: saved IDs containing an empty entry and two entries that differ only in
                // case load as one ID. Malformed JSON throws, and the catch resets every
                // preference to its default.
                var monitorIds = !string.IsNullOrWhiteSpace(rawMonitorIds)
                    ? JsonConvert.DeserializeObject<List<string>>(rawMonitorIds) ?? new List<string>()
                    : new List<string>();

                rememberedFullscreenMonitorIds = monitorIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to load fullscreen preferences; using defaults", ex);
                hasRememberFullscreenModePreference = false;
                RememberFullscreenMode = DefaultRememberFullscreenMode;
                rememberedFullscreenState = FullScreenState.Windowed;
                rememberedFullscreenMonitorIds = new List<string>();
            }
        }

        private void SetRememberFullscreenMode(string remember)
        {
            // Text that is not a boolean is ignored; the prompt passes True or False from its
            // dialog result.
            if (!bool.TryParse(remember, out var rememberValue))
            {
                return;
            }

            hasRememberFullscreenModePreference = true;
            RememberFullscreenMode = rememberValue;

            try
            {
                AppStream.UserPreferenceStore.Instance.Put(AppStream.Constants.UserPreferenceRememberFullscreenMode, rememberValue.ToString());
                if (rememberValue)
                {
                    // Turning remember on saves the current mode right away, or Windowed when no
                    // fullscreen is shown; selectedLayout supplies the monitors for
                    // selected-monitors mode.
                    PersistFullscreenState(IsFullScreen ? currentFullScreenState : FullScreenState.Windowed, selectedLayout);
                }
                else
                {
                    // Turning remember off forgets the saved mode and monitors, both in memory and
                    // in the store.
                    rememberedFullscreenState = FullScreenState.Windowed;
                    rememberedFullscreenMonitorIds.Clear();
                    AppStream.UserPreferenceStore.Instance.Put(AppStream.Constants.UserPreferenceFullscreenMode, FullScreenState.Windowed.ToString());
                    AppStream.UserPreferenceStore.Instance.Remove(AppStream.Constants.UserPreferenceFullscreenMonitorIds);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to save the remember fullscreen mode preference", ex);
            }

            logger.Info("Remember fullscreen mode checked: {0}", rememberValue);
        }

        private void PersistFullscreenState(FullScreenState state, List<MonitorWrapper> layout = null)
        {
            // Nothing is saved until the user has chosen to remember.
            if (!hasRememberFullscreenModePreference || !RememberFullscreenMode)
                return;

            try
            {
                rememberedFullscreenState = state;
                // Monitor IDs are kept only for selected-monitors mode; any other mode removes
                // them from the store.
                rememberedFullscreenMonitorIds = state == FullScreenState.FullScreen_SelectedMonitors && layout != null
                    ? layout.Select(GetMonitorId)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                    : new List<string>();

                AppStream.UserPreferenceStore.Instance.Put(AppStream.Constants.UserPreferenceFullscreenMode, state.ToString());
                if (rememberedFullscreenMonitorIds.Count > 0)
                {
                    AppStream.UserPreferenceStore.Instance.Put(AppStream.Constants.UserPreferenceFullscreenMonitorIds, JsonConvert.SerializeObject(rememberedFullscreenMonitorIds));
                }
                else
                {
                    AppStream.UserPreferenceStore.Instance.Remove(AppStream.Constants.UserPreferenceFullscreenMonitorIds);
                }

                logger.Info("Remembered fullscreen mode: {0}", state);
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to save fullscreen state", ex);
            }
        }

        private static string GetMonitorId(MonitorWrapper monitor)
        {
            // Prefers the local screen's device name, which RestoreFullscreenMode matches against
            // the current OS layout; the monitor name is the fallback, and a null monitor gives
            // null.
            return monitor?.LocalScreen?.DeviceName ?? monitor?.Name;
        }

        private void UserFullScreen(FullScreenState request)
        {
            // Selected-monitors requests only open the picker here, so OnSelectedMonitors reports
            // their success later through this flag.
            this.pendingSelectedMonitorsUserRequest = request == FullScreenState.FullScreen_SelectedMonitors;
            this.FullScreen(request);

            // Other requests are checked right after FullScreen returns: the state must equal the
            // request and IsFullScreen must agree. Example: a FullScreen_AllMonitors request
            // refused because resize is disabled leaves the state Windowed, so nothing is saved or
            // prompted.
            if (request != FullScreenState.FullScreen_SelectedMonitors && this.currentFullScreenState == request && this.IsFullScreen == (request != FullScreenState.Windowed))
            {
                HandleSuccessfulUserFullscreenTransition(request);
            }
        }

        private void HandleSuccessfulUserFullscreenTransition(FullScreenState state, List<MonitorWrapper> layout = null)
        {
            // The first successful fullscreen without a stored choice asks the user and saves
            // nothing else; otherwise the state is saved when remembering is on.
            if (state != FullScreenState.Windowed && !hasRememberFullscreenModePreference)
            {
                ShowRememberFullscreenModePrompt();
                return;
            }

            PersistFullscreenState(state, layout);
        }

        private void ShowRememberFullscreenModePrompt()
        {
            // Never asks twice: returns when a choice exists or when the prompt is already open.
            if (hasRememberFullscreenModePreference || rememberFullscreenModeDialog != null)
                return;

            var dismissedWithoutChoice = false;
            rememberFullscreenModeDialog = new DoubleButtonDialog
            {
                Owner = mainWindow.GetDialogOwner(),
                Text = Properties.Resources.RememberFullscreenModePromptText,
                Title = Properties.Resources.RememberFullscreenModeWindowTitle,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                RightButtonText = Properties.Resources.ButtonTextYes,
                LeftButtonText = Properties.Resources.ButtonTextNo
            };

            // Closing without a button leaves DialogResult unset; that dismissal is recorded so no
            // choice is saved.
            rememberFullscreenModeDialog.Closing += (sender, args) =>
            {
                dismissedWithoutChoice = !rememberFullscreenModeDialog.DialogResult.HasValue;
            };

            try
            {
                var result = rememberFullscreenModeDialog.ShowDialog();
                if (!dismissedWithoutChoice && result.HasValue)
                {
                    // A true or false result is passed as text and parsed back by
                    // SetRememberFullscreenMode.
                    SetRememberFullscreenMode(result.Value.ToString());
                }
            }
            catch (InvalidOperationException ex)
            {
                logger.Warn("Unable to show the remember fullscreen mode prompt", ex);
            }
            finally
            {
                // Cleared in every case, so a later transition can prompt again if no choice was
                // saved.
                rememberFullscreenModeDialog = null;
            }
        }

        private void RestoreFullscreenMode()
        {
            // Runs at most once per Show; with remembering off it only marks the restore as
            // complete.
            if (fullscreenRestorePhase == FullscreenRestorePhase.Completed)
                return;

            if (!RememberFullscreenMode)
            {
                fullscreenRestorePhase = FullscreenRestorePhase.Completed;
                return;
            }

            // A fleet session configured for seamless, or one already in seamless mode, defers the
            // restore; StreamingModeSwitch_HandleUi resumes it after a switch to classic.
            var isFleet = !AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder
                && !AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder;
            var isSeamlessConnection = currentConnection.Display.IsSeamlessWindowsActive
                || (App.Configuration.SeamlessWindows && isFleet);
            if (isSeamlessConnection)
            {
                fullscreenRestorePhase = FullscreenRestorePhase.Deferred;
                logger.Info("Deferring remembered fullscreen mode until the session switches to classic mode");
                return;
            }

            fullscreenRestorePhase = FullscreenRestorePhase.Completed;
            if (rememberedFullscreenState == FullScreenState.Windowed)
                return;

            logger.Info("Restoring remembered fullscreen mode: {0}", rememberedFullscreenState);
            // Selected monitors are matched by device name, ignoring case. Every saved ID must be
            // present and there must be more than one monitor; otherwise, or if entering fails,
            // single-monitor fullscreen is used. Example: two saved monitors with only one
            // connected give one match and fall back.
            if (rememberedFullscreenState == FullScreenState.FullScreen_SelectedMonitors)
            {
                var desktopLayout = GetCurrentOSDesktopLayout();
                var layout = rememberedFullscreenMonitorIds
                    .Select(id => desktopLayout.FirstOrDefault(m => string.Equals(GetMonitorId(m), id, StringComparison.OrdinalIgnoreCase)))
                    .Where(m => m != null)
                    .ToList();

                if (layout.Count == rememberedFullscreenMonitorIds.Count && layout.Count > 1)
                {
                    OnSelectedMonitors(layout, FullScreenState.FullScreen_SelectedMonitors);
                    if (currentFullScreenState == FullScreenState.FullScreen_SelectedMonitors)
                        return;
                }

                logger.Info("Saved monitor selection is unavailable; falling back to single-monitor fullscreen");
                FullScreen(FullScreenState.FullScreen);
                return;
            }

            if (rememberedFullscreenState == FullScreenState.FullScreen_AllMonitors)
            {
                // All-monitor fullscreen needs more than one screen right now; otherwise, or if
                // entering is refused, single-monitor fullscreen is used.
                if (GetCurrentOSDesktopLayout().Count > 1)
                {
                    FullScreen(FullScreenState.FullScreen_AllMonitors);
                    if (currentFullScreenState == FullScreenState.FullScreen_AllMonitors)
                        return;
                }

                logger.Info("All-monitor fullscreen is unavailable; falling back to single-monitor fullscreen");
                FullScreen(FullScreenState.FullScreen);
                return;
            }

            // A remembered single-monitor fullscreen is restored directly.
            FullScreen(FullScreenState.FullScreen);
        }

        // Called from OnStreamingStatusChanged handler on Dcv thread.
        // Ensure UI changes are made in UI thread context. Verified empirically 
        // that not ensuring UI thread context is highly unreliable (Thanks WPF!).
        private void StatusUpdated()
        {
            // On Setup with opt-in, the last used webcam becomes the selection. When it was saved
            // as on, that device is attached, or the first device if the saved one is gone.
            if (this.currentConnection.Webcam.CurrentStatus == StreamingStatus.Setup)
            {
                if (!(AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder))
                {
                    bool.TryParse(UserSettingsManager.Instance.ReadValue("RememberMediaSettings"), out bool optIn);
                    bool.TryParse(UserSettingsManager.Instance.ReadValue("WebcamStatus"), out bool status);
                    string lastWebCamName = UserSettingsManager.Instance.ReadValue("LastAccessedWebcamName");
                    if (optIn && lastWebCamName != string.Empty)
                    {
                        this.SelectedWebcamName = lastWebCamName;
                    }
                    if (optIn && status)
                    {
                        IStreamingDevice device = this.currentConnection.Webcam.Devices.FirstOrDefault(x => x.DeviceName == SelectedWebcamName);
                        if (device != null)
                        {
                            logger.Info("Attaching user saved webcam: " + device.DeviceName);
                            _ = this.currentConnection.Webcam.AttachAsync(device);
                            this.SelectedWebcamName = device.DeviceName;

                        }
                        else
                        {
                            device = this.currentConnection.Webcam.Devices.FirstOrDefault();
                            if (device != null)
                            {
                                logger.Info("Attaching default webcam: " + device.DeviceName);
                                _ = this.currentConnection.Webcam.AttachAsync(device);
                            }
                        }
                    }
                }
            }
        }

        private async void Disconnect()
        {
            // async void because it is a command target; the main window performs the actual
            // disconnect.
            await mainWindow.DisconnectCurrentConnection();
        }

        private static DpiScale GetMonitorDpiOrDefault(System.Windows.Forms.Screen screen)
        {
            // Nonpositive scales become 1.0, so later divisions never see zero.
            var monitorDpi = ViewerCommon.DpiUtils.GetDpiFromMonitor(screen.Bounds);
            return new DpiScale(
                monitorDpi.DpiScaleX > 0 ? monitorDpi.DpiScaleX : 1.0,
                monitorDpi.DpiScaleY > 0 ? monitorDpi.DpiScaleY : 1.0);
        }

        private static void FitWindowToScreen(Window window, Screen screen)
        {
            PresentationSource p = System.Windows.PresentationSource.FromVisual(window);
            DpiScale d;
            if (p?.CompositionTarget != null)
            {
                // Use DWM-reported DPI from PresentationSource so this matches the math downstream
                // in FitWindowToPhysicalPixels.
                var matrix = p.CompositionTarget.TransformToDevice;
                d = new DpiScale(matrix.M11, matrix.M22);
            }
            else
            {
                d = VisualTreeHelper.GetDpi(window);
            }

            // Screen bounds are in device pixels; dividing by the window's DPI gives the DIPs WPF
            // expects. Example: a 3840x2160 screen at 1920,0 with DPI 2.0 gives Left 960, Top 0
            // and a 1920x1080 window.
            var r = new Rect(
                screen.Bounds.Left / d.DpiScaleX,
                screen.Bounds.Top / d.DpiScaleY,
                screen.Bounds.Width / d.DpiScaleX,
                screen.Bounds.Height / d.DpiScaleY
            );
            window.Left = r.Left;
            window.Top = r.Top;
            window.Width = r.Width;
            window.Height = r.Height;
            logger.Debug("New window size {0}x{1} for {2} (window system DPI {3}x{4})", window.Width, window.Height, screen.DeviceName, d.DpiScaleX, d.DpiScaleY);
        }

        /// <summary>
        /// Sort monitor array by its position in the virtual desktop.
        /// The term "sort" is a bit confusing here, because it does not modify
        /// input array in place but returns a new array instead.
        /// </summary>
        /// <param name="monitors">The original array we get from the client.</param>
        /// <param name="vertically">If true - sort monitors by y, then x. Otherwise, sorts by x then y.</param>
        private MonitorWrapper[] SortMonitors(MonitorWrapper[] monitors, bool vertically)
        {
            // Example: monitors at 1920,0, 0,0 and 0,1080 sorted horizontally become 0,0, 0,1080,
            // 1920,0; sorted vertically they become 0,0, 1920,0, 0,1080.
            var list = new List<MonitorWrapper>(monitors);
            list.Sort((m1, m2) =>
            {
                uint z1 = vertically ? m1.Y : m1.X;
                uint z2 = vertically ? m2.Y : m2.X;
                if (z1 < z2) return -1;
                if (z1 > z2) return 1;
                uint k1 = vertically ? m1.X : m1.Y;
                uint k2 = vertically ? m2.X : m2.Y;
                if (k1 < k2) return -1;
                if (k1 > k2) return 1;
                return 0;
            });
            return list.ToArray();
        }

        private List<MonitorWrapper> AdjustSelectedMonitors(List<MonitorWrapper> layout)
        {
            // Shifts the selection so that its leftmost X and topmost Y become 0, keeping sizes,
            // names and screens, and returns it in vertical order. Example: monitors at 1920,0 and
            // 3840,0 become 0,0 and 1920,0.
            MonitorWrapper[] sortedVert = SortMonitors(layout.ToArray(), true);
            MonitorWrapper[] sortedHor = SortMonitors(layout.ToArray(), false);

            List<MonitorWrapper> adjustedLayout = new List<MonitorWrapper>();
            var leftLayoutOffset = (int)sortedHor[0].X;
            var topLayout = (int)sortedVert[0].Y;
            if (leftLayoutOffset < 0) leftLayoutOffset = -leftLayoutOffset;
            if (topLayout < 0) topLayout = -topLayout;
            for (int i = 0; i < sortedVert.Length; i++)
            {
                var x = (int)sortedVert[i].X - leftLayoutOffset;
                var y = (int)sortedVert[i].Y - topLayout;
                var newMonitor = new MonitorWrapper(sortedVert[i].Name, sortedVert[i].FriendlyName, sortedVert[i].Width, sortedVert[i].Height, (uint)x, (uint)y, sortedVert[i].IsPrimary, sortedVert[i].Dpi);
                newMonitor.LocalScreen = sortedVert[i].LocalScreen;
                adjustedLayout.Add(newMonitor);
            }
            return adjustedLayout;
        }

        /// <summary>
        /// Called when the monitor picker is closed without a choice: the session returns to windowed.
        /// </summary>
        public void OnSelectedMonitorsCancelled()
        {
            // When the fullscreen UI is shown, FullScreen performs the full return to windowed;
            // otherwise only the state and the static resolutions menu are reset.
            logger.Info("Monitor picker closed without a choice, returning to windowed");
            pendingSelectedMonitorsUserRequest = false;
            if (IsFullScreen)
            {
                FullScreen(FullScreenState.Windowed);
                return;
            }
            this.currentFullScreenState = FullScreenState.Windowed;
            StaticResolutionsVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Show a window on each selected monitor and go to true fullscreen.
        /// Called as a result of Toolbar UI action.
        /// </summary>
        public void OnSelectedMonitors(List<MonitorWrapper> layout, FullScreenState fullscreenState)
        {
            logger.Info($"Selected monitors layout: {string.Join(",", layout)}");
            // Without a display layout the request is dropped and the state falls back to
            // Windowed.
            if (currentConnection?.Display == null || currentConnection.Display.CurrentLayout.Monitors == null)
            {
                logger.Warn("Cannot enter fullscreen on selected monitors: connection or display layout is not available");
                this.currentFullScreenState = FullScreenState.Windowed;
                return;
            }

            Size expectedVirtualSize = CalculateVirtualSize(layout);

            // With server resizing disabled, only a selection that matches the current server
            // layout in monitor count and in size within 10 is accepted.
            if (!currentConnection.Display.ClientResizeEnabled &&
                (currentConnection.Display.CurrentLayout.Monitors.Length != layout.Count
                 || !EqualsWithThreshold(currentConnection.Display.CurrentLayout.VirtualSize, expectedVirtualSize)))
            {
                // We got request for size that we are not currently rendering
                // and resizing is disabled.
                logger.Info("Blocking selected monitors fullscreen request, resize disabled and layout does not match");
                this.currentFullScreenState = FullScreenState.Windowed;
                pendingSelectedMonitorsUserRequest = false;
                currentNotificationManager.CreateError("Cannot enter fullscreen on multiple monitors: resize is disabled.", /*persistent*/true, "Error.");
                return;
            }
            // Multi-monitor fullscreen needs at least two monitors; otherwise the pending user
            // request is dropped with an error.
            if (layout.Count <= 1)
            {
                // We need at least 2 monitors for multimonitor fullscreen.
                logger.Warn("Selected only one monitor, abort fullscreen");
                this.currentFullScreenState = FullScreenState.Windowed;
                pendingSelectedMonitorsUserRequest = false;
                currentNotificationManager.CreateError("Cannot enter fullscreen on multiple monitors: only one monitor selected.", /*persistent*/true, "Error.");
                return;
            }

            foreach (var monitor in layout)
            {
                logger.Info($"Selected monitor: {monitor}");
                logger.Info($"Selected monitor local screen: {monitor.LocalScreen}");
            }

            // From here on the layout starts at 0,0 and is in vertical order; selectedLayout, the
            // windows and the request all use this adjusted list.
            layout = AdjustSelectedMonitors(layout);
            logger.Info($"Adjusted monitors layout: {layout}");

            foreach (var monitor in layout)
            {
                logger.Info($"Adjusted monitor: {monitor}");
                logger.Info($"Adjusted monitor local screen: {monitor.LocalScreen}");
            }

            // Blocks ChangeResolution while the main window is reconfigured and hidden below, so
            // resize events from those steps do not reach the server.
            disableNewLayoutRequests = true;

            // Hide main window
            SaveAndConfigMainWindowFullScreen();

            // State and layout are stored before the windows are rebuilt; ConnectionLayoutChanged
            // later checks the server's reply against selectedLayout.
            this.currentFullScreenState = fullscreenState;
            this.selectedLayout = layout;

            // Update all windows
            CloseSecondaryAndFullScreenToolbarWindows();
            // A hidden main window is left out of MakeSortedRenderingControls, so only the monitor
            // windows receive the stream.
            mainWindow.Hide();

            SecondaryWindow primary = null;

            foreach (var monitor in layout)
            {
                Screen localScreen = monitor.LocalScreen;
                // Each monitor gets a SecondaryWindow for the stream and a VisualWindow toolbar
                // owned by it; the primary monitor's pair is marked primary and shown in the
                // taskbar.
                VisualWindow fsToolbar = new VisualWindow();
                fullScreenToolbarWindows.Add(fsToolbar);

                SecondaryWindow secondary = new SecondaryWindow();
                if (monitor.IsPrimary)
                {
                    fsToolbar.IsPrimary = true;
                    secondary.ShowInTaskbar = true;
                    primary = secondary;
                }
                secondary.DragEnter += DragEnterWindow;

                // NativeScaling sizes the container by the monitor's DPI, which is replaced below
                // by the DPI the window actually renders at; OSScaling uses 1.0.
                DpiScale monitorDpi = new DpiScale(1.0, 1.0);
                switch (CurrentScaling.Mode)
                {
                    case ScalingMode.NativeScaling:
                        monitorDpi = GetMonitorDpiOrDefault(localScreen);
                        break;
                    case ScalingMode.OSScaling:
                        monitorDpi = new DpiScale(1.0, 1.0);
                        break;
                }
                //Start Spinners if they are enabled to match the streaming size of the monitor
                var resizeSpinner = spinnersFactory.CreateResizeSpinner();

                secondary.spinnersGrid.Children.Add(resizeSpinner);
                resizeSpinner.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                resizeSpinner.VerticalAlignment = System.Windows.VerticalAlignment.Center;

                secondary.Title = !string.IsNullOrEmpty(monitor.FriendlyName) ? monitor.FriendlyName : "Internal Display";

                // Show comes first because the window needs a native handle before
                // MoveWindowToScreen can move it.
                secondary.Show();
                fsToolbar.Owner = secondary;

                MoveWindowToScreen(secondary, localScreen);
                FitWindowToScreen(secondary, localScreen);
                // Borderless, not resizable and in the Normal state, so the window covers exactly
                // the screen bounds set just above.
                ConfigureWindowFullScreen(secondary);

                // After moving the window to the monitor, take the DPI the window is actually rendered at.
                if (CurrentScaling.Mode == ScalingMode.NativeScaling)
                {
                    System.Windows.PresentationSource p = System.Windows.PresentationSource.FromVisual(secondary);
                    if (p?.CompositionTarget != null)
                    {
                        var matrix = p.CompositionTarget.TransformToDevice;
                        monitorDpi = new DpiScale(matrix.M11, matrix.M22);
                    }
                    else
                    {
                        monitorDpi = VisualTreeHelper.GetDpi(secondary);
                    }
                }

                // Container size in DIPs is the monitor size divided by the DPI. Example: a
                // 3840x2160 monitor at DPI 2.0 gives a 1920x1080 container. With one monitor and a
                // fixed resolution, the saved pre-fullscreen server size is used instead.
                if (CurrentResizeMode == ResizeMode.Adaptive || layout.Count > 1)
                {
                    secondary.DcvStreamingContainer.Width = monitor.Width / monitorDpi.DpiScaleX;
                    secondary.DcvStreamingContainer.Height = monitor.Height / monitorDpi.DpiScaleY;
                }
                else if (layout.Count == 1)
                {
                    secondary.DcvStreamingContainer.Width = beforeFullscreenSize.Width / monitorDpi.DpiScaleX;
                    secondary.DcvStreamingContainer.Height = beforeFullscreenSize.Height / monitorDpi.DpiScaleY;
                }
                logger.Debug($"New container size {secondary.DcvStreamingContainer.Width}x{secondary.DcvStreamingContainer.Height}");
                logger.Debug($"DPI is {monitorDpi.DpiScaleX}x{monitorDpi.DpiScaleY}");

                secondaryWindows.Add(secondary);

                ConfigureAndShowFullScreenToolbarWindow(fsToolbar);
                MoveWindowToScreen(fsToolbar, localScreen);
                FitWindowToScreen(fsToolbar, localScreen);
            }
            // Non-primary windows are owned by the primary, so they stay above it and minimize
            // with it; with no primary, their owner is set to null.
            foreach (var secondary in secondaryWindows)
            {
                if (primary == null || !secondary.Equals(primary))
                {
                    secondary.Owner = primary;
                }
            }

            // When the selection has no primary monitor, the toolbar of the leftmost monitor
            // becomes primary. Toolbars were added in layout order, so the layout index selects
            // the matching toolbar.
            if (primary == null)
            {
                MonitorWrapper leftMonitor = SortMonitors(layout.ToArray(), false)[0];
                int index = layout.FindIndex(x => x == leftMonitor);
                fullScreenToolbarWindows[index].IsPrimary = true;
            }

            ApplyFullScreenState();

            // Two or more monitors switch to multi-window rendering and request the whole layout;
            // RequestMultiFullScreen sends directly and is not blocked by
            // disableNewLayoutRequests.
            if (layout.Count > 1)
            {
                App.Configuration.MultiWindow = true;
                currentConnection.Display.RenderingMode = AppStream.Constants.MultiWindowRenderMode;
                RequestMultiFullScreen(layout);
                disableNewLayoutRequests = false;

                if (!currentConnection.Display.IsSeamlessWindowsActive)
                {
                    currentConnection.Display.IsMultiMonitorClientLayout = true;
                }
            }
            else
            {
                // The single-monitor branch clears the block before RequestSingleFullScreen,
                // because that path goes through ChangeResolution.
                App.Configuration.MultiWindow = false;
                currentConnection.Display.RenderingMode = AppStream.Constants.SingleWindowRenderMode;
                disableNewLayoutRequests = false;
                RequestSingleFullScreen(layout);
            }

            // Only a selection made through the picker is reported as a user transition; restores
            // call this method without the pending flag.
            if (pendingSelectedMonitorsUserRequest && fullscreenState == FullScreenState.FullScreen_SelectedMonitors)
            {
                pendingSelectedMonitorsUserRequest = false;
                HandleSuccessfulUserFullscreenTransition(fullscreenState, layout);
            }
        }

        /// <summary>
        /// Get DpiScale of a given monitor based on current scaling mode.
        /// Native Scaling Mode uses 1.0 as the DPI value.
        /// OS Scaling Mode uses the DPI value of the given monitor.
        /// <param name="screen">Monitor for which we want the DPI value</param>
        /// </summary>
        private DpiScale ModeAwareDpi(Screen screen)
        {
            switch (CurrentScaling.Mode)
            {
                case ScalingMode.NativeScaling:
                    return new DpiScale(1.0, 1.0);
                case ScalingMode.OSScaling:
                    return GetMonitorDpiOrDefault(screen);
            }
            // Any other scaling mode is treated as 1.0.
            return new DpiScale(1.0, 1.0);
        }

        private void RequestSingleFullScreen(List<MonitorWrapper> layout)
        {
            // Starts from the screen hosting the main window; in multi-window mode with a
            // non-primary first monitor, that monitor's screen is used instead.
            Screen screenWhereWeAre = Screen.FromHandle((System.Windows.PresentationSource.FromVisual(mainWindow) as System.Windows.Interop.HwndSource).Handle);
            DpiScale originalDpiScale = ModeAwareDpi(screenWhereWeAre);
            // Adaptive mode asks for the target screen's size in mode-aware units. Example: a
            // 2560x1440 screen at 1.25 under OSScaling requests 2048x1152, and under NativeScaling
            // it requests 2560x1440.
            if (this.CurrentResizeMode == ResizeMode.Adaptive)
            {
                if (App.Configuration.MultiWindow && !layout[0].IsPrimary)
                {
                    screenWhereWeAre = layout[0].LocalScreen;
                    originalDpiScale = ModeAwareDpi(screenWhereWeAre);
                }

                fullscreenRectangle = new Rect(
                    screenWhereWeAre.Bounds.Left / originalDpiScale.DpiScaleX,
                    screenWhereWeAre.Bounds.Top / originalDpiScale.DpiScaleY,
                    screenWhereWeAre.Bounds.Width / originalDpiScale.DpiScaleX,
                    screenWhereWeAre.Bounds.Height / originalDpiScale.DpiScaleY
                );
                if (App.Configuration.MultiWindow && !layout[0].IsPrimary
                    && beforeFullscreenSize.Width == fullscreenRectangle.Width
                    && beforeFullscreenSize.Height == fullscreenRectangle.Height)
                {
                    // Workaround bug in VDI+xrandr
                    // We need to have at least +2 in width or height to trigger
                    // true resolution change.  If we just ask for the exact same
                    // resolution as before fullscreen, the server will ignore our
                    // request, thus nothing will change.
                    ChangeResolution(new DisplayResolution(fullscreenRectangle.Width + 2, fullscreenRectangle.Height + 2));
                }
                else
                {
                    ChangeResolution(new DisplayResolution(fullscreenRectangle.Width, fullscreenRectangle.Height));
                }
            }
            else
            {
                // A fixed resolution is kept as it is, except in multi-window mode with a
                // non-primary first monitor. There the pre-fullscreen size plus 2 is requested,
                // and selectedLayout is replaced by that adjusted monitor.
                if (App.Configuration.MultiWindow && !layout[0].IsPrimary)
                {
                    screenWhereWeAre = layout[0].LocalScreen;
                    originalDpiScale = ModeAwareDpi(screenWhereWeAre);

                    var mw = layout[0];
                    var adjusted = new DcvWpf.Monitor(mw.Name, (uint)beforeFullscreenSize.Width + 2, (uint)beforeFullscreenSize.Height + 2, mw.X, mw.Y, mw.IsPrimary, mw.Dpi);
                    selectedLayout = new List<MonitorWrapper>() { new MonitorWrapper(adjusted, mw.FriendlyName, mw.LocalScreen) };

                    fullscreenRectangle = new Rect(
                        adjusted.X,
                        adjusted.Y,
                        mw.Width / originalDpiScale.DpiScaleX,
                        mw.Height / originalDpiScale.DpiScaleY);
                    ChangeResolution(new DisplayResolution(adjusted.Width, adjusted.Height));
                }
            }

            // Single-monitor fullscreen never reports a multi-monitor client layout to the classic
            // display.
            if (!currentConnection.Display.IsSeamlessWindowsActive)
            {
                currentConnection.Display.IsMultiMonitorClientLayout = false;
            }
        }

        private static void MoveWindowToScreen(Window window, Screen screen)

        {
            // Moves the window onto the screen in physical pixels: first one pixel short without
            // repainting, then to the exact bounds with repainting, so the second call is a real
            // size change even when the window already had those bounds.
            IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            Rectangle s_rcWnd = screen.Bounds;
            NativeMethods.MoveWindow(hWnd, s_rcWnd.Left, s_rcWnd.Top, s_rcWnd.Width - 1, s_rcWnd.Height - 1, false);
            NativeMethods.MoveWindow(hWnd, s_rcWnd.Left, s_rcWnd.Top, s_rcWnd.Width, s_rcWnd.Height, true);
        }

        Screen FindPrimaryScreen(List<MonitorWrapper> layout)
        {
            // Returns the local screen of the first monitor flagged primary, or null when the
            // layout has none.
            Screen primaryScreen = null;
            foreach (var monitor in layout)
            {
                if (monitor.IsPrimary)
                {
                    primaryScreen = monitor.LocalScreen;
                    break;
                }
            }
            return primaryScreen;
        }

        /// <summary>
        /// Invoked as a result of toolbar action, name of action is taken from XAML
        /// and state is changed to one of the request (FullScreen, FullScreen_AllMonitors or Windowed) to WindowApi
        /// </summary>
        public void FullScreen(FullScreenState request)
        {
            // Windowed requests, and any request when not in multi-window mode, store the state
            // now; multi-window fullscreen requests store it later in OnSelectedMonitors.
            if (!App.Configuration.MultiWindow || request == FullScreenState.Windowed)
            {
                this.currentFullScreenState = request;
            }

            // Without a connection, only the state set above changes.
            if (currentConnection?.Display == null)
            {
                logger.Warn("Cannot change fullscreen state: connection or display is not available");
                return;
            }

            // Select monitor that currently hosts main window as target fullscreen monitor.
            StaticResolutionsVisibility = Visibility.Visible;
            Screen screenWhereWeAre;

            // The main window's current screen is the fullscreen target, and its bounds are
            // converted by ModeAwareDpi.
            screenWhereWeAre = Screen.FromHandle((System.Windows.PresentationSource.FromVisual(mainWindow) as System.Windows.Interop.HwndSource).Handle);
            DpiScale d = ModeAwareDpi(screenWhereWeAre);

            fullscreenRectangle = new Rect(
                screenWhereWeAre.Bounds.Left / d.DpiScaleX,
                screenWhereWeAre.Bounds.Top / d.DpiScaleY,
                screenWhereWeAre.Bounds.Width / d.DpiScaleX,
                screenWhereWeAre.Bounds.Height / d.DpiScaleY
            );
            // Return to windowed: turn off the fullscreen UI and close the monitor windows, then
            // restore the main window's style, state and position, and its size only when it comes
            // back in the Normal state.
            if (request == FullScreenState.Windowed)
            {
                App.Configuration.MultiWindow = false;
                currentConnection.Display.RenderingMode = AppStream.Constants.SingleWindowRenderMode;
                // set fullscreen state to false
                ApplyFullScreenState();

                CloseSecondaryAndFullScreenToolbarWindows();

                // Show main window and fit it to saved rectangle
                mainWindow.Show();
                mainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                mainWindow.ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
                mainWindow.WindowState = beforeFullscreenState;
                mainWindow.Top = beforeFullscreenRect.Top;
                mainWindow.Left = beforeFullscreenRect.Left;
                // If window was NOT maximized, fit it to saved rectangle
                if (mainWindow.WindowState == WindowState.Normal)
                {
                    mainWindow.Height = beforeFullscreenRect.Height;
                    mainWindow.Width = beforeFullscreenRect.Width;
                }
                // Adaptive mode asks for the pre-fullscreen server size again unless the window
                // comes back maximized.
                if (CurrentResizeMode == ResizeMode.Adaptive && mainWindow.WindowState != WindowState.Maximized)
                {
                    ChangeResolution(new DisplayResolution(beforeFullscreenSize.Width, beforeFullscreenSize.Height));
                }

                // If resizing is disabled in server or custom resolution selected by user, synchronize rendering containers here now.
                if (CurrentResizeMode == ResizeMode.NonAdaptive || !currentConnection.Display.ClientResizeEnabled)
                {
                    // Without a new layout request, no layout change arrives to sync the
                    // containers again, so they are synced here.
                    SyncRenderingContainers();
                }
                if (!currentConnection.Display.IsSeamlessWindowsActive)
                {
                    currentConnection.Display.IsMultiMonitorClientLayout = false;
                }

            }
            else if (request == FullScreenState.FullScreen)
            {
                // WILL BE USED FOR SINGLE MONITOR FULLSCREEN
                App.Configuration.MultiWindow = false;
                currentConnection.Display.RenderingMode = AppStream.Constants.SingleWindowRenderMode;
                // Picks the OS monitor whose screen hosts the main window as the single entry of
                // the layout.
                List<MonitorWrapper> desktopLayout = GetCurrentOSDesktopLayout();

                List<MonitorWrapper> layout = new List<MonitorWrapper>();
                foreach (MonitorWrapper m in desktopLayout)
                {
                    if (m.LocalScreen.Equals(screenWhereWeAre))
                    {
                        layout.Add(m);
                        break;
                    }
                }

                if (App.Configuration.MultiWindow)
                {
                    OnSelectedMonitors(layout, request);
                }
                else
                {
                    // Single-window fullscreen keeps the main window. Its geometry is saved first,
                    // a new primary toolbar owned by the main window is created, both windows are
                    // moved onto the screen, and then the fullscreen UI is shown and the
                    // resolution requested.
                    SaveAndConfigMainWindowFullScreen();
                    CloseSecondaryAndFullScreenToolbarWindows();

                    VisualWindow fsToolbar = new VisualWindow();
                    fullScreenToolbarWindows.Add(fsToolbar);
                    fsToolbar.IsPrimary = true;
                    fsToolbar.Owner = mainWindow;
                    ConfigureAndShowFullScreenToolbarWindows();

                    MoveWindowToScreen(mainWindow, screenWhereWeAre);
                    FitWindowToScreen(mainWindow, screenWhereWeAre);

                    MoveWindowToScreen(fsToolbar, screenWhereWeAre);
                    FitWindowToScreen(fsToolbar, screenWhereWeAre);
                    ApplyFullScreenState();
                    RequestSingleFullScreen(layout);
                }
            }
            else
            {
                // THIS IS FOR MULTI MONITOR FULL SCREEN
                StaticResolutionsVisibility = Visibility.Collapsed;
                // All monitors uses the whole OS desktop layout; a server with resizing disabled
                // must already match it in monitor count and size.
                if (request == FullScreenState.FullScreen_AllMonitors)
                {
                    List<MonitorWrapper> layout = GetCurrentOSDesktopLayout();
                    Size expectedVirtualSize = CalculateVirtualSize(layout);

                    if (!currentConnection.Display.ClientResizeEnabled &&
                        (currentConnection.Display.CurrentLayout.Monitors.Length != layout.Count
                         || !EqualsWithThreshold(currentConnection.Display.CurrentLayout.VirtualSize, expectedVirtualSize)))
                    {
                        // We got request for size that we are not currently rendering
                        // and resizing is disabled.
                        logger.Info("Blocking multimonitor fullscreen request, resize disabled and layout does not match");
                        currentNotificationManager.CreateError("Cannot enter fullscreen on multiple monitors: resize is disabled.", /*persistent*/true, "Error.");
                        this.currentFullScreenState = FullScreenState.Windowed;
                        return;
                    }

                    // Switches to multi-window rendering and hands the layout to
                    // OnSelectedMonitors, which builds the monitor windows and sends the request.
                    App.Configuration.MultiWindow = true;
                    currentConnection.Display.RenderingMode = AppStream.Constants.MultiWindowRenderMode;
                    if (App.Configuration.MultiWindow)
                    {
                        OnSelectedMonitors(layout, request);
                        // We return here in multimonitor case since fullscreen was already set and other parameters are inconsistant for the case of multimonitor: fullscreenRectangle is not set and cannot show only one toolbar window with the same state as the main window 
                        return;
                    }
                    else
                    {
                        // Store the allmonitor layout request and show it when the layout changes
                        selectedLayout = layout;
                        SaveAndConfigMainWindowFullScreen();
                        CloseSecondaryAndFullScreenToolbarWindows();

                        VisualWindow fsToolbar = new VisualWindow();
                        fullScreenToolbarWindows.Add(fsToolbar);
                        fsToolbar.IsPrimary = true;
                        fsToolbar.Owner = mainWindow;
                        ConfigureAndShowFullScreenToolbarWindows();

                        Screen screenPrimary = FindPrimaryScreen(layout);
                        MoveWindowToScreen(fsToolbar, screenPrimary != null ? screenPrimary : screenWhereWeAre);
                        FitWindowToScreen(fsToolbar, screenPrimary != null ? screenPrimary : screenWhereWeAre);

                        // store timewindow dimensions and display
                        fullscreenRectangle = new Rect(SystemParameters.VirtualScreenLeft,
                            SystemParameters.VirtualScreenTop,
                            SystemParameters.VirtualScreenWidth,
                            SystemParameters.VirtualScreenHeight);

                        // set toolbar and time window to the same size as the main window
                        fullScreenToolbarWindows[0].Left = 0;
                        fullScreenToolbarWindows[0].Top = 0;
                        fullScreenToolbarWindows[0].Width = SystemParameters.PrimaryScreenWidth;
                        fullScreenToolbarWindows[0].Height = SystemParameters.PrimaryScreenHeight;

                        mainWindow.Left = SystemParameters.VirtualScreenLeft;
                        mainWindow.Top = SystemParameters.VirtualScreenTop;
                        mainWindow.Width = SystemParameters.VirtualScreenWidth;
                        mainWindow.Height = SystemParameters.VirtualScreenHeight;

                        mainWindow.Show();

                        RequestMultiFullScreen(layout);
                        if (!currentConnection.Display.IsSeamlessWindowsActive)
                        {
                            currentConnection.Display.IsMultiMonitorClientLayout = true;
                        }
                    }
                    ApplyFullScreenState();
                }
                else
                {
                    // Selected monitors opens the monitor picker, centered like other dialogs;
                    // OnSelectedMonitors and OnSelectedMonitorsCancelled are the public entry
                    // points for its outcome.
                    ShowWindowInCenterWindow(CurrentMonitorsManager.Window);
                }
            }
        }

        private void ApplyFullScreenState()
        {
            // IsFullScreen follows currentFullScreenState: any state other than Windowed shows the
            // fullscreen UI.
            this.IsFullScreen = (currentFullScreenState != FullScreenState.Windowed) ? true : false;
        }

        private void SaveAndConfigMainWindowFullScreen()
        {
            // Must run before ConfigureWindowFullScreen changes the style and state. The saved
            // size is the server's current virtual size, which is requested again on the way back.
            beforeFullscreenRect = new Rect(mainWindow.Left, mainWindow.Top, mainWindow.Width, mainWindow.Height);
            beforeFullscreenSize = currentConnection.Display.CurrentLayout.VirtualSize;
            beforeFullscreenState = mainWindow.WindowState;
            ConfigureWindowFullScreen(mainWindow);
        }

        private void ConfigureWindowFullScreen(Window window)
        {
            // Removing the border and resize handles lets the window cover the screen exactly.
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = System.Windows.ResizeMode.NoResize;
            window.WindowState = WindowState.Normal; // set normal to avoid overlaping the toolbar
        }

        private void ScalingChanged()
        {
            // Switches between NativeScaling and OSScaling; the CurrentScaling setter applies the
            // change to the connection and requests a resolution again.
            if (this.CurrentScaling.Mode == ScalingMode.NativeScaling)
            {
                this.CurrentScaling = new Scaling(ScalingMode.OSScaling);
            }
            else
            {
                this.CurrentScaling = new Scaling(ScalingMode.NativeScaling);
            }
        }

        public List<MonitorWrapper> GetCurrentOSDesktopLayout()
        {
            // OSScaling divides every screen by the main window's DPI; NativeScaling keeps
            // physical pixels.
            DpiScale dpi = new DpiScale(1.0, 1.0);
            switch (CurrentScaling.Mode)
            {
                case ScalingMode.NativeScaling:
                    dpi = new DpiScale(1.0, 1.0);
                    break;
                case ScalingMode.OSScaling:
                    dpi = VisualTreeHelper.GetDpi(mainWindow);
                    break;
            }

            List<MonitorWrapper> layout = new List<MonitorWrapper>();

            // Negative desktop coordinates are shifted so the leftmost and topmost screens start
            // at 0. Example: 1920x1080 at -1920,0 and 2560x1440 at 0,0 under OSScaling 1.25 give
            // 1536x864 at 0,0 and 2048x1152 at 1536,0.
            int leftOffset = System.Windows.Forms.Screen.AllScreens.Min(x => x.Bounds.X);
            int topOffset = System.Windows.Forms.Screen.AllScreens.Min(x => x.Bounds.Y);
            if (leftOffset < 0) leftOffset = -leftOffset;
            else leftOffset = 0;
            if (topOffset < 0) topOffset = -topOffset;
            else topOffset = 0;
            foreach (Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                // Each entry keeps its Screen so the fullscreen code can place windows on it; the
                // DPI field is always 96.
                MonitorWrapper m = new MonitorWrapper(
                    screen.DeviceName,
                    ViewerWPF.MonitorFriendlyNamer.DeviceFriendlyName(screen),
                    (uint)(screen.Bounds.Width / dpi.DpiScaleX),
                    (uint)(screen.Bounds.Height / dpi.DpiScaleY),
                    (uint)((screen.Bounds.X + leftOffset) / dpi.DpiScaleX),
                    (uint)((screen.Bounds.Y + topOffset) / dpi.DpiScaleY),
                    screen.Primary,
                    96
                    );
                m.LocalScreen = screen;
                logger.Info($"Adding monitor to current OS layout: {m}");
                logger.Info($"Associated screen: {screen}");
                layout.Add(m);
            }
            return layout;
        }

        private MonitorsLayout MakeMonitorsLayout(List<MonitorWrapper> monitorWrappers)
        {
            // Copies each wrapper into a DcvWpf.Monitor, keeping the list order.
            var monitors = new List<DcvWpf.Monitor>();
            foreach (MonitorWrapper monitor in monitorWrappers)
            {
                monitors.Add(new DcvWpf.Monitor(monitor.Name, monitor.Width, monitor.Height, monitor.X, monitor.Y, monitor.IsPrimary, monitor.Dpi));
            }
            return new DcvWpf.MonitorsLayout(monitors.ToArray());
        }

        /// <summary>
        /// Request new layout based on layout of disabled/enabled monitors.
        /// </summary>
        private void RequestMultiFullScreen(List<MonitorWrapper> layout)
        {
            // Without a display layout nothing is requested.
            if (currentConnection?.Display == null || currentConnection.Display.CurrentLayout.Monitors == null)
            {
                logger.Warn("Cannot request multimonitor fullscreen: connection or display layout is not available");
                return;
            }

            var expectedVirtualSize = CalculateVirtualSize(layout);
            // If the server is already at this layout, its containers are synced right away; the
            // request below is still sent when resizing is allowed.
            if (currentConnection.Display.CurrentLayout.Monitors.Length == layout.Count
                && EqualsWithThreshold(currentConnection.Display.CurrentLayout.VirtualSize, expectedVirtualSize))
            {
                SyncRenderingContainers();
            }

            if (!currentConnection.Display.ClientResizeEnabled)
            {
                logger.Error("Not able to go to fullscreen since resize is not enabled in server");
                return;
            }
            if (currentConnection.Display.IsSeamlessWindowsActive)
            {
                // Layout requests are not made while seamless windows mode is active.
                logger.Info("Not able to go to fullscreen since resize is disabled in seamless windows mode");
                return;
            }

            // Sent without awaiting and recorded in the history with its task Id, as
            // ChangeResolution does.
            var layoutRequest = MakeMonitorsLayout(layout);
            Task monitorsLayoutRequestResult = this.currentConnection.Display.RequestNewLayoutAsync(layoutRequest);
            layoutRequestHistory.Add(new Tuple<int, MonitorsLayout>(monitorsLayoutRequestResult.Id, layoutRequest));
        }

        private void SaveConnection()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Dcv Connection File",
                ValidateNames = true,
                AddExtension = true,
                Filter = "Dcv file| *.dcv",
                DefaultExt = "dcv"
            };
            // An error appears only when the user confirmed a file name and saving the connection
            // file failed; cancelling shows nothing.
            bool? results = dlg.ShowDialog(mainWindow);
            if (results.HasValue && results.Value && !App.Configuration.SaveConnectionFile(dlg.FileName))
            {
                this.currentNotificationManager.CreateError("Unable to save the connection file.", /*persistent*/true, "Error.");
            }
        }

        private void CtrlAltDel()
        {
            // The remote Ctrl+Alt+Del is sent only when the keyboard is available.
            if (currentConnection.Input.IsKeyboardAvailable)
            {
                currentConnection.Input.TriggerKeyboardShortcut(DCVShortcut.CtrlAltDel);
            }
        }

        private async void TakeScreenShot()
        {
            // async void as a command target; a failed capture, frame or save ends in a warning
            // and a message box.
            BitmapSource bitmapSource = await currentConnection.Display.GetImageAsync();
            if (bitmapSource == null)
            {
                logger.Warn("Failed to collect screenshot image");
                _ = MessageBox.Show(mainWindow, "Failed to collect screenshot image", "Saving Screenshot");
                return;
            }

            BitmapFrame frame = BitmapFrame.Create(bitmapSource);
            if (frame == null)
            {
                logger.Warn("Failed to collect screenshot frame");
                _ = MessageBox.Show(mainWindow, "Failed to collect screenshot frame", "Saving Screenshot");
                return;
            }

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog
            {
                ValidateNames = true,
                Filter = "Bitmap Image (*.bmp)|*.bmp|" + "PNG Image (*.png)|*.png|" +
                "Jpeg Image (*.jpg)|*.jpg",
                SupportMultiDottedExtensions = false,
                Title = "Save Screenshot As ..."
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            BitmapEncoder encoder = null;
            // FilterIndex is one-based in the order of the filter string: 1 is BMP, 2 is PNG and 3
            // is JPEG; any other index saves nothing.
            switch (dlg.FilterIndex)
            {
                case 1:
                    encoder = new BmpBitmapEncoder();
                    break;
                case 2:
                    encoder = new PngBitmapEncoder();
                    break;
                case 3:
                    encoder = new JpegBitmapEncoder();
                    break;
                default:
                    break;
            }
            if (encoder != null)
            {
                encoder.Frames.Add(frame);
                try
                {
                    // FileMode.Create replaces an existing file with the same name.
                    using (System.IO.FileStream stream = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create))
                    {
                        encoder.Save(stream);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Failed to save the screenshot");
                    _ = MessageBox.Show(mainWindow, "Failed to save the screenshot", "Saving Screenshot");
                }
            }
        }

        private void EnterRelativeMouse()
        {
            // Seamless mode has no relative mouse, so the user is offered a switch to classic mode
            // instead.
            if (currentConnection.Display.IsSeamlessWindowsActive)
            {
                DoubleButtonDialog relativeMouseSwitchDialog = new DoubleButtonDialog
                {
                    Owner = mainWindow.GetDialogOwner(),
                    Text = AppStream.Properties.Resources.SeamlessRelativeMouseNotSupportedText,
                    Title = AppStream.Properties.Resources.SeamlessRelativeMouseNotSupportedTitle,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    RightButtonText = Properties.Resources.ButtonTextYes,
                    LeftButtonText = Properties.Resources.ButtonTextNo
                };
                // Closes the prompt if the UI is cleaned up while it is open.
                MainWindow.UxCleanup += delegate
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        relativeMouseSwitchDialog.Close();
                    });
                };

                bool? message = relativeMouseSwitchDialog.ShowDialog();

                if (message == true)
                {
                    // The returned task is not awaited; the switch runs in the background.
                    ToggleClientMode();
                }
            }
            else
            {
                try
                {
                    // Classic mode enters relative mouse directly and focuses the main window so
                    // it receives input; an unavailable feature is logged.
                    currentConnection.Input.RelativeMouseModeActive = true;
                    mainWindow.Focus();
                }
                catch (FeatureUnavailableException e)
                {
                    logger.Warn(e, "Failed to enter relative mouse mode from UI");
                }
            }
        }

        private Task ToggleClientMode()
        {
            // Runs off the UI thread. A switch to classic sets _classicModeRequested first, so the
            // Active-status handler does not re-activate seamless mode right away.
            return Task.Run(async () =>
            {
                try
                {
                    Task<SeamlessWindowsSwitchResult> switchTask;
                    if (currentConnection.Display.IsSeamlessWindowsActive)
                    {
                        logger.Info("Switching to Classic mode...");
                        _classicModeRequested = true;  // Set flag first
                        switchTask = currentConnection.Display.SwitchToClassicAsync();
                    }
                    else
                    {
                        logger.Info("Switching to Seamless mode...");
                        _classicModeRequested = false;
                        switchTask = currentConnection.Display.SwitchToSeamlessWindowsAsync();
                    }
                    // A faulted switch shows a persistent error, Success updates the windows
                    // through StreamingModeSwitch_HandleUi, and any other result is only logged.
                    await switchTask.ContinueWith((switchResult) =>
                    {
                        if (switchResult.IsFaulted)
                        {
                            logger.Warn("Seamless toggle failed with an exception.", switchResult.Exception?.InnerException);
                            currentNotificationManager.CreateError(ViewerApp.Properties.Resources.ToggleClientModeErrorMessage, /*persistent*/true, "Error.");
                        }
                        else if (switchResult.Result.Equals(SeamlessWindowsSwitchResult.Success))
                        {
                            // UI needs updated after the toggle on success.
                            StreamingModeSwitch_HandleUi();
                        }
                        else
                        {
                            logger.Warn("Client mode toggle failed. " + switchResult.Result.ToString() + ".");
                        }
                    });
                }
                finally
                {
                    // The flag is cleared after the continuation finishes, whatever the outcome.
                    _classicModeRequested = false;
                }
            });
        }

        private void CommandToggleClientMode()
        {
            _ = ToggleClientMode();
        }

        private void DisplayChannel_OnFallbackToClassic(object sender, FallbackEventArgs args)
        {
            // A fallback passes its reason along, which makes StreamingModeSwitch_HandleUi show
            // the explanation dialog.
            logger.Info("DisplayChannel falling back to Classic mode due to " + args.Reason.ToString());
            StreamingModeSwitch_HandleUi(args.Reason);
        }

        /// <summary>
        /// Once-per-connection flags: the 4K flag is reset in CleanSessionData and the microphone
        /// flag in the disconnect handler.
        /// </summary>
        private bool _is4KMetricEmitted;
        private bool _microphonePreferenceRestored;

        /// <summary>
        /// DcvWpf property changed handler. This handler monitors streaming status and display layout.
        /// In client re/connection scheme this method can be used to monitor connectivity.
        /// </summary>
        private void DisplayChannel_PropertyChangedHandler(object sender, PropertyChangedEventArgs args)
        {
            // Called on the display component's thread. Layout handling is marshalled to the UI
            // thread, while the readiness and metric helpers are called directly.
            switch (args.PropertyName)
            {
                case (nameof(IDisplayComponent.CurrentLayout)):
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        ConnectionLayoutChanged();
                    });
                    // Runs after the UI-thread layout handling, so FirstLayOutChanged fires once
                    // the window has been reconciled.
                    HandleFirstLayoutChanged();
                    Emit4kResolutionMetric();
                    break;

                case (nameof(IDisplayComponent.StreamingStatus)):
                    // Each Active status applies timezone redirection again, reports display
                    // readiness and emits first-frame metrics; readiness and metrics act only once
                    // per connection.
                    if (currentConnection.Display.StreamingStatus == DisplayStreamingStatus.Active)
                    {
                        SetTimezoneRedirection();
                        OnDisplayChannelReady();
                        EmitAppClickMetrics();

                        // Re-activates seamless when configuration asks for it, the display is in
                        // classic mode, no classic switch is in progress and the session is a
                        // fleet session.
                        if (App.Configuration.SeamlessWindows
                            && !currentConnection.Display.IsSeamlessWindowsActive
                            && !_classicModeRequested
                            && !(AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder))
                        {
                            ActivateSeamlessMode();
                        }
                    }
                    break;

                case (nameof(IDisplayComponent.IsSeamlessWindowsActive)):
                    // When seamless comes back on, the seamless UI is applied again and the main
                    // window is hidden.
                    if (currentConnection.Display.IsSeamlessWindowsActive)
                    {
                        logger.Info("Seamless mode re-activated after reconnect, hiding MainWindow.");
                        StreamingModeSwitch_HandleUi();
                    }
                    break;
            }
        }

        private void ActivateSeamlessMode()
        {
            logger.Info("Streaming active but seamless not re-activated. Re-initiating seamless mode.");
            // The display is captured before the task starts, so the background switch uses this
            // connection's display even if currentConnection changes in the meantime.
            var display = currentConnection.Display;
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await display.SwitchToSeamlessWindowsAsync();
                    if (result != SeamlessWindowsSwitchResult.Success)
                    {
                        logger.Warn($"Failed to re-activate seamless mode: {result}");
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception while re-activating seamless mode", ex);
                }
            });
        }

        private void OnDataChannelOpened()
        {
            // The flag is decided under the lock, but the success metric is emitted after the lock
            // is released, and only for the first open per connection.
            var isNewlyReady = false;
            lock (channelReadinessLock)
            {
                if (!isDataChannelOpen)
                {
                    isDataChannelOpen = true;
                    isNewlyReady = true;
                    CheckAndInitializeDataAndDisplayChannels();
                }
                else
                {
                    logger.Info("WindowsSession: Photon Data Channel Open event occurred while it is already opened");
                }
            }

            if (isNewlyReady)
            {
                EmitPortalDataChannelMetric("dataChannelSetupSuccess:windows");
            }
        }

        private void EmitPortalDataChannelMetric(string metricName)
        {
            // Each event is flushed right away; failures are logged and swallowed.
            try
            {
                var portalMetricsManager = PortalMetricsManager.Instance;
                portalMetricsManager.AddEvent(metricName);
                portalMetricsManager.Flush();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to emit Portal data channel metric {0}", metricName);
            }
        }

        private void OnDisplayChannelReady()
        {
            // Marks the display side ready once per connection and may complete the both-ready
            // initialization.
            lock (channelReadinessLock)
            {
                if (!isDisplayChannelReady)
                {
                    logger.Info("WindowsSession: Display Channel ready (first layout received), checking if both channels are ready");
                    isDisplayChannelReady = true;
                    CheckAndInitializeDataAndDisplayChannels();
                }
                else
                {
                    logger.Info("WindowsSession: Display Channel Ready event occurred while it is already ready");
                }
            }
        }

        private void CheckAndInitializeDataAndDisplayChannels()
        {
            // Only called with channelReadinessLock held. Example: the data channel opens first
            // and this logs that it is waiting; the first Active status then finds both flags true
            // and runs OnBothChannelsReadyInitialization exactly once.
            if (isDataChannelOpen && isDisplayChannelReady)
            {
                if (!dataAndDisplayChannelInitialized)
                {
                    dataAndDisplayChannelInitialized = true;
                    OnBothChannelsReadyInitialization();
                }
            }
            else
            {
                logger.Info($"WindowsSession: Waiting for DataChannel and DisplayChannel. DataChannel={isDataChannelOpen}, DisplayChannel={isDisplayChannelReady}");
            }
        }

        /// <summary>
        /// Restores microphone preference when audio recording becomes available.
        /// This is called both from the IsRecordingAvailable event handler and after
        /// event subscription to handle the case where recording is already available
        /// when we subscribe.
        /// </summary>
        private void RestoreMicrophonePreference()
        {
            // Skip if already restored for this connection
            if (_microphonePreferenceRestored)
            {
                return;
            }

            // Only process for fleet sessions (not image builder or app block builder)
            if (AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder)
            {
                return;
            }

            // Check if recording is actually available
            if (!currentConnection.Audio.IsRecordingAvailable)
            {
                return;
            }

            // Set before the saved values are read, so a missing preference is not retried until
            // the disconnect handler resets the flag.
            _microphonePreferenceRestored = true;

            string optInValue = UserSettingsManager.Instance.ReadValue("RememberMediaSettings");
            if (optInValue != null && optInValue.ToLower() == "true")
            {
                string micSetting = UserSettingsManager.Instance.ReadValue("MicrophoneStatus");
                if (micSetting != null)
                {
                    // MicrophoneStatus true means unmuted, so it is inverted into
                    // IsRecordingMuted.
                    bool microphoneEnabled = micSetting.ToLower() == "true";
                    logger.Info($"Restoring microphone preference: MicrophoneStatus={micSetting}, setting IsRecordingMuted={!microphoneEnabled}");
                    currentConnection.Audio.IsRecordingMuted = !microphoneEnabled;
                }
            }
        }

        /// <summary>
        /// Handles the streaming mode switch, updating UI accordingly.
        /// If switchResult is not 'Success', it behaves as a fallback from Seamless to Classic mode.
        /// </summary>
        /// <param name="switchResult"></param>
        private void StreamingModeSwitch_HandleUi(SeamlessWindowsSwitchResult switchResult = SeamlessWindowsSwitchResult.Success)
        {
            logger.Info("Handling streaming mode switch...");
            // UI Thread - Required operation since we are hiding/showing windows
            mainWindow.Dispatcher.Invoke(() =>
            {
                // Update App.Configuration.Seamless to reflect current mode
                App.Configuration.SeamlessWindows = currentConnection.Display.IsSeamlessWindowsActive;
                
                // Any switch result ends a pending classic request; UpdateUiVisibilityParams then
                // recalculates the menus for the new mode.
                _classicModeRequested = false;
                logger.Info($"App.Configuration.Seamless post-switch: '{App.Configuration.SeamlessWindows}'");
                this.UpdateUiVisibilityParams();


                // Hide or show app launcher window
                AppLauncher.GetAppLauncher().Visibility = App.Configuration.SeamlessWindows ? Visibility.Visible : Visibility.Hidden;

                // Hide/Show main windows
                mainWindow.Visibility = App.Configuration.SeamlessWindows ? Visibility.Hidden : Visibility.Visible;

                // Close the connection error dialog in preSession if user switch to classic mode successfully
                mainWindow.PreSession?.CloseConnectionErrorDialog();

                // User exited seamless mode, reset window state back
                if (!currentConnection.Display.IsSeamlessWindowsActive)
                {
                    // Returning to classic maximizes the window, switches to adaptive resizing and
                    // resumes a fullscreen restore that was deferred for seamless mode.
                    mainWindow.WindowState = System.Windows.WindowState.Maximized;
                    ChangeResizeMode(ResizeMode.Adaptive);
                    if (this.fullscreenRestorePhase == FullscreenRestorePhase.Deferred)
                    {
                        this.RestoreFullscreenMode();
                    }
                }

                // A result other than Success means a fallback: an explanation dialog is shown
                // modally, and UxCleanup closes it if the UI is cleaned up first.
                if (switchResult != SeamlessWindowsSwitchResult.Success)
                {
                    // Create and show fallback notification
                    SingleButtonDialog fallbackDialog = new SingleButtonDialog
                    {
                        ButtonText = AppStream.Properties.Resources.ButtonTextOk,
                        Title = AppStream.Properties.Resources.SessionNotificationTitleText,
                        Text = mainWindow.GetSeamlessSwitchResultDialogText(switchResult),
                        Owner = mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    MainWindow.UxCleanup += delegate
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            fallbackDialog?.Close();
                        });
                    };

                    try
                    {
                        fallbackDialog?.ShowDialog();
                    }
                    catch (InvalidOperationException e)
                    {
                        logger.Warn("Exception showing mode fallback dialog", e);
                    }
                }
            });
        }

        private void ChangeResizeMode(ResizeMode mode)
        {
            // Adaptive mode immediately asks for a layout that matches the current screens or
            // container; the mode is then stored and saved through CurrentResizeMode.
            if (mode == ResizeMode.Adaptive)
            {
                if (this.currentFullScreenState == FullScreenState.FullScreen_AllMonitors)
                {
                    List<MonitorWrapper> layout = GetCurrentOSDesktopLayout();
                    RequestMultiFullScreen(layout);
                }
                else
                {
                    RequestServerResolutionForContainer();
                }
            }
            this.CurrentResizeMode = mode;
        }

        /// <summary>
        /// Sends the application switching keyboard shortcut to the remote session
        /// </summary>
        private void SwitchApplications()
        {
            // Sent only when the keyboard is available: Windows platforms get
            // Control+Alt+Shift+F10, and every other platform gets Shift+Alt+Escape.
            if (currentConnection?.Input?.IsKeyboardAvailable == true)
            {
                DCVShortcut switchAppShortcutMask;
                if (IsWindowsPlatform)
                {
                    switchAppShortcutMask = new DCVShortcut
                    {
                        { "Control", KeyboardLocation.Left, true },
                        { "Alt", KeyboardLocation.Left, true },
                        { "Shift", KeyboardLocation.Left, true },
                        { "F10", KeyboardLocation.NA, true }
                    };
                }
                else
                {
                    switchAppShortcutMask = new DCVShortcut
                    {
                        { "Shift", KeyboardLocation.Left, true },
                        { "Alt", KeyboardLocation.Left, true },
                        { "Escape", KeyboardLocation.NA, true }
                    };
                }
                this.currentConnection.Input.TriggerKeyboardShortcut(switchAppShortcutMask);
            }
        }

        private void LaunchApplication(string appName)
        {
            // Runs in the background without being awaited. The dynamic catalog is hidden before
            // the launch request is sent over the data channel, and errors are only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Launch the app only when clicked on the app icon
                    LaunchAppRequest request = new LaunchAppRequest()
                    {
                        AppId = appName,
                        LaunchParams = null
                    };

                    if (AppCatalog.GetInstance().IsDynamicApplicationCatalogEnabled())
                    {
                        this.inSessionControl.HideDynamicAppCatalog();
                    }
                    await PhotonDataChannel.GetInstance().LaunchApp(request);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Unable to Launch Application: ");
                }
            });
        }

        private async void SwitchUser()
        {
            try
            {
                // Automatic folder and drive sharing is turned off only after the switch request
                // completes without an exception.
                await PhotonDataChannel.GetInstance().SwitchUser(new SwitchUserRequest());
                fileSystemRedirectionManager.SetAutoShareStatus(false);
            }
            catch (Exception e)
            {
                logger.Error(e, "Switch User call failed: ");
            }
        }

        /// <summary>
        /// Created in Show with the start request's endpoint and used by every portal call below.
        /// </summary>
        private IPhotonPortalApiClient apiClient;
        /// <summary>
        /// _layoutChangedOnce and _isAppClickMetricEmitted are reset by CleanSessionData.
        /// </summary>
        private bool _layoutChangedOnce;
        private bool _isAppClickMetricEmitted;
        /// <summary>
        /// Set by ShowSessionExpiryWarning from the stack and possibly replaced by EndSession's
        /// result; HandlePostSession opens it.
        /// </summary>
        private string redirectUrl;
        private Task<AppStream.Api.Model.Stack> GetStackAsync()
        {
            // Exceptions become a null stack, so waiting on the task never rethrows the API's
            // exception.
            return Task.Run(() =>
            {
                try
                {
                    return apiClient.GetStack();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Received exception while getting stack details.");
                    return null;
                }
            });
        }

        private Task SetFeedBackUrlAsync()
        {
            // Counted the same way as UpdateCatalogAsync. The fetch turns exceptions into null, so
            // the continuation normally sees RanToCompletion and may set FeedBackUrl to null; the
            // finally block always signals the countdown.
            CountdownEventSafeAddCount(initializationCountdown);
            return Task.Run(delegate
            {
                try
                {
                    return apiClient.GetFeedBackUrl().FeedBackUrl;
                }
                catch (Exception e)
                {
                    logger.Error(e, "Received exception while getting feedback URL");
                    return null;
                }
            }).ContinueWith(prevTask =>
            {
                try
                {
                    if (prevTask.Status.Equals(TaskStatus.RanToCompletion))
                    {
                        FeedBackUrl = prevTask.Result;
                    }
                    else
                    {
                        logger.Error(prevTask.Exception?.InnerException, "Received exception while fetching feedback url.");
                    }
                }
                finally
                {
                    CountdownEventSafeSignal(initializationCountdown);
                }
            });
        }

        private void SendFeedback()
        {
            // Opens whatever FeedBackUrl holds; the helper consumes its exceptions.
            AppStreamUtils.OpenUrlInLocalBrowserConsumeException(FeedBackUrl);
        }

        private Task InitFileStorageWindowAsync()
        {
            // Counted the same way as the other Show tasks. Non-fleet sessions return null without
            // calling the API, and because the task completed, the continuation still creates the
            // window with a null connector list.
            CountdownEventSafeAddCount(initializationCountdown);
            return Task.Run(delegate
            {
                if (!IsFleet)
                {
                    return null;
                }
                try
                {
                    var nonDefaultStorageConnectors = new List<StorageConnector>();
                    var storageConnectors = apiClient.GetStorageConnectors().StorageConnectors;
                    foreach (var storageConnector in storageConnectors ?? Enumerable.Empty<StorageConnector>())
                    {
                        // Only connectors in the ASSOCIATED state are passed to the window; a null
                        // list from the API is treated as empty.
                        if (storageConnector.AssociationStatus == AssociationStatus.ASSOCIATED)
                        {
                            nonDefaultStorageConnectors.Add(storageConnector);
                        }
                    }
                    return nonDefaultStorageConnectors;
                }
                catch (Exception e)
                {
                    logger.Error(e, "Received exception while getting storage connectors");
                    return null;
                }
            }).ContinueWith(prevTask =>
            {
                try
                {
                    var storageConnectorsToBeAssociated = prevTask.Result;
                    if (prevTask.Status.Equals(TaskStatus.RanToCompletion))
                    {
                        // The window is built on the UI thread with the upload and download
                        // permissions read at that moment.
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            currentFileStorageWindow = new FileStorageWindow(currentConnection.FileStorage,
                                currentNotificationManager,
                                storageConnectorsToBeAssociated,
                                /*canUpload*/AppStreamClientMetadataFactory.UserSettings.IsFileUploadAllowed(),
                                /*canDownload*/AppStreamClientMetadataFactory.UserSettings.IsFileDownloadAllowed());
                        });
                    }
                    else
                    {
                        logger.Error(prevTask.Exception?.InnerException, "Received exception getting storage connectors for file storage window initialization");
                    }
                }
                finally
                {
                    CountdownEventSafeSignal(initializationCountdown);
                }
            });
        }

        /// <summary>
        /// Shows the EndSession Confirmation box
        /// </summary>
        private void ShowEndSessionDialog()
        {
            // Fullscreen is left first, so the confirmation dialog appears over the restored main
            // window.
            if (IsFullScreen)
            {
                FullScreen(FullScreenState.Windowed);
            }

            ShowWindowInCenterDialogOwner(endSessionWindow);
        }

        /// <summary>
        /// Tokenize provided resolution string of the structure WIDTHxHEIGHT.
        /// For invalid formatted strings, will return [0x0].
        /// </summary>
        /// <param name="resolution">Resolution string.</param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private bool TryParseResolution(string resolution, out int width, out int height)
        {
            // Splits on lowercase x only and trims each part. Example: 1920x1080 and 1280 x 720
            // parse; 1920X1080 has one part and returns false; 1920xabc returns false with width
            // already set to 1920.
            width = height = 0;
            String[] parts = resolution.Split('x');
            if (parts.Length != 2)
            {
                return false;
            }

            return Int32.TryParse(parts[0].Trim(), out width) && Int32.TryParse(parts[1].Trim(), out height);
        }

        /// <summary>
        /// From the confirmation box, send the logout command to portal
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EndSession_Confirm(object sender, EventArgs e)
        {
            // The confirming window arrives as sender and is closed in the finally block whether
            // or not ending the session throws.
            Window window = sender as Window;
            try
            {
                if (_loadingCatalogTimer != null && _loadingCatalogTimer.IsEnabled)
                {
                    _loadingCatalogTimer.Stop();
                }
                // Call end session api
                this.EndSession();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Received exception while end session");
            }
            finally
            {
                // Close the dialog
                window?.Close();
            }
        }

        /// <summary>
        /// Respond to client-initiated scaling mode change. This only affects
        /// the way we present a new streaming resolution. The client is not
        /// actually changing the streaming resolution until the container size
        /// change is detected.
        /// </summary>
        private void ApplyScalingChange()
        {
            // All-monitor fullscreen requests the whole desktop layout again under the new
            // scaling; every other state requests the container size, which fixed resolution mode
            // skips.
            if (this.currentFullScreenState == FullScreenState.FullScreen_AllMonitors)
            {
                RequestMultiFullScreen(GetCurrentOSDesktopLayout());
            }
            else
            {
                RequestServerResolutionForContainer();
            }
        }

        /// <summary>
        /// Get a string describing the native display resolution and layout
        /// of the current OS desktop, independent of the current Scaling setting.
        /// </summary>
        /// <returns></returns>
        static private string GetPhysicalOSDesktopLayoutDescription()
        {
            // Uses physical bounds and PPI from the monitor query, whatever the scaling mode.
            // Example: a 1920x1080 screen at 0,0 with 96 PPI is described as its device name
            // followed by -1920x1080 0,0@96x96.
            List<String> layoutDetailStrings = new List<String>();
            foreach (Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                var originalDpi = ViewerCommon.DpiUtils.GetDpiFromMonitor(screen.Bounds);
                var layoutZoneString = string.Format(
                        "{0}-{1}x{2} {3},{4}@{5}x{6}",
                        screen.DeviceName,
                        screen.Bounds.Width,
                        screen.Bounds.Height,
                        screen.Bounds.X,
                        screen.Bounds.Y,
                        (int)originalDpi.PixelsPerInchX,
                        (int)originalDpi.PixelsPerInchY
                    );
                layoutDetailStrings.Add(layoutZoneString);
            }
            return string.Join(",", layoutDetailStrings);
        }

        /// <summary>
        /// Created again on each Show; ConnectionDisconnected waits on it.
        /// </summary>
        private CountdownEvent initializationCountdown;
        /// <summary>
        /// Ten seconds is the longest a disconnect waits for Show's background tasks.
        /// </summary>
        private readonly int InitializationCountdownWaitTimeoutMs = 10000;
        private void CountdownEventSafeSignal(CountdownEvent cde)
        {
            // Signalling a countdown that is already at zero throws InvalidOperationException. Any
            // failure here is logged and counted as a metric named after the exception type
            // instead of propagating.
            try
            {
                cde.Signal();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to signal CDE", e);
                AppStreamMetricHandler.EmitCount($"ClientFault.{e?.GetType()}", 1);
            }
        }
        private void CountdownEventSafeAddCount(CountdownEvent cde)
        {
            // AddCount throws once the countdown has reached zero, for example when a task is
            // started after Show finished; the failure is logged and counted instead of
            // propagating.
            try
            {
                cde.AddCount();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to AddAcount to CDE", e);
                AppStreamMetricHandler.EmitCount($"ClientFault.{e?.GetType()}", 1);
            }
        }

        private void EmitPrinterRedirectionStatusMetric(object s, PropertyChangedEventArgs e)
        {
            // Reads the connection once, so a disconnect that nulls it during the call cannot
            // change it between the check and its use; each status change emits one count.
            var connection = currentConnection;
            if (connection == null)
            {
                return;
            }

            if (e.PropertyName == nameof(connection.Printer.PrinterRedirectionStatus))
            {
                AppStreamMetricHandler.EmitCount("PrinterRedirectionStatus." +
                                                 connection.Printer.PrinterRedirectionStatus.ToString(), 1);
            }
        }

        #region Dispose
        /// <summary>
        /// Makes Dispose idempotent: a second call finds it set and unsubscribes nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Implement IDisposable.
        /// Do not make this method virtual
        /// A derived class should not be able to override this method
        /// </summary>
        public void Dispose()
        {
            // GC.SuppressFinalize follows the standard dispose pattern.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Dispose this instance of WindowsSession
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only managed cleanup: the process-wide DisplaySettingsChanged subscriptions are
                // removed, since static events keep their subscribers alive. A new delegate for
                // the same method and target compares equal, so -= removes the original
                // subscription.
                if (disposing)
                {
                    // unsubscribe events if subscribed
                    SystemEvents.DisplaySettingsChanged -= new EventHandler(DisplaySettingsChanged);
                    if (CurrentMonitorsManager != null)
                    {
                        SystemEvents.DisplaySettingsChanged -= CurrentMonitorsManager.OSDisplayChanged;
                    }
                    logger.Info("WindowsSession disposed");
                }
            }
            // Set whether or not disposing is true, so later calls do nothing.
            disposed = true;
        }
        #endregion
    }
}
