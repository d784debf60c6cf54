/*
 * A theme footer link; the attributes map the JSON names footerLinkURL and displayName.
 */
using Newtonsoft.Json;

namespace AppStream.Api.Model
{
    public class FooterLink
    {
        [JsonProperty("footerLinkURL")]
        public string Url { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }
}
