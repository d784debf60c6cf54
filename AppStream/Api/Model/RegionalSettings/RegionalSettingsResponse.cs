/*
 * Response model for SetPersistedRegionalSettings, with no members.
 */
namespace AppStream.Api.Model.RegionalSettings
{
    public class RegionalSettingsResponse
    { }
}
