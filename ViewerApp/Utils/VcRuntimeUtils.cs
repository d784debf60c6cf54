using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using Microsoft.Win32;

namespace ViewerApp.Utils
{
    internal static class VcRuntimeUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VcRuntimeUtils));

        private const string VisualStudioWin64Path = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio";
        private const string VisualStudioWin32Path = @"SOFTWARE\Microsoft\VisualStudio";

        private const string VcRuntimeX86SubKey = @"VC\Runtimes\x86";
        private const string VcRuntimeX64SubKey = @"VC\Runtimes\x64";

        private const string VcRedistX86SubKey = @"VC\VCRedist\x86";
        private const string VcRedistX64SubKey = @"VC\VCRedist\x64";

        /// <summary>
        /// Returns the highest runtime version found. It returns null when nothing is found,
        /// because Max over an empty list of Version gives null, and also on any error.
        /// </summary>
        public static Version FindLatestInstalledVersion()
        {
            try
            {
                // An IntPtr size of 8 bytes means a 64-bit process. That choice decides the root
                // path and the x64 or x86 subkeys.
                bool is64BitProcess = IntPtr.Size == 8;
                string path = is64BitProcess ? VisualStudioWin64Path : VisualStudioWin32Path;
                List<Version> allVersions = new List<Version>();
                Log.Info("Find VC runtime versions from: " + path);
                using (RegistryKey visualStudioKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    allVersions.AddRange(FindInstalledVersions(visualStudioKey, is64BitProcess));
                }

                return allVersions.Max();
            }
            catch (Exception exception)
            {
                Log.Error("Error while getting VC Runtime version", exception);
            }
            
            return null;
        }
        
        private static List<Version> FindInstalledVersions(RegistryKey vcVersionRegistryKey, bool is64BitProcess)
        {
            List<Version> allVersions = new List<Version>();
            
            if (vcVersionRegistryKey?.GetSubKeyNames() == null)
            {
                return allVersions;    
            }

            string vcRuntimeSubKey = is64BitProcess ? VcRuntimeX64SubKey : VcRuntimeX86SubKey;
            string vcRedistSubKey = is64BitProcess ? VcRedistX64SubKey : VcRedistX86SubKey;

            foreach (string subKeyName in vcVersionRegistryKey.GetSubKeyNames())
            {
                try
                {
                    // Subkey names such as "14.0" parse to 14.0 with '.' as the separator in any
                    // locale. Non-numeric names are skipped.
                    if (!double.TryParse(subKeyName, NumberStyles.Float, CultureInfo.InvariantCulture, out double version))
                    {
                        continue;
                    }   

                    // Versions below 11 keep their data under VCRedist, later ones under Runtimes.
                    // For example, "10.0" reads 10.0\VC\VCRedist\x64, and "14.0" reads
                    // 14.0\VC\Runtimes\x64.
                    string subKeyName64 = version < 11 ? vcRedistSubKey : vcRuntimeSubKey; 
                    Log.Info("Find VC runtime version from: " + subKeyName + @"\" + subKeyName64);

                    using (RegistryKey versionKey = vcVersionRegistryKey.OpenSubKey(subKeyName))
                    using (RegistryKey vc64DirKey = versionKey?.OpenSubKey(subKeyName64))
                    {
                        Version installedVersion = FindVersion(vc64DirKey, version);
                        if (installedVersion != null)
                        {
                            allVersions.Add(installedVersion);   
                        }        
                    }
                }
                catch (Exception exception)
                {
                    // A failure is caught per subkey, so one bad entry does not drop the versions
                    // already found.
                    Log.Error("Error while getting VC Runtime version", exception);
                }   
            }

            return allVersions;
        }
        
        private static Version FindVersion(RegistryKey vcRuntimeRegistryKey, double versionNumber)
        {
            if (vcRuntimeRegistryKey == null) return null;

            try
            {
                // The value names differ by era in the same way as the subkey paths.
                string majorRegistrySubKey = versionNumber < 11 ? "MajorVersion" : "Major";
                string minorRegistrySubKey = versionNumber < 11 ? "MinorVersion" : "Minor";

                // Convert.ToInt32 turns a missing value (null) into 0, so an absent Major gives a
                // version of 0.x.
                int majorVersion = Convert.ToInt32(vcRuntimeRegistryKey.GetValue(majorRegistrySubKey));
                int minorVersion = Convert.ToInt32(vcRuntimeRegistryKey.GetValue(minorRegistrySubKey));

                return new Version(majorVersion, minorVersion);
            }
            catch (Exception exception)
            {
                Log.Error("Error while getting VC Runtime version", exception);
                return null;
            }
        }
    }
}
