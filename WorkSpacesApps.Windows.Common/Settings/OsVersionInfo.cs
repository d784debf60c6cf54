/*
 * Maps the platform and version numbers from Environment.OSVersion to an OsVersion value and
 * returns its name as a string. GetVersionName runs detection on the first call and caches the
 * result in a static field; later calls reuse it. Win32Windows platforms are told apart by minor
 * version, and Win32NT platforms by major version and then minor version. When detection yields
 * Unknown or throws, the raw Environment.OSVersion.VersionString is returned instead.
 */
using System;
using log4net;

namespace WorkSpacesApps.Windows.Common.Settings
{
    internal class OsVersionInfo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OsVersionInfo));

        /// <summary>
        /// The Description attributes are not read in this class; GetVersionName returns the member
        /// name, e.g. Windows81 rather than "Windows 8.1".
        /// </summary>
        public enum OsVersion
        {
            [System.ComponentModel.Description("Windows 95")]
            Windows95 = 0,
            [System.ComponentModel.Description("Windows 98")]
            Windows98,
            [System.ComponentModel.Description("Windows ME")]
            WindowsMe,
            [System.ComponentModel.Description("Windows Vista")]
            WindowsVista,
            [System.ComponentModel.Description("Windows NT 3.51")]
            WindowsNt351,
            [System.ComponentModel.Description("Windows NT 4.0")]
            WindowsNt40,
            [System.ComponentModel.Description("Windows 2000")]
            Windows2000,
            [System.ComponentModel.Description("Windows XP")]
            WindowsXp,
            [System.ComponentModel.Description("Windows 2003")] 
            Windows2003,
            [System.ComponentModel.Description("Windows 7")]
            Windows7,
            [System.ComponentModel.Description("Windows 8")]
            Windows8,
            [System.ComponentModel.Description("Windows 8.1")]
            Windows81,
            [System.ComponentModel.Description("Windows 10")]
            Windows10,
            [System.ComponentModel.Description("Unknown")]
            Unknown
        }

        private readonly OsVersion _osVersion;

        /// <summary>
        /// Set lazily by GetVersionName. An Unknown result is cached too, so detection does not run
        /// again; if detection throws, the field stays null and the next call retries.
        /// </summary>
        private static OsVersionInfo _osVersionInfo;

        private OsVersionInfo(OsVersion osVersion)
        {
            _osVersion = osVersion;
        }

        public static string GetVersionName()
        {
            try
            {
                if (_osVersionInfo == null)
                {
                    _osVersionInfo = new OsVersionInfo(DetectOsVersion());
                }

                // For Unknown, control falls through to the raw version string, so the reported
                // value still describes the OS.
                if (_osVersionInfo._osVersion != OsVersion.Unknown)
                {
                    return _osVersionInfo._osVersion.ToString();
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error while getting OS version name", e);
            }

            // Also reached after an exception has been logged.
            return Environment.OSVersion.VersionString;
        }

        private static OsVersion DetectOsVersion()
        {
            Log.Info(
                $"Detecting Client OS version. OS version string: {Environment.OSVersion.VersionString}");

            OsVersion osVersion;
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32Windows:
                    osVersion = DetectWin32WindowsOsVersion();
                    break;
                case PlatformID.Win32NT:
                    osVersion = DetectWin32NtOsVersion();
                    break;
                default:
                    osVersion = OsVersion.Unknown;
                    break;
            }

            Log.Info($"Detected Client OS version: {osVersion}");
            return osVersion;
        }

        private static OsVersion DetectWin32WindowsOsVersion()
        {
            // Only the minor version is checked here: 0, 10 and 90 map to named versions, and any
            // other value gives Unknown.
            switch (Environment.OSVersion.Version.Minor)
            {
                case 0: return OsVersion.Windows95;
                case 10: return OsVersion.Windows98;
                case 90: return OsVersion.WindowsMe;
            }

            return OsVersion.Unknown;
        }

        /// <summary>
        /// For example, version 6.1 reaches case 6 with minor 1 and gives Windows7, while 6.4 or
        /// 5.3 break out of the inner switch and end as Unknown. Major 10 returns Windows10 without
        /// looking at the minor version.
        /// </summary>
        private static OsVersion DetectWin32NtOsVersion()
        {
            int majorVersion = Environment.OSVersion.Version.Major;

            switch (majorVersion)
            {
                case 3:
                    return OsVersion.WindowsNt351;
                case 4:
                    return OsVersion.WindowsNt40;
                case 5:
                    switch (Environment.OSVersion.Version.Minor)
                    {
                        case 0: return OsVersion.Windows2000;
                        case 1: return OsVersion.WindowsXp;
                        case 2: return OsVersion.Windows2003;
                    }
                    break;
                case 6:
                    switch (Environment.OSVersion.Version.Minor)
                    {
                        case 0: return OsVersion.WindowsVista;
                        case 1: return OsVersion.Windows7;
                        case 2: return OsVersion.Windows8;
                        case 3: return OsVersion.Windows81;
                    }
                    break;
                case 10:
                    return OsVersion.Windows10;
            }

            return OsVersion.Unknown;
        }
    }
}
