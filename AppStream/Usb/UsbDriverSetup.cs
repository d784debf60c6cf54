/*
 * Installs, updates and uninstalls a USB driver on Windows and reports what it did as metrics. The
 * bundled version is read from the "Product version" shell column of the installer file, and the
 * installed version comes from matching uninstall entries under HKEY_LOCAL_MACHINE;
 * GetDriverStatus compares the two numerically. InstallOrUpdate checks the opt-in, picks install
 * or update from that status and rechecks it afterwards, all under a global auto-update lock that
 * Uninstall also takes. Install and Update verify the installer's signature, start it and wait
 * until no process with its name remains, while Uninstall runs the registered uninstall command
 * through cmd.exe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using Amazon.CloudWatch.Model;
using AppStream.Installer.Update;
using AppStream.Log;
using AppStream.Utils;
using log4net;
using Microsoft.Win32;
using static AppStream.Usb.Constants;

namespace AppStream.Usb
{
    /// <summary>
    /// Instances hold no state of their own; everything they use is static, so all instances share
    /// the installer directory and the logger.
    /// </summary>
    public class UsbDriverSetup : IUsbDriverSetup
    {
        private static readonly ILog Log;
        /// <summary>
        /// Folder expected to hold AppStreamUsbDriver.exe, set once by the static constructor and
        /// used both to build the installer path and to read the bundled version.
        /// </summary>
        private static readonly string UsbDriverInstallerDirectory;

        static UsbDriverSetup()
        {
            Log = LogManager.GetLogger(typeof(UsbDriverSetup));
            // Prefer the directory of the per-machine auto updater, then the per-user one.
            // If none exists, fall back to the per-user LocalApplicationData path.
            if (File.Exists(PerMachineAutoUpdaterFullPath))
            {
                // GetParent yields the folder that holds the updater and .Parent climbs one more
                // level, so the installer folder is the parent of the updater's folder; the
                // null-conditionals leave the field null if there is no such level.
                UsbDriverInstallerDirectory = Directory.GetParent(PerMachineAutoUpdaterFullPath)?.Parent?.FullName;
            }
            else if (File.Exists(PerUserAutoUpdaterFullPath))
            {
                UsbDriverInstallerDirectory = Directory.GetParent(PerUserAutoUpdaterFullPath)?.Parent?.FullName;
            }
            else
            {
                UsbDriverInstallerDirectory =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "AppStreamClient");
            }
        }

        /// <summary>
        /// Result of GetDriverStatus: no matching uninstall entry, installed version older than the
        /// bundled one, or installed version equal to or newer than the bundled one.
        /// </summary>
        public enum DriverStatus
        {
            InstalledAndUptoDate,
            InstalledButNotUptoDate,
            NotInstalled
        }

        public void InstallOrUpdate()
        {
            try
            {
                // The lock spans the opt-in check, the status check, the chosen action and the
                // recheck, so another holder of the same lock cannot change the driver between
                // these steps; the using block releases it on return or exception.
                using (AutoUpdateGlobalLock.Aquire())
                {
                    if (!AppConfigurationManager.Instance.IsUsbDriverOptedIn())
                    {
                        Log.Info("User has not opted for USB driver. Don't attempt to install/update USB driver");
                        return;
                    }

                    var driverStatus = GetDriverStatus();
                    switch (driverStatus)
                    {
                        case DriverStatus.InstalledAndUptoDate:
                            Log.Info("USB driver is upto date. No further action required.");
                            break;
                        case DriverStatus.NotInstalled:
                            // Install and Update both get null args, but TryExecuteInstaller still
                            // appends the /L log switch.
                            Install(Path.Combine(UsbDriverInstallerDirectory, "AppStreamUsbDriver.exe"), null);
                            break;
                        case DriverStatus.InstalledButNotUptoDate:
                            Update(Path.Combine(UsbDriverInstallerDirectory, "AppStreamUsbDriver.exe"), null);
                            break;
                        default:
                            throw new InvalidEnumArgumentException($"Unrecognized DriverStatus: {driverStatus}");
                    }

                    // Status is read again after the installer processes have gone; a status other
                    // than up to date only logs a warning and does not throw.
                    var status = GetDriverStatus();
                    if (status != DriverStatus.InstalledAndUptoDate)
                    {
                        Log.Warn($"User has opted for USB drivers but the driver status is found as: {status}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error while Installing/Updating USB driver", e);
                // Failures, including a failed signature check inside Install or Update, are
                // logged here and rethrown to the caller.
                throw;
            }
        }

        public void Uninstall()
        {
            try
            {
                // Read before the lock is taken so the metric can record the version being
                // removed; a null version is recorded as NotAvailable.
                var installedVersion = GetInstalledVersion();
                AppStreamMetricHandler.Instrument<object>(
                    () =>
                    {
                        using (AutoUpdateGlobalLock.Aquire())
                        {
                            List<InstalledSoftwareMetadata> installedSoftwareMetadata = GetInstalledSoftwareMetadata("Amazon AppStream 2.0 USB driver");

                            if (installedSoftwareMetadata.Count == 0)
                            {
                                Log.Info("No software key found for AppStream USB driver. Nothing to uninstall");
                                // No matching entry means nothing to remove; returning null ends
                                // the instrumented call without an error.
                                return null;
                            }

                            Log.Info($"Proceeding to uninstall AppStream USB driver");

                            // Entries whose uninstall string starts with MsiExec are passed over,
                            // so only a direct uninstaller command is used; the first remaining
                            // non-empty string wins.
                            var uninstallString = installedSoftwareMetadata
                                .Select(sm => sm.GetUninstallString())
                                .FirstOrDefault(s => !string.IsNullOrEmpty(s) && !s.StartsWith("MsiExec"));

                            if (string.IsNullOrEmpty(uninstallString))
                            {
                                // Reached when every matching entry has an empty or MsiExec
                                // uninstall string; the outer catch logs and rethrows.
                                throw new InvalidOperationException("Uninstall string is not found in usb driver uninstall registries");
                            }

                            string[] quoteSplits = uninstallString.Split(new string[] { " /" }, StringSplitOptions.RemoveEmptyEntries);

                            string uninstallerPath = quoteSplits[0].Trim(' ', '\"');
                            string uninstallerArgs = null;
                            if (quoteSplits.Length > 1)
                            {
                                // Blanking the first piece before joining puts the separator back
                                // in front of every switch, so S and Q become " /S /Q"; with no
                                // switches the args stay null.
                                quoteSplits[0] = string.Empty;
                                uninstallerArgs = string.Join(" /", quoteSplits);
                            }

                            // Runs through cmd.exe with shell execute and without the runas verb;
                            // the call returns once cmd has started and does not wait for the
                            // uninstaller to finish.
                            TryExecuteInstallerFromCmd(uninstallerPath, uninstallerArgs, true, "UsbDriverUninstall");
                            // Instrument expects a value, so both paths of the lambda return null.
                            return null;
                        }
                    },
                    "UsbDriverUninstall", GetUsbDriverMetricDimensions(null, installedVersion));
            }
            catch (Exception e)
            {
                Log.Error($"Error while uninstalling AppStream USB driver", e);
                throw;
            }
        }

        /// <summary>
        /// Wrapper over GetDriverStatus that logs and rethrows any failure from the version
        /// lookups.
        /// </summary>
        public static bool IsUsbDriverUptoDate()
        {
            try
            {
                return GetDriverStatus() == DriverStatus.InstalledAndUptoDate;
            }
            catch (Exception e)
            {
                Log.Error($"Error while checking if USB driver install or update is required", e);
                throw;
            }
        }

        public static void EmitUsbDriverOptedInMetric()
        {
            try
            {
                // Emits 1 when opted in and 0 otherwise, tagged with the installed version or
                // NotAvailable; unlike the other public methods, errors here are logged and
                // swallowed.
                AppStreamMetricHandler.EmitCount("UsbDriverOptIn",
                    AppConfigurationManager.Instance.IsUsbDriverOptedIn() ? 1 : 0,
                    AppStreamMetricHandler.AddDimension("CurrentUsbDriverVersion", GetInstalledVersion() ?? "NotAvailable", null));
            }
            catch (Exception e)
            {
                Log.Error($"Error while emitting UsbDriverOptInMetric", e);
            }
        }

        /// <summary>
        /// Takes no lock itself; within this class it is reached only from InstallOrUpdate, which
        /// already holds the auto-update lock.
        /// </summary>
        private void Install(string installerPath, string args)
        {
            try
            {
                // The bundled version becomes the CurrentUsbDriverVersion dimension, while
                // ExistingUsbDriverVersion is recorded as NotAvailable because nothing is
                // installed yet.
                var currentVersion = GetCurrentVersion();
                AppStreamMetricHandler.Instrument<object>(
                    () =>
                    {
                        Log.Info("USB driver not found. Proceeding to install usb driver");
                        // The signature is checked before any process starts; a failure throws
                        // SecurityException, which the catch below logs and rethrows.
                        if (!AuthenticodeTools.IsTrustedAndSignedByAmazon(installerPath))
                        {
                            throw new SecurityException("Cannot trust Portable Executable file " + Path.GetFileName(installerPath) + ". It is either tampered or not signed");
                        }
                        var installerProcess = TryExecuteInstaller(installerPath, args, false);
                        // ProcessName is read before waiting because a Process object throws
                        // InvalidOperationException for ProcessName once the process has exited.
                        var installerProcessName = installerProcess.ProcessName;
                        installerProcess.WaitForExit();

                        // WaitForExit only covers the launched executable; further processes with the same name may follow.
                        // Wait until no process with the installer's name is left.
                        while (Process.GetProcesses().Any(p => p.ProcessName.Equals(installerProcessName)))
                        {
                            Log.Info("Waiting for USB driver installation to complete");
                            // Polls once a second until no running process has the installer's
                            // name.
                            Thread.Sleep(1000);
                        }

                        Log.Info("USB Driver Installer has been started successfully");
                        return null;
                    },
                    "UsbDriverInstall", GetUsbDriverMetricDimensions(currentVersion, null));
            }
            catch (Exception e)
            {
                Log.Error($"Error while starting USB Driver Installer", e);
                throw;
            }
        }

        /// <summary>
        /// Same sequence as Install, but the metric is named UsbDriverUpdate and also records the
        /// installed version being replaced.
        /// </summary>
        private void Update(string installerPath, string args)
        {
            try
            {
                var currentVersion = GetCurrentVersion();
                // Read before the installer runs so the ExistingUsbDriverVersion dimension shows
                // the version that was replaced rather than the new one.
                var existingVersion = GetInstalledVersion();
                AppStreamMetricHandler.Instrument<object>(
                    () =>
                    {
                        Log.Info("USB driver is not upto date. Proceeding to update driver");
                        if (!AuthenticodeTools.IsTrustedAndSignedByAmazon(installerPath))
                        {
                            throw new SecurityException("Cannot trust Portable Executable file " + Path.GetFileName(installerPath) + ". It is either tampered or not signed");
                        }
                        var installerProcess = TryExecuteInstaller(installerPath, args, false);
                        // Captured before WaitForExit for the same reason as in Install:
                        // ProcessName cannot be read after the process has exited.
                        var installerProcessName = installerProcess.ProcessName;
                        installerProcess.WaitForExit();

                        // WaitForExit only covers the launched executable; further processes with the same name may follow.
                        // Wait until no process with the installer's name is left.
                        while (Process.GetProcesses().Any(p => p.ProcessName.Equals(installerProcessName)))
                        {
                            Log.Info("Waiting for USB driver installation to complete");
                            Thread.Sleep(1000);
                        }

                        Log.Info($"USB Driver Installer has been started successfully");
                        return null;
                    },
                    "UsbDriverUpdate", GetUsbDriverMetricDimensions(currentVersion, existingVersion));
            }
            catch (Exception e)
            {
                Log.Error($"Error while starting USB Driver Installer", e);
                throw;
            }
        }

        /// <summary>
        /// Starts a hidden process in the current working directory, with the runas verb unless
        /// runas is false, and returns the started Process without waiting; each caller decides
        /// whether to wait.
        /// </summary>
        private Process TryExecuteInstaller(string installerPath, string args, bool useShellExecute, bool runas = true)
        {
            try
            {
                Log.Info($"Invoking USB driver installer {Path.GetFileName(installerPath)} with args {args}");

                ProcessStartInfo info = new ProcessStartInfo();
                info.UseShellExecute = useShellExecute;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.WorkingDirectory = Environment.CurrentDirectory;
                info.FileName = installerPath;

                if (runas)
                {
                    info.Verb = "runas";
                }

                // Pass a unique log file path so the installer log is easier to find
                args += " /L " + Path.Combine(Constants.LogFileDir, $"usbdriver-{Process.GetCurrentProcess().Id}-{DateTime.Now.ToString("yyyy-MM-dd-HH.mm.ss")}.log");

                // When args was null, the concatenation above leaves only " /L <path>", so the
                // installer always receives a log switch; the log file name combines this
                // process's id with a timestamp to the second.
                info.Arguments = args;
                return Process.Start(info);
            }
            catch (Exception exception)
            {
                Log.Error($"Error while invoking USB driver installer", exception);
                throw;
            }
        }

        /// <summary>
        /// Used by Uninstall to run a command line through cmd.exe; runas defaults to false here,
        /// unlike in TryExecuteInstaller.
        /// </summary>
        private void TryExecuteInstallerFromCmd(string installerPath, string args, bool useShellExecute, string metricToEmit, bool runas = false)
        {
            try
            {
                // Execute cmd command inside start info process to execute MSI because
                // uninstall string path might contain double quote around file path when running under SYSTEM
                // https://learn.microsoft.com/en-us/visualstudio/ide/system-user-account-sysuserinteractiveinteractive-msbuild-sysuserinteractiveinteractive-sysprofilesdirectory-sysprofilesdirectory?view=vs-2022&preserve-view=true#msbuild-task
                if (installerPath.Contains(" "))
                {
                    // Add quotes to the installerPath if it contains white space
                    installerPath = "\"" + installerPath + "\"";
                }

                TryExecuteInstaller("cmd.exe", $"/C \"{installerPath} {args}\"", useShellExecute, runas);
            }
            catch (Exception ex)
            {
                Log.Error($"Error while invoking USB driver installer from cmd", ex);
                throw;
            }
        }

        /// <summary>
        /// Only a null or empty installed version means NotInstalled; otherwise the version
        /// comparison decides, and an installed version newer than the bundled one still counts as
        /// up to date.
        /// </summary>
        public static DriverStatus GetDriverStatus()
        {
            Log.Info("Detecting USB driver status.");
            // GetCurrentVersion catches its own errors and falls back to a fixed version, whereas
            // errors from the installed-version lookup propagate to the caller.
            string currentVersion = GetCurrentVersion();
            string installedVersion = GetInstalledVersion();

            Log.Info($"Current version: {currentVersion}. Installed version : {installedVersion}");

            if (string.IsNullOrEmpty(installedVersion))
            {
                return DriverStatus.NotInstalled;
            }
            else if (IsVersionUpgradeRequired(currentVersion, installedVersion))
            {
                return DriverStatus.InstalledButNotUptoDate;
            }
            else
            {
                return DriverStatus.InstalledAndUptoDate;
            }
        }

        /// <summary>
        /// Returns true only when the bundled version is strictly greater, or when either string
        /// fails to parse, so unreadable versions lead to an update rather than being treated as up
        /// to date.
        /// </summary>
        internal static bool IsVersionUpgradeRequired(string currentVersion, string installedVersion)
        {
            // Compare versions with numeric comparison instead of strings comparison
            if (!Version.TryParse(currentVersion, out Version current) ||
                !Version.TryParse(installedVersion, out Version installed))
            {
                Log.Warn($"Unable to parse version strings (current: '{currentVersion}', installed: '{installedVersion}'); treating upgrade as required.");
                return true;
            }

            // Omitted build or revision components are reported as -1; treat them as 0 for comparison purposes.
            return NormalizeVersion(current).CompareTo(NormalizeVersion(installed)) > 0;
        }

        private static Version NormalizeVersion(Version v)
        {
            return new Version(
                v.Major,
                v.Minor,
                v.Build < 0 ? 0 : v.Build,
                v.Revision < 0 ? 0 : v.Revision);
        }

        private static string GetInstalledVersion()
        {
            List<InstalledSoftwareMetadata> installedSoftwareMetadata = GetInstalledSoftwareMetadata("Amazon AppStream 2.0 USB driver");
            if (installedSoftwareMetadata.Count == 0)
            {
                return null;
            }

            return installedSoftwareMetadata
               .Select(sm => sm.GetDisplayVersion())
               .Where(dv => !string.IsNullOrEmpty(dv))
               .Select(dv => new Version(dv))
               .Min()?.ToString();
        }

        /// <summary>
        /// Collects every uninstall subkey, across all keys in UninstallRegistryKeys under
        /// HKEY_LOCAL_MACHINE, whose DisplayName equals softwareName; parent keys that are absent
        /// are skipped, and no match gives an empty list rather than null.
        /// </summary>
        private static List<InstalledSoftwareMetadata> GetInstalledSoftwareMetadata(string softwareName)
        {
            Log.Info("Scanning Windows registry for installed AppStream USB driver");
            var installedSoftwareMetadata = new List<InstalledSoftwareMetadata>();

            foreach (var subKeyName in UninstallRegistryKeys)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(subKeyName))
                {
                    if (k == null)
                    {
                        continue;
                    }

                    foreach (var appName in k.GetSubKeyNames())
                    {
                        using (RegistryKey appKey = k.OpenSubKey(appName))
                        {
                            // string.Equals(object) is false for a null subkey, a missing value or
                            // a value that is not a string, so such subkeys are skipped; the
                            // comparison is exact and case-sensitive.
                            if (!softwareName.Equals(appKey?.GetValue("DisplayName")))
                            {
                                continue;
                            }

                            // The subkey name is kept along with the three values, and any of
                            // those values may be null.
                            var softwareKeyMetadata = new InstalledSoftwareMetadata(
                                appName,
                                appKey?.GetValue("DisplayName")?.ToString(),
                                appKey?.GetValue("DisplayVersion")?.ToString(),
                                appKey?.GetValue("UninstallString")?.ToString());

                            Log.Info($"Found Usb software key with display name: {softwareKeyMetadata.GetDisplayName()} and version {softwareKeyMetadata.GetDisplayVersion()}");
                            installedSoftwareMetadata.Add(softwareKeyMetadata);
                        }
                    }
                }
            }

            return installedSoftwareMetadata;
        }

        /// <summary>
        /// Windows folder items (e.g. via the Shell namespace "Details" columns used to read file version
        /// extended attributes) can include direction/format control characters around a logical column value.
        /// Strip a bounded set of Unicode controls so <see cref="Version.TryParse"/> succeeds for values such as
        /// "26.0.214.0"; this does not change the numeric dot-separated format required for comparison.
        /// </summary>
        private static string SanitizeVersionString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Whitespace is trimmed on both sides of the control-character pass because a mark may
            // sit outside or inside surrounding spaces; only leading and trailing characters are
            // removed, so marks between digits stay.
            return value
                .Trim()
                .Trim(
                    '\u200E', '\u200F',
                    '\u202A', '\u202B', '\u202C', '\u202D', '\u202E')
                .Trim();
        }

        /// <summary>
        /// Never throws: a null, unreadable or unparseable Product version, or any exception from
        /// the shell lookup, leads to the hard-coded fallback version.
        /// </summary>
        private static string GetCurrentVersion()
        {
            try
            {
                // The shell lookup returns null when the folder cannot be opened and throws when
                // the column or the file is not found; both cases end at the fallback below.
                var usbDriverVersion = SanitizeVersionString(GetExtendedFileAttributeValue(UsbDriverInstallerDirectory, "AppStreamUsbDriver.exe", "Product version"));

                // Version.TryParse accepts two to four numeric components (Major.Minor[.Build[.Revision]]) and
                // rejects negative numbers. Use that as the sanity check instead of hard-coding the expected
                // component count.
                if (Version.TryParse(usbDriverVersion, out _))
                {
                    return usbDriverVersion;
                }

                Log.Warn($"Bundled USB driver ProductVersion was unreadable or unparseable ('{usbDriverVersion}').");
            }
            catch (Exception e)
            {
                Log.Error("Error while detecting current USB driver version", e);
            }

            Log.Info("Use fall back USB driver version: " + "26.0.214.0");
            return "26.0.214.0";
        }

        /// <summary>
        /// Reads a Details column through the Windows Shell COM object using late binding: it finds
        /// the index of the column whose header equals attributeName, then the folder item whose
        /// file name equals fileName, and returns that item's text for that column.
        /// </summary>
        internal static string GetExtendedFileAttributeValue(string folderPath, string fileName, string attributeName)
        {
            Log.Info($"Find extended file attribute [{attributeName}] for {fileName}");
            // Get a reference to the Shell's Namespace object at the specified location.
            Type shellAppType = Type.GetTypeFromProgID("Shell.Application");
            dynamic shell = Activator.CreateInstance(shellAppType);
            // The namespace is null when the path cannot be opened as a folder, which is handled
            // just below by returning null.
            dynamic shellNamespace = shellAppType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { folderPath });

            if (shellNamespace == null)
            {
                Log.Warn($"Failed to get folder namespace for path: {folderPath}");
                return null;
            }

            //loop on attributes to find the index for entered attribute name
            const int lookupLimit = 32767;
            int? attributeIndex = null;
            // GetDetailsOf with a null item returns column header names; the scan stops at the
            // first exact match or after lookupLimit columns, leaving the index null if nothing
            // matched.
            for (int i = 0; i < lookupLimit; i++)
            {
                string keyName = shellNamespace.GetDetailsOf(null, i);

                if (attributeName.Equals(keyName))
                {
                    attributeIndex = i;
                    break;
                }
            }

            StringBuilder filenames = new StringBuilder();
            Log.Info($"Extended file attribute [{attributeName}]  index found : {(attributeIndex ?? 45)}.");

            if (attributeIndex != null)
            {
                // Items are matched by file name only, with a case-sensitive comparison; the names
                // seen are gathered for the log line below in case none matches.
                foreach (dynamic folderItem in shellNamespace.Items())
                {
                    filenames.Append(Path.GetFileName(folderItem.Path)).Append(", ");
                    if (fileName.Equals(Path.GetFileName(folderItem.Path)))
                    {
                        return shellNamespace.GetDetailsOf(folderItem, attributeIndex.Value);
                    }
                }
            }

            Log.Info($"USB driver filename: {fileName} Shell FolderItem2 filenames: {filenames}");
            // Reached when no column header matched or no item had the requested file name.
            throw new InvalidOperationException("Unable to retrieve extended attribute " + attributeName + " from " + fileName);
        }

        /// <summary>
        /// Always returns the same two dimensions in the same order; a null version is recorded as
        /// NotAvailable, so every metric carries both names.
        /// </summary>
        private static List<Dimension> GetUsbDriverMetricDimensions(string currentVersion, string existingVersion)
        {
            List<Dimension> dimensions = new List<Dimension>();
            dimensions.Add(new Dimension
            {
                Name = "CurrentUsbDriverVersion",
                Value = currentVersion ?? "NotAvailable"
            });
            dimensions.Add(new Dimension
            {
                Name = "ExistingUsbDriverVersion",
                Value = existingVersion ?? "NotAvailable"
            });

            return dimensions;
        }
    }
}
