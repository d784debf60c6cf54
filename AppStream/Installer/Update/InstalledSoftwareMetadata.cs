/*
 * Holds one installed program's registry key name, display name, version and uninstall command.
 * The constructor sets them once as read-only values, and the getters return them unchanged.
 */
namespace AppStream.Installer.Update
{
    /// <summary>
    /// The values of one installed program's key under the Windows uninstall registry keys.
    /// </summary>
    public class InstalledSoftwareMetadata
    {
        private readonly string _keyName;
        private readonly string _displayName;
        private readonly string _displayVersion;
        private readonly string _uninstallString;

        /// <summary>
        /// Values are stored as given without checks, so a null argument stays null.
        /// </summary>
        public InstalledSoftwareMetadata(string keyName, string displayName, string displayVersion, string uninstallString)
        {
            _keyName = keyName;
            _displayName = displayName;
            _displayVersion = displayVersion;
            _uninstallString = uninstallString;
        }

        public string GetDisplayName()
        {
            return _displayName;
        }

        public string GetDisplayVersion()
        {
            return _displayVersion;
        }

        public string GetUninstallString()
        {
            return _uninstallString;
        }
    }
}
