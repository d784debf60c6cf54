/*
 * Mirrors WINTRUST_DATA dwUIContext, where Execute is 0 and Install is 1.
 */
namespace WorkSpacesApps.Windows.Common.Utils
{
    internal enum WinTrustDataUIContext : uint
    {
        Execute,
        Install,
    }
}
