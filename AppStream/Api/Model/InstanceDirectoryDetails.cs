/*
 * Directory data attached to a session: the directory ARN, the certificate authority ARN, and a
 * certificate authority status with three values.
 */
namespace AppStream.Api.Model
{
    public class InstanceDirectoryDetails
    {
        public string directoryArn { get; set; }
        public CertificateAuthorityStatus status { get; set; }
        public string certificateAuthorityArn { get; set; }
    }

    public enum CertificateAuthorityStatus
    {
        ENABLED,
        ENABLED_NO_DIRECTORY_LOGIN_FALLBACK,
        DISABLED
    }
}
