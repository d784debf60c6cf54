/*
 * Deserialization target for JSON whose presignedUploadParams object carries an upload url and a
 * map of form fields, mapped through the JsonProperty names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WorkSpacesApps.Windows.Common.Model
{
    public class S3PresignedPostResponse
    {
        [JsonProperty("presignedUploadParams")]
        public PresignedUploadParams presignedUploadParams { get; set; }

        public class PresignedUploadParams
        {
            [JsonProperty("url")]
            public string url { get; set; }

            [JsonProperty("fields")]
            public Dictionary<string, string> fields { get; set; }
        }
    }
}
