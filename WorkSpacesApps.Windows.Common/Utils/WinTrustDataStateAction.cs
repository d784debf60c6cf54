/*
 * Mirrors the WINTRUST_DATA dwStateAction codes, with Ignore through AutoCacheFlush numbered 0 to
 * 4.
 */
namespace WorkSpacesApps.Windows.Common.Utils
{
    internal enum WinTrustDataStateAction : uint
    {
        Ignore,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush,
    }
}
