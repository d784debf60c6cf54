namespace WorkSpacesApps.Windows.Common.Store
{
    /// <summary>
    /// Access to the region data stored in user preferences.
    /// </summary>
    public interface IUserPreferenceStore
    {
        /// <summary>
        /// Gets the URI path of last accessed local region bucket.
        /// </summary>
        /// <returns>URI path.</returns>
        string GetLastAccessedRegion();

        /// <summary>
        /// Gets the user preference value for a specified key from JSON file.
        /// </summary>
        /// <param name="preferenceKey">The preference key from JSON file.</param>
        /// <returns>The user preference value for a specified key.</returns>
        string GetUserPreference(string preferenceKey);
    }
}
