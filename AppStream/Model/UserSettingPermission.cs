namespace AppStream.Model
{
    /// <summary>
    /// Contains all the possible user setting permissions which can be applied on a user setting.
    /// </summary>
    public class UserSettingPermission
    {
        /// <summary>
        /// String values stored in user settings such as EnableTimezoneRedirection.
        /// </summary>
        public const string Enabled = "ENABLED";
        public const string Disabled = "DISABLED";
    }
}
