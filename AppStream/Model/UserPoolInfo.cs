using System;
using System.Text.Json.Serialization;

namespace AppStream.Model
{
    /// <summary>
    /// Represents information necessary to refresh user tokens
    /// </summary>
    public class UserPoolInfo : ICloneable
    {
        /// <summary>
        /// Current logged-in user name
        /// </summary>
        [JsonPropertyName("username")]
        public string Username { get; set; }

        /// <summary>
        /// The userpool id for the user
        /// </summary>
        [JsonPropertyName("userPoolId")]
        public string UserPoolId { get; set; }

        /// <summary>
        /// The client id which is in userpool
        /// </summary>
        [JsonPropertyName("clientId")]
        public string ClientId { get; set; }

        /// <summary>
        /// The refresh token that can be used to refresh user tokens
        /// </summary>
        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Copies all four fields, the refresh token included, so the clone holds the same refresh
        /// token. Null fields stay null.
        /// </summary>
        public object Clone()
        {
            return new UserPoolInfo
            {
                Username = (string) Username?.Clone(),
                UserPoolId = (string) UserPoolId?.Clone(),
                ClientId = (string) ClientId?.Clone(),
                RefreshToken = (string) RefreshToken?.Clone(),
            };
        }
    }
}
