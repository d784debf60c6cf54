/*
 * Compile-time endpoint and folder-name constants used across the client.
 */
namespace AppStream.Properties
{
    public static class Settings
    {
        public const string ClientInsightsApiEndpoint = "https://uploads.viewer-client.example";
        public const string AppStreamInstallerUri = "https://downloads.viewer-client.example/installers/windows";
        /// <summary>
        /// Contains a {0} slot, so it has to go through string.Format with one argument before it
        /// is used.
        /// </summary>
        public const string AppStreamRegionalUri = "https://downloads.viewer-client.example/installers/windows/{0}";
        public const string AppStreamLckUri = "https://installer-bucket.isolated-region.example/installers/windows/us-isob-east-1";
        public const string StageNameSuffix = "";
        /// <summary>
        /// These three folder names are bare relative names with no separators.
        /// </summary>
        public const string LogFolder = "logs";
        public const string MetricsFolder = "metrics";
        public const string CrashDumpFolder = "crash_dumps";
    }
}
