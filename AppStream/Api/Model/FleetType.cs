/*
 * Fleet kinds as named values; UserSessionModel holds FleetType as a string, not as this enum.
 */
namespace AppStream.Api.Model
{
    public enum FleetType
    {
        INSTANT_ON,
        ON_DEMAND,
        AMETHYST,
        ELASTIC
    }
}
