using System;
using System.Text.Json.Serialization;

namespace AppStream.Model
{
    /// <summary>
    /// Model class to hold the names and values of the regional setting on the remote end VM.
    /// </summary>
    public class RegionalSetting : ICloneable
    {
        /// <summary>
        /// Name of the regional setting on the remote end VM which needs to be queried.
        /// </summary>
        [JsonPropertyName("regionalSettingName")]
        public string regionalSettingName { get; set; }

        /// <summary>
        /// The value of the regional setting on the remote end VM after it has been queried.
        /// </summary>
        [JsonPropertyName("regionalSettingValue")]
        public string regionalSettingValue { get; set; }

        /// <summary>
        /// Returns a new instance with both fields copied. A null name or value stays null rather
        /// than throwing.
        /// </summary>
        public object Clone()
        {
            return new RegionalSetting
            {
                regionalSettingName = (string)regionalSettingName?.Clone(),
                regionalSettingValue = (string)regionalSettingValue?.Clone(),
            };
        }
    }
}
