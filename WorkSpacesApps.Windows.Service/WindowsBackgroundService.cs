/*
 * Keeps the update check alive for the life of the service. It runs one check, then waits until
 * shutdown, and retries after five minutes if the check throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Extensions.Hosting;

namespace WorkSpacesApps.Windows.Service;

public class WindowsBackgroundService : BackgroundService
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(WindowsBackgroundService));
    private readonly AutoUpdateService _autoUpdateService;

    public WindowsBackgroundService(AutoUpdateService autoUpdateService)
    {
        _autoUpdateService = autoUpdateService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _autoUpdateService.CheckForUpdatesAsync(stoppingToken);
                // After a successful check the loop never runs again, because this wait ends only
                // by cancellation.
                await Task.Delay(Timeout.Infinite, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The loop condition is now false, so the method returns.
                _log.Info("Auto-update service shutting down.");
            }
            catch (Exception ex)
            {
                _log.Error("Auto-update service failed to initialize. Retrying in 5 minutes.", ex);
                // Each retry builds a new scheduler. A cancellation during this wait throws out of
                // the method.
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
            }
        }
    }
}
