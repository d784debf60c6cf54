namespace WorkSpacesApps.Windows.Common.Store
{
    /// <summary>
    /// Provides client ID from disk.
    /// </summary>
    public interface IClientIdProvider
    {
        /// <summary>
        /// Gets client id.
        /// </summary>
        /// <returns>Client identifier.</returns>
        string GetClientId();
    }
}
