namespace WorkSpacesApps.Windows.Common.Utils
{
    /// <summary>
    /// Enum for result of WinVerifyTrust.
    /// </summary>
    internal enum WinVerifyTrustResult : uint
    {
        /// <summary>
        /// Backed by uint so HRESULT codes above 0x7FFFFFFF fit without sign issues. Each value
        /// must match the native code exactly. Any code not listed here casts to an unnamed value
        /// rather than failing.
        /// </summary>
        Success = 0, // ERROR_SUCCESS

        ProviderUnknown = 0x800B0001, // TRUST_E_PROVIDER_UNKNOWN
        ActionUnknown = 0x800B0002, // TRUST_E_ACTION_UNKNOWN
        SubjectFormUnknown = 0x800B0003, // TRUST_E_SUBJECT_FORM_UNKNOWN
        SubjectNotTrusted = 0x800B0004, // TRUST_E_SUBJECT_NOT_TRUSTED

        FileNotSigned = 0x800B0100, // CERT_E_NOTSIGNED
        SubjectExplicitlyDistrusted = 0x800B0111, // CERT_E_EXPLICIT_DISTRUST
        SignatureOrFileCorrupt = 0x80096010, // NTE_BAD_SIGNATURE
        SubjectCertExpired = 0x800B0101, // CERT_E_EXPIRED
        SubjectCertificateRevoked = 0x800B010C, // CERT_E_REVOKED
        UntrustedRoot = 0x800B0109, // CERT_E_UNTRUSTEDROOT
        RevocationOffline = 0x80092013, // CRYPT_E_REVOCATION_OFFLINE
        RevocationFailure = 0x80092012, // CRYPT_E_REVOCATION_CHECK_FAILED
    }
}
