/*
 * Holds one catalog entry from the portal's catalog route: a fleet's name and type, its
 * applications, and flags for several fleet features.
 */
#nullable disable
using System.Collections.Generic;

namespace AppStream.Api.Model
{
    public class CatalogModel
    {
        public List<Application> Applications { get; set; }
        public string FleetName { get; set; }
        public string FleetType { get; set; }
        public bool DynamicApplicationCatalogEnabled { get; set; }
        public bool LifecycleHooksEnabled { get; set; }
        public bool DesktopViewEnabled { get; set; }
    }
}
