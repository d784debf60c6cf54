/*
 * Two public string fields, Location and LocationType, with no behavior.
 */
namespace AppStream.Api.Model
{
    public class LocationDetails
    {
        public string Location;
        public string LocationType;
    }
}
