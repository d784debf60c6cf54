/*
 * Runs the background update check on a timer. Each firing reads the last accessed region, stops
 * early if a machine-wide registry value disables updates, picks the feed URLs for that region and
 * hands them to the update worker. The worker's result decides when the timer fires next: a short
 * retry while the app is running, an extended cooldown after a lasting failure, or the normal
 * hour. _processWaitCount carries state between firings so that repeated short retries log only
 * occasionally.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WorkSpacesApps.Windows.Common.Metric;
using WorkSpacesApps.Windows.Common.Settings;
using WorkSpacesApps.Windows.Common.Store;
using System.Security.Cryptography;
using WorkSpacesApps.Windows.Common.Utils;
using Microsoft.Win32;

namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    public class SilentUpdateScheduler
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SilentUpdateScheduler));

        // 1 hour interval for checking for updates
        private const int _updateCheckIntervalNormal = 1 * 1 * 60 * 60 * 1000;

        /// <summary>
        /// Created with a due time and period of one hour, so the first check runs an hour after
        /// construction; later calls to Change move only the next firing and keep the hourly
        /// period.
        /// </summary>
        private readonly Timer _timer;
        private readonly IUserPreferenceStore _userPreferenceStore;
        private readonly IAppStreamMetricHandler _appStreamMetricHandler;
        private readonly IDesktopUpdateWorker _silentUpdateWorker;
        private readonly ISettingsProvider _settingsProvider;
        private readonly CancellationToken _stoppingToken;

        // registry keys for updates
        private const string SoftwareSubkey = "SOFTWARE";
        private const string AmazonSubKey = "Amazon";
        private const string AppStreamClientSubKey = "AppStream Client";
        private const string AutoUpdateDisabledRegistrySubKey = "AutoUpdateDisabled";
        private const string LckRegion = "us-isob-east-1";
        private const string WebsiteChannelPrefix = "website-";
        /// <summary>
        /// Counts consecutive RetryShort results; every other outcome resets it to zero, and a
        /// nonzero value suppresses the start-of-check log lines.
        /// </summary>
        private int _processWaitCount = 0;
        private const int ProcessWaitLogEveryN = 240; // log "App is running" every ~1 hour at 15s intervals

        public SilentUpdateScheduler(IUserPreferenceStore userPreferenceStore, ISettingsProvider settingsProvider, IAppStreamMetricHandler appStreamMetricHandler, IDesktopUpdateWorker silentUpdateWorker, CancellationToken stoppingToken = default)
        {
            _userPreferenceStore = userPreferenceStore;
            _settingsProvider = settingsProvider;
            _appStreamMetricHandler = appStreamMetricHandler;
            _silentUpdateWorker = silentUpdateWorker;
            _stoppingToken = stoppingToken;

            _timer = new Timer(new TimerCallback(CheckForUpdates), null, _updateCheckIntervalNormal, _updateCheckIntervalNormal);
        }

        public async Task CheckForUpdates()
        {
            var region = _userPreferenceStore.GetLastAccessedRegion();
            bool wasInProcessWaitMode = _processWaitCount > 0;

            _appStreamMetricHandler.EmitCount("CheckForUpdatesHeartBeat", 1);

            // Log "begin" only on the first check, not on every 15s retry during process wait
            if (!wasInProcessWaitMode)
            {
                _log.Info("Beginning check for updates.");
                _log.Info("Region = " + region);
            }

            // A missing region is only reported; the check still runs, using the default installer
            // URL alone.
            if (string.IsNullOrEmpty(region))
            {
                _appStreamMetricHandler.EmitCount("RegionDiscoveryEmpty", 1);
            }

            try
            {
                // Returns without calling Change, so the timer keeps its hourly period and the
                // registry value is read again on the next firing.
                if (IsAutoUpdateDisabled())
                {
                    _appStreamMetricHandler.EmitCount("AutoUpdateDisabled", 1);
                    _log.Info("Automatic updates are disabled by external setting.");
                    return;
                }

                var (appStreamInstallerUris, fallbackMode) = GetAppStreamInstallerUris(region);

                var checkResponse = await _silentUpdateWorker.CheckForUpdates(appStreamInstallerUris, fallbackMode, _stoppingToken);

                // Use server-supplied timing overrides if present, otherwise use defaults
                var processWaitRetryMs = 1000 * (checkResponse.ProcessWaitRetrySeconds ?? DownloadPolicy.ProcessWaitRetryIntervalSeconds);
                // Response overrides take precedence over the DownloadPolicy defaults; for
                // example, 24 hours gives 3,600,000 × 24 = 86,400,000 ms.
                var extendedCooldownMs = _updateCheckIntervalNormal * (checkResponse.ExtendedCooldownHours ?? DownloadPolicy.ExtendedUpdateCheckIntervalHours);

                switch (checkResponse.Result)
                {
                    // Leaves the timer untouched, so the next check follows the existing hourly
                    // period.
                    case UpdateCheckResult.Skipped:
                        _processWaitCount = 0;
                        break;

                    case UpdateCheckResult.RetryShort:
                        // Cycles through 1 to 240. From 0 the first retry gives 1 and logs; after
                        // 240 the next retry gives (240 % 240) + 1 = 1 and logs again, so the
                        // message appears once per 240 consecutive retries.
                        _processWaitCount = (_processWaitCount % ProcessWaitLogEveryN) + 1;
                        if (_processWaitCount == 1)
                        {
                            _log.Info("App is running — waiting for exit.");
                        }
                        // The short delay applies only to the next firing; the period stays one
                        // hour.
                        _timer?.Change(processWaitRetryMs, _updateCheckIntervalNormal);
                        break;

                    case UpdateCheckResult.RetryExtended:
                        _processWaitCount = 0;
                        _log.Info($"Permanent failure — backing off to extended interval ({checkResponse.ExtendedCooldownHours ?? DownloadPolicy.ExtendedUpdateCheckIntervalHours}hr).");
                        // Pushes only the next check out by the cooldown; firings after it return
                        // to hourly unless a later result changes them.
                        _timer?.Change(extendedCooldownMs, _updateCheckIntervalNormal);
                        break;

                    default:
                        _processWaitCount = 0;
                        _log.Info($"Update check complete (result={checkResponse.Result}). Next check in {DownloadPolicy.StandardUpdateCheckIntervalMinutes}min.");
                        _timer?.Change(_updateCheckIntervalNormal, _updateCheckIntervalNormal);
                        break;
                }
            }
            catch (OperationCanceledException) when (_stoppingToken.IsCancellationRequested)
            {
                // Only cancellations from this service's own token land here, and the timer is not
                // rescheduled; any other OperationCanceledException falls through to the general
                // handler.
                _log.Info("Update check cancelled due to service shutdown.");
            }
            catch (Exception ex)
            {
                _processWaitCount = 0;
                _appStreamMetricHandler.EmitCount("CheckForUpdatesFault", 1);
                _log.Error($"An exception was raised while checking for updates due to {ex}");
                // After an unexpected error, the next check is set to a full hour from now.
                _timer?.Change(_updateCheckIntervalNormal, _updateCheckIntervalNormal);
            }
        }

        /// <summary>
        /// Adapts the method to the TimerCallback signature; as async void, it hands control back
        /// to the timer at the first await.
        /// </summary>
        private async void CheckForUpdates(object state)
        {
            await CheckForUpdates();
        }

        /// <summary>
        /// Walks HKLM\SOFTWARE\Amazon\AppStream Client. The two intermediate keys are disposed
        /// here, while the returned key belongs to the caller, and the result is null if any level
        /// is missing.
        /// </summary>
        private RegistryKey OpenAppStreamClientLocalMachineSubkey()
        {
            using var softwareSubkey = Registry.LocalMachine?.OpenSubKey(SoftwareSubkey);
            using var amazonSubkey = softwareSubkey?.OpenSubKey(AmazonSubKey);
            var appStreamClientSubkey = amazonSubkey?.OpenSubKey(AppStreamClientSubKey);
            if (appStreamClientSubkey == null)
            {
                _log.Warn($"Unable to open AppStream Client registry subkey. softwareSubkey={softwareSubkey?.Name}  amazonSubkey={amazonSubkey?.Name}");
            }
            return appStreamClientSubkey;
        }

        private bool IsAutoUpdateDisabled()
        {
            using var localMachineRegistryKey = OpenAppStreamClientLocalMachineSubkey();
            _log.Info("Getting the AutoUpdateDisabled from Local Machine registry");
            var autoUpdateStatus = localMachineRegistryKey?.GetValue(AutoUpdateDisabledRegistrySubKey)?.ToString();
            var isAutoUpdateDisabled = false;
            // bool.TryParse accepts only "true" or "false", ignoring case, so a missing value, a
            // null key or text such as "1" leaves the result false and updates stay enabled.
            _ = bool.TryParse(autoUpdateStatus, out isAutoUpdateDisabled);
            return isAutoUpdateDisabled;
        }

        private (string[] uris, FeedFallbackMode mode) GetAppStreamInstallerUris(string region)
        {
            // Strip "website-" prefix if present (e.g. "website-us-isob-east-1" → "us-isob-east-1")
            var normalizedRegion = region != null && region.StartsWith(WebsiteChannelPrefix, StringComparison.OrdinalIgnoreCase)
                ? region.Substring(WebsiteChannelPrefix.Length)
                : region;

            // Uses ordinal, case-sensitive equality on the normalized region, so both
            // "us-isob-east-1" and "website-us-isob-east-1" take this branch.
            if (normalizedRegion == LckRegion)
            {
                // LCK regions: try LCK URL first, fall back to the default installer URL
                return (new[] { _settingsProvider.AppStreamLckUri, _settingsProvider.AppStreamInstallerUri },
                        FeedFallbackMode.PrimaryThenFailover);
            }
            else if (string.IsNullOrEmpty(region))
            {
                // No region signal: use the default installer URL
                return (new[] { _settingsProvider.AppStreamInstallerUri },
                        FeedFallbackMode.Alternate);
            }
            else
            {
                // Fills the regional template with region as received, not the normalized value,
                // and lists the default installer URL second.
                return (new[] {
                    string.Format(_settingsProvider.AppStreamRegionalUri, region),
                    _settingsProvider.AppStreamInstallerUri },
                    FeedFallbackMode.Alternate);
            }
        }
    }
}
