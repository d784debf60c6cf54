/*
 * Hosts the start page, where the user enters an access URL, chooses seamless or classic mode and
 * clicks Connect, which raises OnConnectButtonClick with the chosen mode. Connect is enabled only
 * when AccessUrl passes a local check or, failing that, a DNS TXT lookup bounded to five seconds.
 * Typing in AccessUrlBox disables the button until AccessUrl changes and OnAccessUrlChanged checks
 * it again. The start URL is read once from the local machine registry into a static field. A
 * single static CancellationTokenSource is shared by every instance, so a new lookup cancels the
 * one in flight.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Win32;
using AppStream.Log;
using AppStream.Utils;

namespace AppStream.Components
{
    /// <summary>
    /// Interaction logic for MainPageControl.xaml
    /// </summary>
    public partial class MainPageControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainPageControl));

        /// <summary>
        /// With a default of "" and OnAccessUrlChanged as the callback, every change to a different
        /// string reruns validation, including the start URL applied during construction.
        /// </summary>
        public static readonly DependencyProperty AccessUrlProperty = DependencyProperty.Register(nameof(AccessUrl), typeof(string),
            typeof(MainPageControl), new PropertyMetadata("", OnAccessUrlChanged));
        /// <summary>
        /// True while a DNS TXT lookup is running. It is set back to false when the lookup ends,
        /// times out or fails.
        /// </summary>
        public static readonly DependencyProperty IsPerformingDnsLookupProperty = DependencyProperty.Register(nameof(IsPerformingDnsLookup), typeof(bool),
            typeof(MainPageControl));

        public static readonly DependencyProperty DisplaySeamlessCheckboxProperty = DependencyProperty.Register(nameof(DisplaySeamlessCheckbox),
            typeof(bool), typeof(MainPageControl));

        /// <summary>
        /// Must stay declared above StartUrl, like the registry manager below it. Static
        /// initializers run in textual order, and GetStartUrlIfPresent, which initializes StartUrl,
        /// uses both.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(MainPageControl));
        private static readonly AppStreamClientRegistryManager AppStreamClientRegistryManager = new AppStreamClientRegistryManager();

        public string AccessUrl
        {
            get => (string)GetValue(AccessUrlProperty);
            set => SetValue(AccessUrlProperty, value);
        }

        /// <summary>
        /// Read from configuration on every get, with no change notification.
        /// </summary>
        public bool IsUserUploadOfClientLogsAllowed => AppConfigurationManager.Instance.UserUploadOfClientLogsAllowed;

        /// <summary>
        /// Holds an empty string, never null, when the registry value is missing, invalid or
        /// unreadable.
        /// </summary>
        private static readonly string StartUrl = GetStartUrlIfPresent();
        /// <summary>
        /// Holds the source for the lookup in flight, or null when none is running, so the next URL
        /// change can cancel it.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource;

        public bool IsPerformingDnsLookup
        {
            get => (bool)GetValue(IsPerformingDnsLookupProperty);
            set => SetValue(IsPerformingDnsLookupProperty, value);
        }

        /// <summary>
        /// Controls whether the SeamlessCheckbox is displayed
        /// </summary>
        public bool DisplaySeamlessCheckbox
        {
            get => (bool)GetValue(DisplaySeamlessCheckboxProperty);
            set => SetValue(DisplaySeamlessCheckboxProperty, value);
        }
        
        /// <summary>
        /// Event fires when the 'Connect to streaming session' button is clicked
        /// Parameter indicates whether seamless mode is enabled in UI
        /// </summary>
        public event Action<bool> OnConnectButtonClick;
        /// <summary>
        /// Cached from configuration at construction. When true, the checkbox is hidden and Connect
        /// reports classic mode whatever the saved preference is.
        /// </summary>
        private bool isSeamlessDisabled;

        public MainPageControl()
        {
            // Set before InitializeComponent so that the XAML bindings resolve against this
            // control from the start.
            DataContext = this;
            InitializeComponent();
            ConnectButton.IsEnabled = false;
            IsPerformingDnsLookup = false;
            // Must run after InitializeComponent and after the button is disabled, because setting
            // AccessUrl runs OnAccessUrlChanged, which reaches ConnectButton and re-enables it for
            // a valid start URL.
            SetAccessUrlIfStartUrlPresent();
            SetClientModeDefaultValue();
            AccessUrlBox.TextChanged += AccessUrlBox_TextChanged;
            isSeamlessDisabled = AppConfigurationManager.Instance.IsSeamlessAppModeDisabled();
            DisplaySeamlessCheckbox = !isSeamlessDisabled;
        }

        /// <summary>
        /// Event handler for TextChanged event for the AccessUrlBox textbox.
        /// This handler disables the "Connect" button till we receive a new DNS TXT Record.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AccessUrlBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any text that differs from the last validated AccessUrl disables Connect; for
            // example, editing a valid URL by one character does. The decision is made again when
            // AccessUrl takes the new value.
            if (!AccessUrlBox.Text.Equals(AccessUrl))
            {
                Logger.Info("Detected a new AccessUrl");
                ConnectButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Event handler for Changes to the AccessUrl attribute
        /// query DNS txt records to ensure we allow connection only to valid appstream domain
        /// or appstream provided trust urls
        /// </summary>
        /// <param name="d">modified object</param>
        /// <param name="e">property update event arg</param>
        private static async void OnAccessUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Being a property-changed callback, this method is static and reaches the instance
            // through d. Being async void, it relies on the outer catch to keep lookup failures
            // from escaping.
            string newUrl = e.NewValue as string;
            if (d is MainPageControl control)
            {
                var isValidUrl = IsValidAccessUrl(newUrl);
                // A URL that passes the local check enables Connect at once and needs no lookup.
                // For example, a URL equal to StartUrl needs no DNS query.
                control.ConnectButton.IsEnabled = isValidUrl;
                try
                {
                    // The lookup runs only when all of these hold: the local check failed, DNS
                    // queries are allowed, and the input is a non-blank, syntactically valid
                    // domain name. In any other case the button keeps the state set above.
                    if (!isValidUrl && !AppStreamUtils.IsDnsQueryDisabled && !string.IsNullOrWhiteSpace(newUrl) && AppStreamUtils.IsValidDomainName(newUrl))
                    {
                        control.ConnectButton.IsEnabled = false;
                        control.IsPerformingDnsLookup = true;
                        // Cancelling the old source means that if the older await completes later,
                        // it sees IsCancellationRequested on its own token and leaves the button
                        // alone.
                        if (cancellationTokenSource!= null)
                        {
                            // Cancel any in-flight DNS lookups before starting new once
                            cancellationTokenSource.Cancel();
                        }

                        cancellationTokenSource = new CancellationTokenSource();
                        // Both this and the Task.Delay below use 5000 ms, so a slow query is
                        // abandoned after about five seconds and the button stays disabled.
                        cancellationTokenSource.CancelAfter(5000);
                        Logger.Info("Starting DNS Lookup");
                        var cancellationToken = cancellationTokenSource.Token;

                        try
                        {
                            var queryDnsTxtRecordTask = AppStreamUtils.QueryDnsTxtRecordAsync(newUrl, cancellationToken);
                            // WhenAny returns whichever task finishes first. If the delay wins,
                            // the query is treated as timed out even though it may still be
                            // running.
                            if (await Task.WhenAny(queryDnsTxtRecordTask, Task.Delay(5000)) == queryDnsTxtRecordTask)
                            {
                                Logger.Info("Completed querying DNS TxT Record. TaskStatus:" + queryDnsTxtRecordTask.Status);
                                if (queryDnsTxtRecordTask.Status.Equals(TaskStatus.RanToCompletion))
                                {
                                    // A true result enables Connect only if this lookup was
                                    // neither replaced by a newer change nor past its CancelAfter
                                    // limit.
                                    if (queryDnsTxtRecordTask.Result && !cancellationToken.IsCancellationRequested)
                                    {
                                        Logger.Info("DNS Lookup successful, enabling Connect Button");
                                        control.ConnectButton.IsEnabled = true;
                                    }
                                }
                                else if (queryDnsTxtRecordTask.Status.Equals(TaskStatus.Faulted))
                                {
                                    // Rethrowing the inner exception sends a faulted query to the
                                    // outer catch, which logs it and emits the failure metric.
                                    control.IsPerformingDnsLookup = false;
                                    throw queryDnsTxtRecordTask.Exception?.InnerException;
                                }
                                control.IsPerformingDnsLookup = false;
                                cancellationTokenSource = null;
                            }
                            else
                            {
                                Logger.Warn("Task Timed out while querying DNS TXT Record for Url.");
                                control.IsPerformingDnsLookup = false;
                            }
                        } catch(OperationCanceledException e1)
                        {
                            // Cancellation is expected when a newer URL replaces this lookup, so
                            // it is logged only at debug level.
                            Logger.Debug("Operation was cancelled", e1);
                        }
                        cancellationTokenSource = null;
                    }
                }
                catch (Exception e1)
                {
                    control.IsPerformingDnsLookup = false;
                    Logger.Error("Error while trying to query for DNS TxT Record.", e1);
                    // The metric name joins a fixed prefix to the exception's full type name, for
                    // example "DnsTxtRecordQuery.System.InvalidOperationException".
                    AppStreamMetricHandler.EmitCount($"{"DnsTxtRecordQuery"}.{e1?.GetType()}");
                }
            }
        }

        private static bool IsValidAccessUrl(string url)
        {
            // Blank input is rejected first, so an empty StartUrl never matches. Otherwise any one
            // of the three checks is enough.
            return !string.IsNullOrWhiteSpace(url) && (AppStreamUtils.IsValidAppStreamDomain(url) || url.Equals(StartUrl) || AppStreamUtils.IsUrlValidTrustedDomain(url));
        }

        private void SetAccessUrlIfStartUrlPresent()
        {
            if (!string.IsNullOrEmpty(StartUrl))
            {
                Logger.Info("Setting StartUrl as the access url.");
                AccessUrl = StartUrl;
            }
        }

        /// <summary>
        /// Restores previously selected mode and sets it as checkbox default value or defaults to seamless
        /// </summary>
        private void SetClientModeDefaultValue()
        {
            try
            {
                //If no preferences are set then seamless mode is default selected
                //if mode is set, give preference to set mode
                string clientMode = UserPreferenceStore.Instance.Get(Constants.UserPreferenceClientMode);
                // A null value means no preference has been saved, and the method falls through to
                // the seamless default below. The same happens when reading the store throws.
                if (clientMode != null)
                {
                    // Stored text that does not parse leaves mode at the enum's default value, and
                    // the checkbox follows that value rather than the seamless default.
                    Enum.TryParse(clientMode, out Constants.ClientMode mode);
                    SeamlessBox.IsChecked = mode == Constants.ClientMode.Seamless;
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to get and parse ClientMode preference from UserPreferenceStore", e);
            }

            SeamlessBox.IsChecked = true;
        }

        /// <summary>
        /// Returns the registry value only when IsValidUrl accepts it. A missing key, a missing
        /// value or a read failure all yield an empty string.
        /// </summary>
        public static string GetStartUrlIfPresent()
        {
            try
            {
                // The using declaration disposes the key on return. The null-conditional calls
                // cover a key or value that does not exist.
                using var localMachineRegistryKey = AppStreamClientRegistryManager.OpenAppStreamClientLocalMachineSubkey();
                Logger.Info("Getting the access url from Local Machine registry.");
                var startUrl = localMachineRegistryKey?.GetValue("StartUrl")?.ToString();
                if (AppStreamUtils.IsValidUrl(startUrl))
                {
                    Logger.Info("Start Url is valid url");
                    return startUrl;
                }
                else
                {
                    Logger.Info("Start Url is not a valid url");
                    return "";
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Unable to read Enterprise Start URL info from registry.", e);
                return "";
            }
        }

        private void SeamlessBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Saves the mode name on every toggle, so the next construction restores it through
            // SetClientModeDefaultValue.
            string mode = SeamlessBox.IsChecked.Value ? Constants.ClientMode.Seamless.ToString() : Constants.ClientMode.Classic.ToString();
            UserPreferenceStore.Instance.Put(Constants.UserPreferenceClientMode, mode);
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The configuration flag overrides the checkbox: a checked box still yields classic
            // mode when seamless is disabled.
            var isSeamless = SeamlessBox.IsChecked.Value && !isSeamlessDisabled;
            AppStreamMetricHandler.SetClientMode(isSeamless ? Constants.ClientMode.Seamless : Constants.ClientMode.Classic);
            // The client mode for metrics is recorded before subscribers are notified.
            OnConnectButtonClick?.Invoke(isSeamless);
        }

        private void Hyperlink_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            AppStreamUtils.OpenUrlInLocalBrowserConsumeException(e.Uri.AbsoluteUri);
        }

        private void Hyperlink_OnClientOptionsClick(object sender, RoutedEventArgs e)
        {
            // Each of these dialogs is modal and owned by the main window, so the handler blocks
            // until the dialog closes.
            new ClientOptionsWindow{ Owner = Application.Current.MainWindow }.ShowDialog();
        }

        private void Hyperlink_OnSendDiagnosticLogsClick(object sender, RoutedEventArgs e)
        {
            new SendDiagnosticLogsWindow{ Owner = Application.Current.MainWindow }.ShowDialog();
        }

        private void AboutAppStreamLink_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        private void Button_GotKeyboardFocus(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // A single shared tooltip is moved under whichever button has keyboard focus and is
            // hidden again when focus leaves.
            InputGuidanceTooltip.PlacementTarget = button;
            InputGuidanceTooltip.Placement =PlacementMode.Bottom;
            InputGuidanceTooltip.IsOpen = true;
        }

        private void Button_LostKeyboardFocus(object sender, RoutedEventArgs e)
        {
            InputGuidanceTooltip.IsOpen = false;
        }
    }
}
