/*
 * Mirrors the WINTRUST_DATA dwUnionChoice codes, numbered from 1, which name the kind of subject
 * to check.
 */
namespace WorkSpacesApps.Windows.Common.Utils
{
    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Certificate,
    }
}
