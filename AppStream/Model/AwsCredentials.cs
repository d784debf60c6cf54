using System;

namespace AppStream.Model
{
    /// <summary>
    /// Represents a set of AWS Credentials.
    /// </summary>
    public class AwsCredentials : ICloneable
    {
        /// <summary>
        /// Gets or sets the Credentials AccessKey.
        /// </summary>
        /// <value>The AWS access key.</value>
        public string AccessKey { get; set; }

        /// <summary>
        /// Gets or sets the Credentials SecretKey.
        /// </summary>
        /// <value>The AWS secret key.</value>
        public string SecretKey { get; set; }

        /// <summary>
        /// Gets or sets the Credentials SessionToken.
        /// </summary>
        /// <value>The AWS session token.</value>
        public string SessionToken { get; set; }

        /// <summary>
        /// Builds a new instance with each field copied. A null field stays null instead of
        /// throwing, so partially filled credentials clone safely.
        /// </summary>
        public object Clone()
        {
            return new AwsCredentials
            {
                AccessKey = (string) AccessKey?.Clone(),
                SecretKey = (string) SecretKey?.Clone(),
                SessionToken = (string) SessionToken?.Clone()
            };
        }
    }
}
