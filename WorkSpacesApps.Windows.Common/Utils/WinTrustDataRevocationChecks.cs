/*
 * Mirrors WINTRUST_DATA fdwRevocationChecks, where None is 0 and WholeChain is 1.
 */
namespace WorkSpacesApps.Windows.Common.Utils
{
    internal enum WinTrustDataRevocationChecks : uint
    {
        None,
        WholeChain,
    }
}
