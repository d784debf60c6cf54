/*
 * Mirrors the WINTRUST_DATA dwUIChoice codes, numbered from 1, so None is 2.
 */
namespace WorkSpacesApps.Windows.Common.Utils
{
    internal enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None,
        NoBad,
        NoGood,
    }
}
