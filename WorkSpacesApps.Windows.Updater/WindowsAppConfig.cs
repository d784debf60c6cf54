/*
 * Supplies the updater's view of the installed client, chiefly its product version. The
 * constructor builds the client executable's path once, under the user's local application data
 * Programs folder, from the settings provider's names. ProductVersion reads the file version of
 * that executable. Only when the file is absent does it fall back to the DisplayVersion of a
 * per-user Squirrel uninstall registry key. Every failure or empty result gives string.Empty
 * instead of an exception. The context is always reported as per-user.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using log4net;
using WorkSpacesApps.Windows.Common.Settings;
using WorkSpacesApps.Windows.Common;

namespace WorkSpacesApps.Windows.Updater
{
    public class WindowsAppConfig : IAppConfig
    {
        public const string UPDATE_URL_KEY = "UpdateUrl";
        private const string VERSION_KEY = "ProductVersion";
        private const string RELEASE_DATE_KEY = "ReleaseDate";
        private static readonly ILog _log = LogManager.GetLogger(typeof(WindowsAppConfig));
        private readonly ISettingsProvider _settingsProvider;

        private readonly string workSpacesAppsExePath;
        private const string MsiInstallPathLabel = "MSI install path";
        private const string SquirrelRegistryLabel = "Squirrel registry";
        private const string SquirrelUninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AppStreamClient";

        public WindowsAppConfig(ISettingsProvider settingsProvider)
        {
            _settingsProvider = settingsProvider;

            // For example, with company "A", folder "B" and process "C", this yields
            // %LOCALAPPDATA%\Programs\A\B\C.exe.
            workSpacesAppsExePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                   "Programs",
                                                   settingsProvider.CompanyName,
                                                   settingsProvider.WorkSpacesFolderName,
                                                   settingsProvider.ProcessName + ".exe");
        }

        public string ProductVersion
        {
            get
            {
                try
                {
                    if (File.Exists(workSpacesAppsExePath))
                    {
                        // GetVersionInfo can throw, for example when the file can't be read; such
                        // errors are caught below and give an empty result.
                        string productVersion = FileVersionInfo.GetVersionInfo(workSpacesAppsExePath).ProductVersion;

                        if (!string.IsNullOrEmpty(productVersion))
                        {
                            _log.Info($"Found version {productVersion} from {MsiInstallPathLabel}");
                            return productVersion;
                        }
                        else
                        {
                            // No registry fallback is tried when the executable exists, so an
                            // empty version here ends at the empty-string return.
                            _log.Warn($"MSI exe present at {MsiInstallPathLabel} but ProductVersion is empty");
                        }
                    }
                    else
                    {
                        _log.Warn($"{_settingsProvider.ProcessName} does not exist at {MsiInstallPathLabel}");
                        // Fallback to Squirrel registry data if MSI install path is not available
                        var squirrelVersion = GetVersionFromRegistry();
                        // An empty registry result is not returned here and falls through to the
                        // final empty-string return.
                        if (!string.IsNullOrEmpty(squirrelVersion))
                        {
                            return squirrelVersion;
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Warn($"Failed to read product version from {MsiInstallPathLabel}", e);
                }

                // Every path that did not find a version ends here, so callers get an empty string
                // rather than null.
                return string.Empty;
            }
        }

        private string GetVersionFromRegistry()
        {
            // Used for very early users of AppStreamClient who don't have MSI install path, but have Squirrel registry data
            try
            {
                // OpenSubKey returns null when the key is missing, and the using disposes the
                // handle on every return path.
                using var key = Registry.CurrentUser.OpenSubKey(SquirrelUninstallRegistryKey);
                if (key == null)
                {
                    _log.Info($"Squirrel registry key not found: HKCU\\{SquirrelUninstallRegistryKey}");
                    return string.Empty;
                }

                // The as cast gives null both for a missing value and for a non-string value, such
                // as a DWORD, and IsNullOrEmpty handles both cases.
                var version = key.GetValue("DisplayVersion") as string;
                if (!string.IsNullOrEmpty(version))
                {
                    _log.Info($"Found version {version} from {SquirrelRegistryLabel}: HKCU\\{SquirrelUninstallRegistryKey}\\DisplayVersion");
                    return version;
                }

                _log.Warn("Squirrel registry key exists but DisplayVersion is empty");
            }
            catch (Exception e)
            {
                _log.Warn("Failed to read version from Squirrel registry key", e);
            }

            return string.Empty;
        }

        /// <summary>
        /// Fixed to false, matching the per-user settings context the updater uses.
        /// </summary>
        public bool IsAllUserContext => false;
    }
}
