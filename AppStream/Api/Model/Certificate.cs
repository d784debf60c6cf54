/*
 * Request and response shapes for obtaining a user logon certificate. The certificate and its
 * private key arrive as EncryptedObject pairs of blob and key. The result carries a status of
 * ISSUED or PENDING plus retryTimeInSeconds.
 */
namespace AppStream.Api.Model
{
    public class CertificateInfo
    {
        public EncryptedObject Certificate { get; set; }
        public EncryptedObject PrivateKey { get; set; }
        public string CertificateArn { get; set; }
        public long CertificateExpiryEpochMilli { get; set; }
    }

    public class EncryptedObject
    {
        public string blob { get; set; }
        public string key { get; set; }
    }

    public class GetCertificateRequest
    {
        public OutboundEncryptionContext encryptionContext { get; set; }
        public string resourceArn { get; set; }
    }

    public class GetUserLogonCertificateResult
    {
        public CertificateInfo certificateInfo { get; set; }
        public int retryTimeInSeconds { get; set; }
        public CertificateStatus status { get; set; }
    }

    public enum CertificateStatus
    {
        ISSUED,
        PENDING
    }
}
