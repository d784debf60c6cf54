/*
 * Supplies app configuration for the service. It reads the product version from the executable one
 * directory above the service binaries and always reports an all-users context.
 */
using WorkSpacesApps.Windows.Common.Settings;

namespace WorkSpacesApps.Windows.Service;

using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

public class WindowsAppConfig : IAppConfig
{
     private static readonly ILog _log = LogManager.GetLogger(typeof(WindowsAppConfig));
    /// <summary>
    /// Parent of the base directory: a base of C:\A\Service\ gives C:\A.
    /// </summary>
    private static readonly string workSpacesAppsInstallDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        
    private readonly string workSpacesAppsExePath;
    private readonly ISettingsProvider _settingsProvider;
    
    public WindowsAppConfig(ISettingsProvider settingsProvider)
    {
        _settingsProvider = settingsProvider;
        // Fixed at construction from ProcessName, so a later change to ProcessName does not move
        // the path. With ProcessName "app" and the example above, this is C:\A\app.exe.
        workSpacesAppsExePath = Path.Combine(workSpacesAppsInstallDir, settingsProvider.ProcessName + ".exe");
    }

    public string ProductVersion
    {
        get
        {
            try
            {
                if (File.Exists(workSpacesAppsExePath))
                {
                    var info = FileVersionInfo.GetVersionInfo(workSpacesAppsExePath);
                    return info.ProductVersion ?? string.Empty;
                }
                _log.Warn($"{_settingsProvider.ProcessName} does not exist at {workSpacesAppsExePath}");
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to read product version from {workSpacesAppsExePath}", ex);
            }
            // An empty string covers a missing file, a failed read and, through the null check
            // above, a missing version.
            return string.Empty;
        }
    }

    public bool IsAllUserContext => true;
}
