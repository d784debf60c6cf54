namespace WorkSpacesApps.Windows.Common.Store
{
    /// <summary>
    /// Reads the viewer's user preferences (the last accessed region) from the user profiles, for a process that runs as another account.
    /// </summary>
    public class UserProfileRegionDiscovery : IUserPreferenceStore
    {
        private readonly string _localAppData;

        private readonly string _profilesRoot;

        public UserProfileRegionDiscovery()
            : this(UserProfileFiles.LocalAppData, UserProfileFiles.ProfilesRoot)
        {
        }

        internal UserProfileRegionDiscovery(string localAppData, string profilesRoot)
        {
            _localAppData = localAppData;
            _profilesRoot = profilesRoot;
        }

        /// <inheritdoc />
        public string GetLastAccessedRegion()
        {
            return GetUserPreference(UserPreferenceStore.LastAccessedRegionKey);
        }

        /// <inheritdoc />
        public string GetUserPreference(string preferenceKey)
        {
            // The search runs on every call, so the newest profile file at that moment wins. A
            // null result makes the store return null.
            var preferenceFile = UserProfileFiles.Find(UserProfileFiles.UserPreferenceFile, _localAppData, _profilesRoot);
            return new UserPreferenceStore(preferenceFile).GetUserPreference(preferenceKey);
        }
    }
}
