/*
 * Collects string constants that serve as metric names. Each value equals its field name, except
 * AutoUpdateDisabledMetric. Because they are const, the values are compiled into every calling
 * assembly, so changing one means rebuilding those callers too.
 */
namespace WorkSpacesApps.Windows.Common.Metric
{
    public class MetricName
    {
        public const string CheckForUpdatesHeartBeat = "CheckForUpdatesHeartBeat";

        /// <summary>
        /// The one constant whose value differs from its field name: the string drops the Metric
        /// suffix.
        /// </summary>
        public const string AutoUpdateDisabledMetric = "AutoUpdateDisabled";

        public const string CheckForUpdatesError = "CheckForUpdatesError";

        public const string FeedUrlUnreachable = "FeedUrlUnreachable";

        public const string FeedParsingError = "FeedParsingError";

        public const string InvalidInstallerSignature = "InvalidInstallerSignature";

        public const string CheckForUpdatesSuccess = "CheckForUpdatesSuccess";

        public const string CheckForUpdatesFault = "CheckForUpdatesFault";

        public const string DownloadStarted = "DownloadStarted";

        public const string DownloadSuccess = "DownloadSuccess";

        public const string DownloadFault = "DownloadFault";

        public const string DownloadDuration = "DownloadDuration";

        public const string DownloadSkipped = "DownloadSkipped";

        public const string DownloadResumeRestart = "DownloadResumeRestart";

        public const string DownloadSkippedInsufficientDiskSpace = "DownloadSkippedInsufficientDiskSpace";

        public const string InstallationSuccess = "InstallationSuccess";

        public const string InstallationFailure = "InstallationFailure";

        public const string InstallationTimeout = "InstallationTimeout";

        public const string UpdateBlockedByRunningApp = "UpdateBlockedByRunningApp";

        public const string UpdateInstallationDelay = "UpdateInstallationDelay";

        public const string BatchGateSkipped = "BatchGateSkipped";

        public const string EnterpriseInstallSkipped = "EnterpriseInstallSkipped";

        public const string InstallationResult = "InstallationResult";

        public const string InstallerUrlNotHttps = "InstallerUrlNotHttps";

        public const string InstallerNotAuthenticodeSigned = "InstallerNotAuthenticodeSigned";

        public const string RegionDiscoveryEmpty = "RegionDiscoveryEmpty";
    }
}
