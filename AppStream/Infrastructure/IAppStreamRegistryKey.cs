/*
 * Wraps one registry key with navigation, creation, deletion and value access, and can hand back
 * the underlying RegistryKey. Because it is IDisposable, whoever receives an opened or created key
 * is expected to dispose it.
 */
using Microsoft.Win32;
using System;

namespace AppStream.Infrastructure
{
    internal interface IAppStreamRegistryKey : IDisposable
    {
        string Name { get; }

        int SubKeyCount { get; }

        IAppStreamRegistryKey OpenSubKey(string name, bool writable = false);

        IAppStreamRegistryKey CreateSubKey(
            string name,
            RegistryKeyPermissionCheck permissionCheck = RegistryKeyPermissionCheck.Default);

        void DeleteSubKeyTree(string name);

        object GetValue(string name);

        void SetValue(string name, object value);

        /// <summary>
        /// Yields the raw Microsoft.Win32 RegistryKey for APIs that need that type.
        /// </summary>
        RegistryKey DetachRegistryKey();
    }
}
