using System;
using System.IO;

namespace AppStream
{
    public static class Constants
    {
        public enum ClientMode
        {
            None,
            Classic,
            Seamless,
            AppBlockBuilder
        }

        // Per-user paths: the same as WorkSpacesApps.Windows.Common.Settings.SettingsProvider (PerUser), the service reads these files.
        public static readonly string AppDataLocalAmazonAppStreamClientPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Amazon", "AppStreamClient");

        public const string ClientIdFilePath = ".client_id";

        public static readonly string AppFirstRunFilePath = Path.Combine(AppDataLocalAmazonAppStreamClientPath, "first_run");

        public static readonly string UserPreferenceStoreDir = Path.Combine(AppDataLocalAmazonAppStreamClientPath, "preferences");

        public static readonly string LogFileDir = Path.Combine(AppDataLocalAmazonAppStreamClientPath, "logs");

        public static readonly string MetricsDir = Path.Combine(AppDataLocalAmazonAppStreamClientPath, "metrics");

        public static readonly string CrashDumpDir = Path.Combine(AppDataLocalAmazonAppStreamClientPath, "crash_dumps");

        public static readonly string PerMachineAutoUpdaterFullPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Amazon Web Services, Inc", "Amazon WorkSpaces Applications", "Updater", "WorkSpacesApps.Windows.Updater.exe");

        public static readonly string PerUserAutoUpdaterFullPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs",
            "Amazon Web Services, Inc", "Amazon WorkSpaces Applications", "Updater", "WorkSpacesApps.Windows.Updater.exe");

        public const string LastAccessedRegion = "lastAccessedRegion";

        public const string MetricSeparator = ".";
        public const string MetricTimeSuffix = "time";
        public const string MetricSuccessSuffix = "success";
        public const string MetricErrorSuffix = "error";
    }
}
