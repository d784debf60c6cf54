namespace WorkSpacesApps.Windows.Common.Store
{
    using System;
    using System.IO;
    using System.Linq;
    using WorkSpacesApps.Windows.Common.Settings;

    /// <summary>
    /// Finds the viewer's per-user files for a process that may run as another account (the service runs as SYSTEM):
    /// the current user's file, else the newest one across the user profiles.
    /// </summary>
    internal static class UserProfileFiles
    {
        /// <summary>
        /// Empty when the account has no such folder. RelativeToLocalAppData relies on that.
        /// </summary>
        internal static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Profiles folder, e.g. C:\Users (the parent of the Public profile).
        internal static readonly string ProfilesRoot = Path.GetDirectoryName(Environment.GetEnvironmentVariable("PUBLIC") ?? string.Empty);

        // The per-user SettingsProvider files, relative to LocalApplicationData (<profile>\AppData\Local).
        private static readonly SettingsProvider PerUserSettings = new SettingsProvider(SettingsProvider.Context.PerUser);

        /// <summary>
        /// Static initializers run in textual order, so LocalAppData and PerUserSettings are
        /// already set here.
        /// </summary>
        internal static readonly string ClientIdFile = RelativeToLocalAppData(PerUserSettings.ClientIdFilePath);

        internal static readonly string UserPreferenceFile = RelativeToLocalAppData(PerUserSettings.UserPreferenceFilePath);

        // Where the account has no LocalApplicationData folder, the SettingsProvider paths are already relative.
        private static string RelativeToLocalAppData(string path) => LocalAppData.Length == 0 ? path : Path.GetRelativePath(LocalAppData, path);

        /// <summary>
        /// Returns the current user's file if it exists, else the newest one at the same place in the profiles under the root, else null.
        /// </summary>
        internal static string Find(string relativeFile, string localAppData, string profilesRoot)
        {
            var currentUserFile = Path.Combine(localAppData, relativeFile);
            if (File.Exists(currentUserFile))
            {
                return currentUserFile;
            }

            // An unset PUBLIC leaves no root to search.
            if (string.IsNullOrEmpty(profilesRoot) || !Directory.Exists(profilesRoot))
            {
                return null;
            }

            // Every folder under the root counts as a profile, Public and Default included. For
            // example, <root>\a\AppData\Local\<relativeFile> beats <root>\b\... if it was written
            // later. Ties keep directory order, because OrderByDescending is stable.
            return Directory.GetDirectories(profilesRoot)
                .Select(profile => new FileInfo(Path.Combine(profile, "AppData", "Local", relativeFile)))
                .Where(file => file.Exists)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
        }
    }
}
