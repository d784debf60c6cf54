namespace AppStream.Utils
{
    /// <summary>
    /// The client OS version name; the detection is WorkSpacesApps.Windows.Common's.
    /// </summary>
    public static class OsVersionInfo
    {
        public static string GetVersionName()
        {
            // The shared library's name is returned unchanged, with no mapping here.
            return WorkSpacesApps.Windows.Common.Settings.OsVersionInfo.GetVersionName();
        }
    }
}
