using Newtonsoft.Json;

namespace AppStream.Model
{
    /// <summary>
    /// User Settings to be persisted in and fetched from s3 bucket.
    /// </summary>
    public class UserSettingsData
    {
        /// <summary>
        /// Microphone status in a user session.
        /// </summary>
        [JsonProperty]
        public string MicrophoneStatus { get; set; } = "False";

        /// <summary>
        /// Desktop webcam device status in a user session.
        /// </summary>
        [JsonProperty]
        public string WebcamStatus { get; set; } = "False";

        /// <summary>
        /// Desktop webcam device name in a user session.
        /// </summary>
        [JsonProperty]
        public string LastAccessedWebcamName { get; set; } = string.Empty;

        /// <summary>
        /// Streaming mode preferred in display settings.
        /// </summary>
        [JsonProperty]
        public string DisplayStreamingMode { get; set; } = string.Empty;

        /// <summary>
        /// Streaming resolution preferred in display settings.
        /// </summary>
        [JsonProperty]
        public string DisplayResolution { get; set; } = "Adaptive";
        /// <summary>
        /// Remember user's media settings state.
        /// </summary>
        [JsonProperty]
        public string RememberMediaSettings { get; set; } = "False";

        /// <summary>
        /// Persisted setting would have either "ENABLED" or "DISABLED" value
        /// </summary>
        [JsonProperty]
        public string EnableTimezoneRedirection { get; set; } = "";
    }
}
