using System;
using log4net;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace AppStream.Model
{
    /// <summary>
    /// Contains required information when handling Start Catalog events.
    /// </summary>
    public class StartCatalogRequest
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(StartCatalogRequest));

        /// <summary>
        /// Gets or sets the FleetName.
        /// </summary>
        /// <value>The fleet name.</value>
        [JsonPropertyName("fleetName")]
        public string FleetName { get; set; }

        /// <summary>
        /// Gets or sets the ApiEndpoint.
        /// </summary>
        /// <value>The API endpoint.</value>
        [JsonPropertyName("apiEndpoint")]
        public string ApiEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the CSRFToken.
        /// </summary>
        /// <value>The CSRF token.</value>
        [JsonPropertyName("csrfToken")]
        public CSRFToken CSRFToken { get; set; }

        /// <summary>
        /// Gets or sets the user pool info.
        /// </summary>
        /// <value>Includes all necessary info for refreshing tokens</value>
        [JsonPropertyName("userPoolInfo")]
        public UserPoolInfo UserPoolInfo { get; set; }

        /// <summary>
        /// Gets or sets the UserName.
        /// </summary>
        /// <value>The user name.</value>
        [JsonPropertyName("userName")]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the AuthHealthCheckTimerIntervalInMillis.
        /// </summary>
        /// <value>The timer interval of health checks for auth tokens</value>
        [JsonPropertyName("authHealthCheckTimerIntervalInMillis")]
        public int AuthHealthCheckTimerIntervalInMillis { get; set; }

        /// <summary>
        /// Gets or sets the region.
        /// </summary>
        /// <value>The region to connect to.</value>
        [JsonPropertyName("region")]
        public string Region { get; set; }

        /// <summary>
        /// Gets or sets the app id.
        /// </summary>
        /// <value>Application ID to connect to</value>
        [JsonPropertyName("appId")]
        public string AppId { get; set; }

        /// <summary>
        /// Gets or sets the session context.
        /// </summary>
        /// <value>Session context for on-demand fleets</value>
        [JsonPropertyName("sessionContext")]
        public string SessionContext { get; set; }

        /// <summary>
        /// If the endpoints in the extendedDcvEndpoints should be sent to the Native client's probe for choosing a
        /// suitable endpoint for initiating DCV session. If set to false, the Native client uses dcvEndpoint as the DCV Gateway endpoint.
        /// </summary>
        [JsonPropertyName("useProbe")]
        public bool UseProbe { get; set; }

        /// <summary>
        /// Indicates if AS2 should use the extended endpoints provided by the extendedDcvEndpoints.
        /// </summary>
        [JsonPropertyName("useExtendedEndpoints")]
        public bool UseExtendedEndpoints { get; set; }

        /// <summary>
        /// Timeout value for the local DCV probe.
        /// </summary>
        [JsonPropertyName("nativeClientProbeTimeout")]
        public int NativeClientProbeTimeout { get; set; }

        /// <summary>
        /// Gets a redacted string suitable for logging.
        /// </summary>
        public string ToLoggableString()
        {
            try
            {
                // MemberwiseClone is shallow. Nulling fields below changes only the copy's
                // references, so the original request keeps its token, pool info and user name.
                StartCatalogRequest loggableCatalogRequest = (StartCatalogRequest) MemberwiseClone();
                loggableCatalogRequest.CSRFToken = null;
                loggableCatalogRequest.UserPoolInfo = null;
                loggableCatalogRequest.UserName = null;
                // Newtonsoft ignores the System.Text.Json attributes, so the log shows C# names
                // such as "FleetName" rather than "fleetName". The nulled fields appear as null.
                return JsonConvert.SerializeObject(loggableCatalogRequest);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, so no request field reaches the log on
                // failure. The caller receives "-".
                Log.Error("Failed to get Loggable String: " + ex.GetType().Name);
                return "-";
            }
        }
    }
}
