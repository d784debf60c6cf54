using System;
using System.Text.Json.Serialization;

namespace AppStream.Model
{
    /// <summary>
    /// Represents access information for applying for OAuth2 storage tokens
    /// </summary>
    public class OAuth2StorageAccess : ICloneable
    {
        /// <summary>
        /// User's Google Drive or OneDrive login access token
        /// </summary>
        [JsonPropertyName("accessToken")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Expiration time to incoming access token
        /// </summary>
        [JsonPropertyName("expirationTimestampInMillis")]
        public long ExpirationTimestampInMillis { get; set; }

        /// <summary>
        /// OAuth2 storage type for the provided access token
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// The expiration is a long and is copied by value. Null token or type stays null.
        /// </summary>
        public object Clone()
        {
            return new OAuth2StorageAccess
            {
                AccessToken = (string)AccessToken?.Clone(),
                ExpirationTimestampInMillis = ExpirationTimestampInMillis,
                Type = (string) Type?.Clone()
            };
        }
    }

    /// <summary>
    /// All available types of OAuth2 storages supported by AppStream which can be attached to a session
    /// </summary>
    public class OAuth2StorageTypes
    {
        /// <summary>
        /// Values expected in OAuth2StorageAccess.Type. Type is a plain string that is not checked
        /// against these, so the exact spelling matters.
        /// </summary>
        public const string GoogleDrive = "GOOGLE_DRIVE";
        public const string OneDrive = "ONE_DRIVE";
    }
}
