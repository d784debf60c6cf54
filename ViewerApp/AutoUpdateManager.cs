/*
 * Runs the client's update steps after start-up. PerformAutoUpdateIfAvailable checks the
 * administrator's setting, picks the first installed updater and launches it without waiting for
 * it. CheckAndUpdateUsbDriver compares the opted-in USB driver with the current version and, when
 * it is older, shows a confirmation dialog on the UI thread. The dialog's callback runs the
 * install on the thread pool and reports a failure in another dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using AppStream;
using AppStream.Components;
using AppStream.Log;
using AppStream.Usb;
using log4net;

namespace ViewerApp
{
    /// <summary>
    /// Keeps the client up to date after its start: starts the installed updater (per-machine
    /// first, then per-user) unless the administrator disabled auto update, and offers to
    /// update the USB driver the user opted in to when it is out of date.
    /// </summary>
    public class AutoUpdateManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AutoUpdateManager));

        private readonly AppConfigurationManager _appConfigurationManager;
        private readonly string _perMachineUpdaterPath;
        private readonly string _perUserUpdaterPath;

        /// <summary>
        /// Uses the shared configuration and the fixed updater paths; the internal overload takes
        /// all three as arguments.
        /// </summary>
        public AutoUpdateManager()
            : this(AppConfigurationManager.Instance, Constants.PerMachineAutoUpdaterFullPath, Constants.PerUserAutoUpdaterFullPath)
        {
        }

        internal AutoUpdateManager(AppConfigurationManager appConfigurationManager, string perMachineUpdaterPath, string perUserUpdaterPath)
        {
            _appConfigurationManager = appConfigurationManager;
            _perMachineUpdaterPath = perMachineUpdaterPath;
            _perUserUpdaterPath = perUserUpdaterPath;
        }

        /// <summary>
        /// Runs the check on the thread pool and discards the bool result; errors are caught
        /// inside, so the task is not meant to fault.
        /// </summary>
        public Task PerformAutoUpdateIfAvailableAsync()
        {
            return Task.Run(() => PerformAutoUpdateIfAvailable());
        }

        /// <summary>
        /// Starts the updater; false when auto update is disabled, no updater is installed or it could not start.
        /// </summary>
        internal bool PerformAutoUpdateIfAvailable()
        {
            try
            {
                // The disabled setting is checked first, so an administrator's opt-out also
                // suppresses the updater lookup and launch.
                if (_appConfigurationManager.IsAutoUpdateDisabled())
                {
                    Log.Info("Auto update is disabled by the administrator");
                    AppStreamMetricHandler.EmitCount("AutoUpdateDisabled", 1);
                    return false;
                }

                // The per-machine updater wins when both exist; the per-user path is tried only
                // when the per-machine file is missing.
                string updaterPath = File.Exists(_perMachineUpdaterPath) ? _perMachineUpdaterPath
                    : File.Exists(_perUserUpdaterPath) ? _perUserUpdaterPath
                    : null;
                if (updaterPath == null)
                {
                    Log.Warn($"No updater found at {_perMachineUpdaterPath} or {_perUserUpdaterPath}");
                    return false;
                }

                Log.Info($"Starting updater {updaterPath} (installer feeds: {string.Join(", ", _appConfigurationManager.GetAppStreamInstallerUris())})");
                // The using disposes only the Process object; the updater keeps running, is not
                // awaited, and true means it started, not that an update happened.
                using (Process.Start(new ProcessStartInfo(updaterPath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(updaterPath)
                }))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while starting the auto updater", e);
                // The metric name carries the full exception type, for example
                // "ClientFault.System.IO.IOException".
                AppStreamMetricHandler.EmitCount($"ClientFault.{e.GetType()}", 1);
                return false;
            }
        }

        public void CheckAndUpdateUsbDriver()
        {
            try
            {
                // Returns quietly when the user has not opted in or the installed driver is
                // current; no dialog is shown.
                if (!_appConfigurationManager.IsUsbDriverOptedIn() || UsbDriverSetup.IsUsbDriverUptoDate())
                {
                    return;
                }

                Log.Info("The USB driver the user opted in to is out of date; asking to update it");
                // The dialog is queued on the UI thread because this method may run elsewhere;
                // with no current Application nothing is shown.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    // The confirmation callback starts the install on the thread pool, so the UI
                    // thread is not held during setup.
                    new UsbDriverUpdateConfirmationWindow(() => Task.Run(UpdateUsbDriver)).ShowDialog();
                });
            }
            catch (Exception e)
            {
                Log.Error("Error while checking the USB driver version", e);
            }
        }

        private void UpdateUsbDriver()
        {
            try
            {
                new UsbDriverSetup().InstallOrUpdate();
            }
            catch (Exception e)
            {
                Log.Error("Exception caught while updating the USB driver", e);
                AppStreamMetricHandler.EmitCount($"ClientFault.{e.GetType()}", 1);
                // The failure dialog is also queued on the UI thread, since this runs on a
                // thread-pool thread.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    new UsbDriverSetupFailureWindow(
                        AppStream.Properties.Resources.UsbDriverSetupUpdateTitle,
                        AppStream.Properties.Resources.UsbDriverSetupUpdateFailureMessage).ShowDialog();
                });
            }
        }
    }
}
