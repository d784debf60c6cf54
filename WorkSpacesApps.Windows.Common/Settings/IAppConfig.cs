namespace WorkSpacesApps.Windows.Common.Settings
{
    /// <summary>
    /// Settings interface for settings in Configuration file.
    /// </summary>
    public interface IAppConfig
    {
        /// <summary>
        /// Gets version number of the product.
        /// </summary>
        string ProductVersion { get; }

        /// <summary>
        /// Gets a value indicating context of install i.e. All users or Current user.
        /// </summary>
        bool IsAllUserContext { get; }
    }
}
