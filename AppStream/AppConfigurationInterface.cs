/*
 * Internal contracts for reading and writing app settings per user and per machine, and for
 * opening a disposable machine subkey. Also a key-value store for file-system redirection
 * preferences, and an enum that tells drives from folders.
 */
namespace AppStream
{
    interface IAppConfigurationKey : System.IDisposable
    {
        string GetValue(string name);
    }

    interface IAppConfigurationStore
    {
        void SetCurrentUserValue(string name, string value);
        string GetCurrentUserValue(string name);
        string GetLocalMachineValue(string name);
        IAppConfigurationKey OpenLocalMachineSubkey();
        string GetLastAccessedRegion();
        bool IsUsbDriverUptoDate();
    }

    interface IFileSystemRedirectionPreferenceStore
    {
        bool Contains(string preferenceKey);
        string Get(string preferenceKey);
        void Put(string preferenceKey, string preferenceValue);
    }

    public enum RedirectedDriveType
    {
        Drive,
        Folder
    }
}
