/*
 * Reads, writes and removes the client's settings under the current user's
 * SOFTWARE\Amazon\AppStream Client registry key. It also reads the matching key under the local
 * machine hive and sets a DisplayIcon value under the current user's Uninstall\AppStreamClient
 * key. All registry access goes through an injected IAppStreamRegistry, and the executable path
 * comes from an injected delegate; the internal constructor lets both be substituted. Public
 * methods build on two private helpers: one walks SOFTWARE, Amazon and AppStream Client under the
 * current user, creating missing levels, and the other only opens them under the local machine.
 * Four of the public methods log failures and rethrow them.
 */
using System;
using log4net;
using Microsoft.Win32;
using AppStream.Infrastructure;
using AppStream.Utils;

namespace AppStream
{
    public class AppStreamClientRegistryManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamClientRegistryManager));

        private readonly IAppStreamRegistry _registry;
        /// <summary>
        /// Supplies the DisplayIcon value; it is invoked on each SetDisplayIconRegistryValue call,
        /// not at construction.
        /// </summary>
        private readonly Func<string> _getAppStreamClientExePath;

        /// <summary>
        /// Uses the real registry wrapper and the utility that locates the client executable.
        /// </summary>
        public AppStreamClientRegistryManager()
            : this(new AppStreamRegistry(), AppStreamUtils.GetAppStreamClientExePath)
        {
        }

        /// <summary>
        /// Both dependencies are required; a null for either throws ArgumentNullException here
        /// rather than on first use.
        /// </summary>
        internal AppStreamClientRegistryManager(IAppStreamRegistry registry, Func<string> getAppStreamClientExePath)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _getAppStreamClientExePath = getAppStreamClientExePath ?? throw new ArgumentNullException(nameof(getAppStreamClientExePath));
        }

        /// <summary>
        /// Creates SOFTWARE\Amazon\AppStream Client under the current user when it is missing, then
        /// returns the RegistryKey obtained through DetachRegistryKey before the wrapper's using
        /// block disposes the wrapper.
        /// </summary>
        public RegistryKey OpenOrCreateAppStreamClientSubkey()
        {
            using (var key = OpenOrCreateAppStreamClientRegistryKey())
            {
                return key.DetachRegistryKey();
            }
        }

        /// <summary>
        /// Returns null when any level of the local machine path is absent, because the helper
        /// returns null instead of throwing; no keys are created.
        /// </summary>
        public RegistryKey OpenAppStreamClientLocalMachineSubkey()
        {
            using (var key = OpenAppStreamClientLocalMachineRegistryKey())
            {
                return key?.DetachRegistryKey();
            }
        }

        public void CleanupAppStreamClientRegistry()
        {
            try
            {
                // Each level is opened writable and the chain short-circuits: a missing SOFTWARE
                // or Amazon key leaves every later key null, and the using statements accept null.
                using (var softwareRegKey = _registry.OpenCurrentUserSubKey("SOFTWARE", true))
                using (var amazonRegKey = softwareRegKey?.OpenSubKey("Amazon", true))
                using (var appStreamClientRegKey = amazonRegKey?.OpenSubKey("AppStream Client", true))
                {
                    if (appStreamClientRegKey != null)
                    {
                        // The tree is deleted through its parent, so any values and nested subkeys
                        // under AppStream Client are removed with it.
                        amazonRegKey.DeleteSubKeyTree("AppStream Client");
                        Log.Info("Registry key SOFTWARE/Amazon/AppStream Client was removed successfully");
                    }
                    else
                    {
                        Log.Info("No registry key found at SOFTWARE/Amazon/AppStream Client");
                    }

                    // Also reached when SOFTWARE itself could not be opened, because the Amazon
                    // key is then null as well.
                    if (amazonRegKey == null)
                    {
                        Log.Info("No registry key found at SOFTWARE/Amazon");
                        return;
                    }

                    //Remove Amazon Subkey if it has no sub keys
                    if (amazonRegKey.SubKeyCount < 1)
                    {
                        // SubKeyCount ignores values, so Amazon values alone do not keep the key.
                        // Example: an Amazon key whose only subkey was AppStream Client is
                        // removed; one with another sibling subkey stays.
                        softwareRegKey.DeleteSubKeyTree("Amazon");
                        Log.Info("Registry key Amazon was removed successfully");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while cleaning up AppStream registry keys", ex);
                // A bare throw rethrows the original exception with its stack trace after logging,
                // so callers still see the failure.
                throw;
            }
        }

        public void AddSubKey(string subKeyName, string subKeyValue)
        {
            try
            {
                using (var appStreamClientRegKey = OpenOrCreateAppStreamClientRegistryKey())
                {
                    Log.Info($"Adding sub key into AppStream registry. Key: {subKeyName} Value: {subKeyValue}");
                    // The key is created if missing, so this works on a fresh profile; SetValue
                    // writes a string value named subKeyName, replacing any existing one.
                    appStreamClientRegKey.SetValue(subKeyName, subKeyValue);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while adding sub key into AppStream registry", ex);
                throw;
            }
        }

        public string GetSubKeyValue(string subKeyName)
        {
            try
            {
                // Reading also creates the AppStream Client key path when it is absent, so this
                // lookup can write to the registry.
                using (var appStreamClientRegKey = OpenOrCreateAppStreamClientRegistryKey())
                {
                    // Returns null when the named value does not exist; non-string values come
                    // back through ToString.
                    return appStreamClientRegKey?.GetValue(subKeyName)?.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while reading sub key value for {subKeyName} from AppStream registry", ex);
                throw;
            }
        }

        public string GetHklmSubKeyValue(string subKeyName)
        {
            try
            {
                // Unlike GetSubKeyValue this never creates anything; a missing local machine key
                // yields null.
                using (var appStreamClientHklmRegKey = OpenAppStreamClientLocalMachineRegistryKey())
                {
                    return appStreamClientHklmRegKey?.GetValue(subKeyName)?.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while reading sub key value for {subKeyName} from AppStream HKLM registry",ex);
                throw;
            }
        }

        public void SetDisplayIconRegistryValue()
        {
            // CreateSubKey opens each level when it exists and creates it otherwise, so repeated
            // calls just overwrite DisplayIcon.
            using (var appRegKey = _registry.OpenCurrentUserBaseKey())
            using (var uninstallRegKey = appRegKey?.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", RegistryKeyPermissionCheck.ReadWriteSubTree))
            using (var appstreamClientRegKey = uninstallRegKey?.CreateSubKey("AppStreamClient", RegistryKeyPermissionCheck.Default))
            {
                appstreamClientRegKey?.SetValue(@"DisplayIcon" , _getAppStreamClientExePath());
                Log.Info(@"Successfully set DisplayIcon registry value under key  SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AppStreamClient");
            }
        }

        /// <summary>
        /// Open AppStream Client subkey under Current User registry
        /// </summary>
        /// <returns>
        /// AppStream Client subkey
        /// </returns>
        /// <exception cref="System.InvalidOperationException">Thrown when AppStream Client subkey cannot be opened or created</exception>
        private IAppStreamRegistryKey OpenOrCreateAppStreamClientRegistryKey()
        {
            using var softwareRegKey = _registry.OpenCurrentUserSubKey("SOFTWARE", true);
            // Opens first and creates only when opening fails; if SOFTWARE could not be opened,
            // both branches yield null and the throw below fires.
            var amazonRegKey = softwareRegKey?.OpenSubKey("Amazon", true) ?? softwareRegKey?.CreateSubKey("Amazon", RegistryKeyPermissionCheck.Default);
            // Amazon is disposed on return, while the AppStream Client key opened from it is
            // handed back to the caller.
            using (amazonRegKey)
            {
                var appStreamClientRegKey = amazonRegKey?.OpenSubKey("AppStream Client", true) ?? amazonRegKey?.CreateSubKey("AppStream Client", RegistryKeyPermissionCheck.Default);
                if (appStreamClientRegKey == null)
                {
                    throw new InvalidOperationException($@"Unable to open or create AppStream Client registry subkey. softwareSubkey={softwareRegKey?.Name}  amazonSubkey={amazonRegKey?.Name}");
                }

                return appStreamClientRegKey;
            }
        }

        /// <summary>
        /// Open AppStream Client subkey under Local Machine registry
        /// </summary>
        /// <returns>
        /// AppStream Client subkey, or null when it cannot be opened
        /// </returns>
        private IAppStreamRegistryKey OpenAppStreamClientLocalMachineRegistryKey()
        {
            // Local machine keys are opened read-only; nothing here writes or creates keys.
            using var softwareRegKey = _registry.OpenLocalMachineSubKey("SOFTWARE");
            using var amazonRegKey = softwareRegKey?.OpenSubKey("Amazon", false);
            var appStreamClientRegKey = amazonRegKey?.OpenSubKey("AppStream Client", false);
            if (appStreamClientRegKey == null)
            {
                // Only a warning is logged; the null result passes through to callers in this
                // class as a missing value.
                Log.Warn($@"Unable to open AppStream Client registry subkey. softwareSubkey={softwareRegKey?.Name}  amazonSubkey={amazonRegKey?.Name}");
            }
            return appStreamClientRegKey;
        }
    }
}
