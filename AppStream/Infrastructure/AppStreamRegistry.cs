/*
 * Exposes the Windows registry through IAppStreamRegistry, handing out IAppStreamRegistryKey
 * wrappers for keys under the current-user and local-machine hives. Every open or create call
 * passes through Wrap, so a missing key comes back as null rather than as a wrapper around null. A
 * wrapper owns its RegistryKey until Dispose or DetachRegistryKey releases it.
 */
using Microsoft.Win32;

namespace AppStream.Infrastructure
{
    internal sealed class AppStreamRegistry : IAppStreamRegistry
    {
        public IAppStreamRegistryKey OpenCurrentUserSubKey(string path, bool writable)
            => AppStreamRegistryKey.Wrap(Microsoft.Win32.Registry.CurrentUser?.OpenSubKey(path, writable));

        /// <summary>
        /// Opens read-only, because the single-argument OpenSubKey is used.
        /// </summary>
        public IAppStreamRegistryKey OpenLocalMachineSubKey(string path)
            => AppStreamRegistryKey.Wrap(Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(path));

        public IAppStreamRegistryKey OpenCurrentUserBaseKey()
            => AppStreamRegistryKey.Wrap(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default));

        private sealed class AppStreamRegistryKey : IAppStreamRegistryKey
        {
            private RegistryKey _registryKey;

            private AppStreamRegistryKey(RegistryKey registryKey)
            {
                _registryKey = registryKey;
            }

            public string Name => _registryKey.Name;

            public int SubKeyCount => _registryKey.SubKeyCount;

            /// <summary>
            /// Turning a null key into a null wrapper lets callers test the result for null exactly
            /// as they would a raw RegistryKey.
            /// </summary>
            public static IAppStreamRegistryKey Wrap(RegistryKey registryKey)
                => registryKey != null ? new AppStreamRegistryKey(registryKey) : null;

            public IAppStreamRegistryKey OpenSubKey(string name, bool writable = false)
                => Wrap(_registryKey.OpenSubKey(name, writable));

            public IAppStreamRegistryKey CreateSubKey(
                string name,
                RegistryKeyPermissionCheck permissionCheck = RegistryKeyPermissionCheck.Default)
                => Wrap(_registryKey.CreateSubKey(name, permissionCheck));

            public void DeleteSubKeyTree(string name)
            {
                _registryKey.DeleteSubKeyTree(name);
            }

            public object GetValue(string name)
            {
                return _registryKey.GetValue(name);
            }

            public void SetValue(string name, object value)
            {
                _registryKey.SetValue(name, value);
            }

            /// <summary>
            /// Transfers ownership of the raw key to the caller: the field is cleared, so a later
            /// Dispose on this wrapper leaves the returned key open, and any other member then
            /// throws NullReferenceException.
            /// </summary>
            public RegistryKey DetachRegistryKey()
            {
                RegistryKey key = _registryKey;
                _registryKey = null;
                return key;
            }

            public void Dispose()
            {
                // Clearing the field after disposing makes a second Dispose call do nothing.
                _registryKey?.Dispose();
                _registryKey = null;
            }
        }
    }
}
