/*
 * Enumerations for known folders and for integer-typed options, flags and state values. Several
 * enums declare int as their base type and give fixed values, so their numbers stay the same if
 * members are reordered.
 */
using System;
using System.IO;

namespace AppStream.Utils
{
    /// <summary>
    /// There are no explicit values here, so Contacts is 0 and Videos is 10.
    /// </summary>
    public enum KnownFolder
    {
        Contacts,
        Desktop,
        Documents,
        Downloads,
        Favorites,
        Links,
        Music,
        Pictures,
        SavedGames,
        SavedSearches,
        Videos
    }

    internal enum UiChoice : int
    {
        All = 1,
        NoUI = 2,
        NoBad = 3,
        NoGood = 4
    }

    /// <summary>
    /// Members are distinct bits that combine with |; for example, RevocationCheckChain | Safer
    /// gives 0x140.
    /// </summary>
    [Flags]
    internal enum TrustProviderFlags : int
    {
        UseIE4Trust = 1,
        NoIE4Chain = 2,
        NoPolicyUsage = 4,
        RevocationCheckNone = 0x10,
        RevocationCheckEndCert = 0x20,
        RevocationCheckChain = 0x40,
        RecovationCheckChainExcludeRoot = 0x80,
        Safer = 0x100,
        HashOnly = 0x200,
        UseDefaultOSVerCheck = 0x400,
        LifetimeSigning = 0x800
    }

    /// <summary>
    /// None is 0, the value a zero-initialized field of this type holds.
    /// </summary>
    [Flags]
    internal enum RevocationCheckFlags : int
    {
        None = 0,
        WholeChain = 1
    }

    internal enum AllocMethod : int
    {
        HGlobal,
        CoTaskMem
    }

    /// <summary>
    /// Only File is numbered explicitly, and the rest count up from it, so Catalog is 2 and Cert is
    /// 5.
    /// </summary>
    internal enum UnionChoice : int
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Cert
    }

    /// <summary>
    /// With no access modifier, this enum is internal.
    /// </summary>
    enum UIContext : int
    {
        Execute,
        Install
    }


    /// <summary>
    /// Various flags to control what actions the TrustSign
    /// function will do if a certificate chains to a root that's
    /// a legal root.
    /// </summary>
    internal enum StateAction : int
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }
}
