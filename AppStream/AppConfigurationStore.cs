/*
 * Implements the configuration store over the registry: per-user values are written and read
 * through the registry manager's subkey methods, machine values through its HKLM read, and the
 * opened machine subkey is wrapped so callers read plain strings and dispose it. Region and USB
 * driver state come from the user preference store and USB setup instead.
 */
using Microsoft.Win32;

namespace AppStream;

internal sealed class AppConfigurationStore : IAppConfigurationStore
{
    private readonly AppStreamClientRegistryManager _registryManager = new AppStreamClientRegistryManager();

    public void SetCurrentUserValue(string name, string value)
    {
        _registryManager.AddSubKey(name, value);
    }

    public string GetCurrentUserValue(string name)
    {
        return _registryManager.GetSubKeyValue(name);
    }

    public string GetLocalMachineValue(string name)
    {
        return _registryManager.GetHklmSubKeyValue(name);
    }

    public IAppConfigurationKey OpenLocalMachineSubkey()
    {
        return new AppConfigurationKey(_registryManager.OpenAppStreamClientLocalMachineSubkey());
    }

    public string GetLastAccessedRegion()
    {
        return UserPreferenceStore.Instance.Get(Constants.LastAccessedRegion);
    }

    public bool IsUsbDriverUptoDate()
    {
        return Usb.UsbDriverSetup.IsUsbDriverUptoDate();
    }

    private sealed class AppConfigurationKey : IAppConfigurationKey
    {
        private readonly RegistryKey _registryKey;

        public AppConfigurationKey(RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }

        /// <summary>
        /// Yields null when the subkey did not open or the value is absent, otherwise the value's
        /// ToString text.
        /// </summary>
        public string GetValue(string name) => _registryKey?.GetValue(name)?.ToString();

        /// <summary>
        /// Disposing also tolerates a subkey that never opened.
        /// </summary>
        public void Dispose() => _registryKey?.Dispose();
    }
}
