namespace ViewerApp
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Reads and writes an INI file through the Win32 profile functions. Section and key names are
    /// lowercased on both paths, so reads and writes hit the same entries.
    /// </summary>
    internal class IniManager
    {
        private string path;
        /// <summary>
        /// Size of the read buffer in characters, which is 65536. A longer value comes back cut to
        /// fit.
        /// </summary>
        private const int sizeLimit = 2 * 32768;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string Section, string Key, string Value, string FilePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

        public IniManager(string filePath)
        {
            this.path = filePath;
        }
        
        public string Read(string section, string key)
        {
            StringBuilder sb = new StringBuilder(sizeLimit);
            // A missing key or file yields the empty default, so callers cannot tell absent from
            // empty.
            GetPrivateProfileString(section.ToLower(), key.ToLower(), "", sb, sizeLimit, this.path);
            return sb.ToString();
        }

        public void Write(string section, string key, string value)
        {
            WritePrivateProfileString(section.ToLower(), key.ToLower(), value, path);
        }
    }

    /// <summary>
    /// Registry manager for settings
    /// </summary>
    internal class RegistryManager : ISettingSaver
    {
        /// <summary>
        /// Default key: Software\Nice\DCV
        /// </summary>
        private const string DEFAULTKEY = @"Software\Nice\DCV";
        /// <summary>
        /// Get full key: DEFAULTKEY\subkey
        /// </summary>
        private string GetFullKey(params string[] subkey)
        {
            // With subkey {"A","B"} this gives Software\Nice\DCV\A\B.
            return string.Join(@"\", DEFAULTKEY, string.Join(@"\", subkey));
        }

        private Logger logger = new Logger("");

        /// <summary>
        /// Save the specified value inside the registry
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public void Save(string name, object value, params string[] subkey)
        {
            string key = GetFullKey(subkey);
            // CreateSubKey opens the key, or creates the whole path under HKEY_CURRENT_USER, so
            // saving works the first time.
            using (Microsoft.Win32.RegistryKey regK = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
            {
                try
                {
                    // Every value is stored as REG_SZ through ToString, so Load reads it back as a
                    // string. A null value fails here and is logged like any other failure.
                    regK.SetValue(name, value.ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Unable to save {0}.", name);
                }
            }
        }

        /// <summary>
        /// Saves the specified value inside the registry
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public void SaveList(string name, string[] value, params string[] subkey)
        {
            string key = GetFullKey(subkey);
            using (Microsoft.Win32.RegistryKey regK = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
            {
                try
                {
                    // Stored as REG_MULTI_SZ, which LoadList reads back as string[].
                    regK.SetValue(name, value, Microsoft.Win32.RegistryValueKind.MultiString);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Unable to save {0}.", name);
                }
            }
        }

        /// <summary>
        /// Load the specified setting as string
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="subkey">The subkey.</param>
        /// <returns>The value</returns>
        public string Load(string name, params string[] subkey)
        {
            string key = GetFullKey(subkey);
            string res = null;
            using (Microsoft.Win32.RegistryKey regK = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
            {
                // A missing key gives null. A value of another kind, such as REG_DWORD, also gives
                // null through the as cast.
                res = regK?.GetValue(name) as string;
            }
            return res;
        }
        
        /// <summary>
        /// Load the specified setting as string[]
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="subkey">The subkey.</param>
        /// <returns>The list of saved values or null</returns>
        public string[] LoadList(string name, params string[] subkey)
        {
            string key = GetFullKey(subkey);
            string[] res = null;
            using (Microsoft.Win32.RegistryKey regK = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
            {
                // A missing key, or a value that is not a multi-string, gives null.
                res = regK?.GetValue(name) as string[];
            }
            return res;
        }
    }
    
}
