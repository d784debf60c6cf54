/*
 * Request body for SetPersistedRegionalSettings, holding the settings list.
 */
using System.Collections.Generic;

namespace AppStream.Api.Model.RegionalSettings
{
    public class RegionalSettingsRequest
    {
        public List<RegionalSetting> regionalSettings { get; set; }
    }
}
