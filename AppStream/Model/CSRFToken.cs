using System;
using System.Text.Json.Serialization;

namespace AppStream.Model
{
    /// <summary>
    /// Represents a CSRF token
    /// </summary>
    public class CSRFToken : ICloneable
    {
        /// <summary>
        /// The name of the CSRF token
        /// </summary>
        [JsonPropertyName("tokenName")]
        public string TokenName { get; set; }

        /// <summary>
        /// The value of the CSRF token
        /// </summary>
        [JsonPropertyName("tokenValue")]
        public string TokenValue { get; set; }


        /// <summary>
        /// Builds a new token object. Null name or value stays null because of the null-conditional
        /// Clone calls.
        /// </summary>
        public object Clone()
        {
            return new CSRFToken
                {TokenName = (string) TokenName?.Clone(), TokenValue = (string) TokenValue?.Clone()};
        }
    }
}
