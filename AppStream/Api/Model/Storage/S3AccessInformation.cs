/*
 * A bucket, a key prefix and temporary credentials for home folder access.
 */
namespace AppStream.Api.Model.Storage
{
    public class S3AccessInformation
    {
        public string BucketName { get; set; }
        public string KeyPrefix { get; set; }
        public TemporaryAWSCredentialModel Credentials { get; set; }
    }
}
