/*
 * A name and value pair for a regional setting, plus the three setting name constants.
 */
namespace AppStream.Api.Model.RegionalSettings
{
    public class RegionalSetting
    {
        public string regionalSettingName;
        public string regionalSettingValue;
    }

    public class RegionalSettingName
    {
        public const string Timezone = "TIME_ZONE";
        public const string Locale = "LOCALE";
        public const string Language = "LANGUAGE";
    }
}
