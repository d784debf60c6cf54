namespace WorkSpacesApps.Windows.Common.Settings
{
    using System;

    /// <summary>
    /// The settings provider contract.
    /// </summary>
    public interface ISettingsProvider
    {
        /// <summary>
        /// Gets the User Preference file path.
        /// </summary>
        string UserPreferenceFilePath { get; }

        /// <summary>
        /// Gets the path to the file containing the client id.
        /// </summary>
        string ClientIdFilePath { get; }

        /// <summary>
        /// Gets the client ID from file.
        /// </summary>
        /// <returns>Client identifier.</returns>
        string ReadCidFromFile();

        /// <summary>
        /// Gets the OS version.
        /// </summary>
        /// <returns>Version of the operating system.</returns>
        string GetOsVersion();

        /// <summary>
        /// Gets the url to get the user specific client config JSON from (i.e. msi.json on S3).
        /// </summary>
        string AppStreamInstallerUri { get; }

        /// <summary>
        /// Gets the url to get the LCK client config (i.e. dsa key) from.
        /// </summary>
        string AppStreamLckUri { get; }

        /// <summary>
        /// Gets the url to get region infomation from.
        /// </summary>
        string AppStreamRegionalUri { get; }

        /// <summary>
        /// Gets the Client Insights API endpoint.
        /// </summary>
        string ClientInsightsApiEndpoint { get; }

        /// <summary>
        /// Gets the installation data path.
        /// </summary>
        string InstallDataPath { get; }

        /// <summary>
        /// Gets client process name.
        /// </summary>
        string ProcessName { get; }

        /// <summary>
        /// Gets company name.
        /// </summary>
        string CompanyName { get; }

        /// <summary>
        /// Gets workspaces folder name which is under company name.
        /// </summary>
        string WorkSpacesFolderName { get; }

        /// <summary>
        /// Gets crash dump directory.
        /// </summary>
        string CrashDumpDir { get; }

        /// <summary>
        /// Gets log file directory.
        /// </summary>
        string LogFileDir { get; }

        /// <summary>
        /// Gets metrics directory.
        /// </summary>
        string MetricsDir { get; }

        /// <summary>
        /// Determines whether diagnostic info collection is allowed.
        /// </summary>
        /// <returns>True, if diagnostic info collection is allowed, otherwise false.</returns>
        bool IsDiagnosticInfoCollectionAllowed();

        /// <summary>
        /// Gets the context of install i.e. All users or Current user.
        /// </summary>
        SettingsProvider.Context InstallMode { get; }
    }
}
