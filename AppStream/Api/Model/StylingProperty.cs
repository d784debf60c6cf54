/*
 * Colors for the themed UI, each mapped by JsonProperty to a camelCase JSON name such as
 * spinnerColor; values stay raw strings with no parsing or validation.
 */
using Newtonsoft.Json;

namespace AppStream.Api.Model
{
    public class StylingProperty
    {
        [JsonProperty("spinnerColor")]
        public string SpinnerColor { get; set; }

        [JsonProperty("bodyTextColor")]
        public string BodyTextColor { get; set; }

        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }

        [JsonProperty("buttonColor")]
        public string ButtonColor { get; set; }

        [JsonProperty("linkColor")]
        public string LinkColor { get; set; }
    }
}
