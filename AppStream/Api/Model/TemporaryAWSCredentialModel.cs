/*
 * Temporary credentials with an expiration timestamp; UserSessionModel.ToLoggableString blanks the
 * home folder copy before logging.
 */
namespace AppStream.Api.Model
{
    public class TemporaryAWSCredentialModel
    {
        public long ExpirationTimestamp { get; set; }
        public string SecretAccessKey { get; set; }
        public string AccessKeyId { get; set; }
        public string SessionToken { get; set; }
    }
}
