/*
 * Runs one silent update check by wiring a fresh set of collaborators and handing control to a
 * scheduler. The per-machine settings provider and the metric handler are shared by the config,
 * the worker and the scheduler, so they all read the same settings source. The stopping token is
 * passed to the scheduler's constructor, not to the awaited call.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WorkSpacesApps.Windows.Common.AutoUpdate;
using WorkSpacesApps.Windows.Common.Metric;
using WorkSpacesApps.Windows.Common.Settings;
using WorkSpacesApps.Windows.Common.Store;
using WorkSpacesApps.Windows.Common.Utils;

namespace WorkSpacesApps.Windows.Service;

public sealed class AutoUpdateService
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(AutoUpdateService));
    /// <summary>
    /// Replaced on each call to CheckForUpdatesAsync, so only the latest scheduler is kept.
    /// </summary>
    private SilentUpdateScheduler? _scheduler;

    public async Task CheckForUpdatesAsync(CancellationToken stoppingToken = default)
    {
        _log.Info($"Target framework {RuntimeInformation.FrameworkDescription}");
        IFileValidator fileValidator = new DsaSignatureFileValidator();
        ISettingsProvider settingsProvider = new SettingsProvider(SettingsProvider.Context.PerMachine);
        IAppConfig appConfig = new WindowsAppConfig(settingsProvider);
        IUserPreferenceStore userPreferenceStore = new UserProfileRegionDiscovery();
        IClientIdProvider clientIdProvider = new UserProfileClientIdDiscovery();
        IAppStreamMetricHandler metricHandler = new AppStreamMetricHandler(settingsProvider, userPreferenceStore, clientIdProvider);
        IDesktopUpdateWorker updateWorker = new SilentUpdateWorker(appConfig, fileValidator, settingsProvider, metricHandler);
        _scheduler = new SilentUpdateScheduler(userPreferenceStore, settingsProvider, metricHandler, updateWorker, stoppingToken);
        await _scheduler.CheckForUpdates();
    }
}
