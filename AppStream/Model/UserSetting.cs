using System;
using System.Text.Json.Serialization;

namespace AppStream.Model
{
    /// <summary>
    /// Contains properties of user setting controlled by the client to enable or disable a specific
    /// action during a session.
    /// </summary>
    public class UserSetting : ICloneable
    {
        /// <summary>
        /// Gets or sets the Action.
        /// The ENABLED or DISABLED permissions are controlled for the actions specified in <see cref="UserSettingAction"/>.
        /// sent by the client.
        /// </summary>
        /// <value>Action sent by the Desktop API.</value>
        [JsonPropertyName("action")]
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets the Permission.
        /// Possible values are specified in <see cref="UserSettingPermission"/>.
        /// </summary>
        /// <value>Permission sent by the Desktop API.</value>
        [JsonPropertyName("permission")]
        public string Permission { get; set; }

        /// <summary>
        /// Gets or sets the MaximumTextLength.
        /// </summary>
        /// <value>MaximumTextLength sent by the Desktop API.</value>
        [JsonPropertyName("maximumTextLength")]
        public int MaximumTextLength { get; set; }

        /// <summary>
        /// Strings are immutable, so the copy does not share mutable state with this instance even
        /// though string.Clone returns the same reference. Null Action or Permission stays null
        /// through the ?. operator, and MaximumTextLength is copied by value.
        /// </summary>
        public object Clone()
        {
            return new UserSetting
            {
                Action = (string)Action?.Clone(),
                Permission = (string)Permission?.Clone(),
                MaximumTextLength = MaximumTextLength
            };
        }
    }
}
