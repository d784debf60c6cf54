using System;
using System.Text.Json.Serialization;

namespace AppStream.Model
{
    /// <summary>
    /// Represents information necessary to access a user's persistent user
    /// storage via S3.
    /// </summary>
    public class S3StorageAccessInformation : ICloneable
    {
        /// <summary>
        /// Gets or sets the Bucket name.
        /// </summary>
        /// <value>The name of the S3 bucket.</value>
        [JsonPropertyName("bucket")]
        public string Bucket { get; set; }

        /// <summary>
        /// Gets or sets the Prefix.
        /// </summary>
        /// <value>The key prefix for the S3 bucket</value>
        [JsonPropertyName("prefix")]
        public string Prefix { get; set; }

        /// <summary>
        /// Gets or sets the AwsCredentials.
        /// </summary>
        /// <value>The AWS Credentials for the bucket.</value>
        [JsonPropertyName("credentials")]
        public AwsCredentials Credentials { get; set; }

        /// <summary>
        /// Gets or sets the Expiration.
        /// </summary>
        /// <value>The expiration time for the AWS Credentials.</value>
        [JsonPropertyName("expiration")]
        public long Expiration { get; set; }

        /// <summary>
        /// Strings are immutable and string.Clone returns the same instance, so only Credentials
        /// gets a distinct copy, through its own Clone. ToLoggableString replaces this whole object
        /// with an empty instance, which logs null fields and an Expiration of 0.
        /// </summary>
        public object Clone()
        {
            return new S3StorageAccessInformation
            {
                Bucket = (string) Bucket?.Clone(),
                Prefix = (string) Prefix?.Clone(),
                Credentials = (AwsCredentials) Credentials?.Clone(),
                Expiration = Expiration
            };
        }
    }
}
