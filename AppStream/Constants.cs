/*
 * Holds the client's shared names and values: per-user file locations, updater executable paths,
 * preference keys, platform and rendering settings, metric name parts and the rules for
 * file-system redirection labels. Every per-user location derives from one SettingsProvider
 * instance, so the paths match what that provider reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WorkSpacesApps.Windows.Common.Settings;

namespace AppStream
{
    public static class Constants
    {
        /// <summary>
        /// None has value 0, so it is the default of an uninitialized ClientMode.
        /// </summary>
        public enum ClientMode
        {
            None,
            Classic,
            Seamless,
            AppBlockBuilder
        }

        // Per-user paths: those of WorkSpacesApps.Windows.Common's SettingsProvider (PerUser), since the service reads these files.
        private static readonly SettingsProvider PerUserSettings = new SettingsProvider(SettingsProvider.Context.PerUser);

        /// <summary>
        /// Static fields initialize in textual order, so PerUserSettings must stay above every
        /// field that reads it; otherwise it would still be null here and the type initializer
        /// would throw.
        /// </summary>
        public static readonly string ClientIdFilePath = PerUserSettings.ClientIdFilePath;

        /// <summary>
        /// The folder that holds the client ID file serves as the client's local app-data folder,
        /// and the first-run marker file sits in the same folder.
        /// </summary>
        public static readonly string AppDataLocalAmazonAppStreamClientPath = Path.GetDirectoryName(ClientIdFilePath);

        public static readonly string AppFirstRunFilePath = Path.Combine(AppDataLocalAmazonAppStreamClientPath, "first_run");

        /// <summary>
        /// Only the folder of the preference file is kept, not the file path itself.
        /// </summary>
        public static readonly string UserPreferenceStoreDir = Path.GetDirectoryName(PerUserSettings.UserPreferenceFilePath);

        public static readonly string LogFileDir = PerUserSettings.LogFileDir;

        public static readonly string MetricsDir = PerUserSettings.MetricsDir;

        public static readonly string CrashDumpDir = PerUserSettings.CrashDumpDir;

        /// <summary>
        /// For a 32-bit process on 64-bit Windows, the ProgramFiles special folder resolves to the
        /// x86 Program Files folder.
        /// </summary>
        public static readonly string PerMachineAutoUpdaterFullPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Amazon Web Services, Inc", "Amazon WorkSpaces Applications", "Updater", "WorkSpacesApps.Windows.Updater.exe");

        /// <summary>
        /// This is the per-user counterpart, under the local app-data Programs folder, with the
        /// same relative path to the updater.
        /// </summary>
        public static readonly string PerUserAutoUpdaterFullPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs",
            "Amazon Web Services, Inc", "Amazon WorkSpaces Applications", "Updater", "WorkSpacesApps.Windows.Updater.exe");

        public const string LastAccessedRegion = "lastAccessedRegion";

        public const string UserPreferenceClientMode = "clientMode";

        // The viewer's remembered settings (UserPreferenceStore keys).
        public const string UserClientSettings = "userClientSettings";
        /// <summary>
        /// These strings are the stored key names, so renaming one leaves values saved under the
        /// old name unread.
        /// </summary>
        public const string UserPreferenceAutoSharedUsbDevices = "autoSharedUsbDevices";
        public const string UserPreferenceRememberFullscreenMode = "rememberFullscreenMode";
        public const string UserPreferenceFullscreenMode = "fullscreenMode";
        public const string UserPreferenceFullscreenMonitorIds = "fullscreenMonitorIds";

        // Streaming instance platforms (StartStreamingRequest.PlatformType).
        public const string AmazonLinux2OSType = "AMAZON_LINUX2";
        /// <summary>
        /// The HashSet uses the default comparer, so checks are exact and case-sensitive: "RHEL8"
        /// matches and "rhel8" does not.
        /// </summary>
        public static readonly ICollection<string> SupportedLinuxOSTypes = new HashSet<string> { AmazonLinux2OSType, "RHEL8", "ROCKY_LINUX8" };

        // Rendering of the session: one window (classic, one monitor) or one per monitor/seamless window.
        public const DcvWpf.RenderingMode SingleWindowRenderMode = DcvWpf.RenderingMode.SingleWindow;
        public const DcvWpf.RenderingMode MultiWindowRenderMode = DcvWpf.RenderingMode.MultiWindow;

        // Portal metric "connectionDisconnected_D<code>:windows" per disconnection reason; 0 emits none.
        public static readonly Dictionary<DcvWpf.DisconnectionReason, int> DisconnectionReasonToDCode = new Dictionary<DcvWpf.DisconnectionReason, int>
        {
            { DcvWpf.DisconnectionReason.None, 0 },
            { DcvWpf.DisconnectionReason.ClientRequested, 1 },
            { DcvWpf.DisconnectionReason.ServerRequested, 2 },
            { DcvWpf.DisconnectionReason.ConnectionLost, 3 },
            { DcvWpf.DisconnectionReason.IdleTimeout, 4 },
            { DcvWpf.DisconnectionReason.AuthenticationFailed, 5 },
        };

        public const string MetricSeparator = ".";
        public const string MetricTimeSuffix = "time";
        public const string MetricSuccessSuffix = "success";
        public const string MetricErrorSuffix = "error";

        // File-system redirection: labels are made from paths ("C:\Users\x" -> "C_Users_x") and shown in the session.
        public const char Colon = ':';
        public const char FolderPathDelimiter = '\\';
        public const char LabelNameDelimiter = '_';
        /// <summary>
        /// These characters are not allowed in a label; the colon and backslash are absent because
        /// they are converted rather than rejected.
        /// </summary>
        public static readonly char[] LabelNameExcludeChars = { '/', '*', '?', '"', '<', '>', '|' };
        public const int MaxLabelSize = 64;
        public const string FileSystemRedirectionCustomDefaultFolderRegistryKey = "FileSystemRedirectionCustomDefaultFolders";
        /// <summary>
        /// It is a one-element string array, the form that string.Split's string-separator
        /// overloads take, for the registry value that lists custom folders separated by "|".
        /// </summary>
        public static readonly string[] FileSystemRedirectionCustomDefaultFoldersDelimiter = { "|" };
        public static readonly Utils.KnownFolder[] FileSystemRedirectionKnownFolders =
            { Utils.KnownFolder.Desktop, Utils.KnownFolder.Documents, Utils.KnownFolder.Downloads };
        /// <summary>
        /// There is one metric name for each redirection action.
        /// </summary>
        public const string FileSystemRedirectionAddDriveMetric = "FileSystemRedirection.AddDrive";
        public const string FileSystemRedirectionAddFolderMetric = "FileSystemRedirection.AddFolder";
        public const string FileSystemRedirectionDeleteMetric = "FileSystemRedirection.Delete";
        public const string FileSystemRedirectionSaveConfigurationMetric = "FileSystemRedirection.SaveConfiguration";
        public const string FileSystemRedirectionShareMetric = "FileSystemRedirection.Share";
        public const string FileSystemRedirectionUnshareMetric = "FileSystemRedirection.Unshare";
    }
}
