namespace AppStream.Usb
{
    // Internal so that "Constants" in the viewer (which imports AppStream and AppStream.Usb) stays AppStream.Constants.
    internal static class Constants
    {
        /// <summary>
        /// These forward to AppStream.Constants so the Usb code uses the same paths.
        /// </summary>
        public static readonly string PerMachineAutoUpdaterFullPath = global::AppStream.Constants.PerMachineAutoUpdaterFullPath;

        public static readonly string PerUserAutoUpdaterFullPath = global::AppStream.Constants.PerUserAutoUpdaterFullPath;

        public static readonly string LogFileDir = global::AppStream.Constants.LogFileDir;

        /// <summary>
        /// Covers both the native and the 32-bit (WOW6432Node) uninstall keys, so a registration
        /// under either is found.
        /// </summary>
        public static readonly string[] UninstallRegistryKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
    }
}
