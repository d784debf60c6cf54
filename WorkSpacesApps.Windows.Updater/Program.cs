/*
 * Runs the silent updater for the current Windows user. It first configures log4net from the
 * config file beside the executable. It then takes a named mutex keyed by the user's SID, so a
 * second copy started by the same user logs and exits. Settings, preference store, client ID and
 * metric handler all share one settings provider and are passed into an update worker and a
 * scheduler. After one update check the process blocks indefinitely, and any exception during
 * setup or that check is logged.
 */
using log4net;
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using WorkSpacesApps.Windows.Common.AutoUpdate;
using WorkSpacesApps.Windows.Common.Metric;
using WorkSpacesApps.Windows.Common.Settings;
using WorkSpacesApps.Windows.Common.Store;
using WorkSpacesApps.Windows.Common.Utils;
using WorkSpacesApps.Windows.Updater;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Locate Log4Net.Config in Updater assembly directory
        var log4NetConfigFile = Path.Combine(AppContext.BaseDirectory, "Log4Net.config");

        // Let log4net load the configuration
        log4net.Config.XmlConfigurator.Configure(LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly()), new FileInfo(log4NetConfigFile));
        var log = LogManager.GetLogger(typeof(Program));

        try
        {
            // User is asserted non-null; if it were null, the resulting exception is caught and
            // logged below.
            var currentUserSid = WindowsIdentity.GetCurrent().User!.Value;
            // The using keeps the mutex owned for as long as Main runs, which is what makes later
            // launches see acquiredOwnership as false.
            using var mutex = new Mutex(true, $"WorkSpacesAppsUpdater-SilentUpdate-{currentUserSid}", out var acquiredOwnership);
            if (!acquiredOwnership)
            {
                log.Info("Autoupdater process is already running");
                return;
            }
            var fileValidator = new DsaSignatureFileValidator();
            // A single per-user settings provider is shared by every component below, so they all
            // read the same settings.
            var settingsProvider = new SettingsProvider(SettingsProvider.Context.PerUser);
            var appConfig = new WindowsAppConfig(settingsProvider);
            IUserPreferenceStore userPreferenceStore = new UserPreferenceStore(settingsProvider);
            IClientIdProvider clientIdProvider = new SettingsProviderClientIdProvider(settingsProvider);
            IAppStreamMetricHandler metricHandler = new AppStreamMetricHandler(settingsProvider, userPreferenceStore, clientIdProvider);
            var desktopUpdateWorker = new SilentUpdateWorker(appConfig, fileValidator, settingsProvider, metricHandler);
            var scheduler = new SilentUpdateScheduler(userPreferenceStore, settingsProvider, metricHandler, desktopUpdateWorker);

            await scheduler.CheckForUpdates();
            // This event is local and nothing signals it, so the process, and the mutex it holds,
            // stays alive after the first check returns.
            new ManualResetEvent(false).WaitOne();
        }
        catch (Exception e)
        {
            log.Error("Updater encountered exception", e);
        }
    }
}
