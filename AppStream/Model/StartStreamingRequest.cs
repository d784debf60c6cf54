using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using log4net;
using AppStream.Api.Model;
using Newtonsoft.Json;

namespace AppStream.Model
{
    /// <summary>
    /// Contains required information when handling streaming events.
    /// </summary>
    public class StartStreamingRequest : ICloneable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(StartStreamingRequest));

        /// <summary>
        /// Gets or sets the gateway endpoint.
        /// </summary>
        /// <value>The gateway endpoint.</value>
        [JsonPropertyName("gatewayEndpoint")]
        public string GatewayEndpoint { get; set; }

        /// <summary>
        /// Gets or sets whether or not is an App Stream Image Builder session.
        /// </summary>
        /// <value>True or false.</value>
        [JsonPropertyName("isImageBuilder")]
        public bool IsImageBuilder { get; set; }

        /// <summary>
        /// Gets or sets whether or not is an App Stream AppBlock Builder session.
        /// </summary>
        /// <value>True or false.</value>
        [JsonPropertyName("isAppBlockBuilder")]
        public bool IsAppBlockBuilder { get; set; }

        /// <summary>
        /// Gets or sets whether or not is an OnDemand fleet session.
        /// </summary>
        /// <value>True or false.</value>
        [JsonPropertyName("isOnDemand")]
        public bool IsOnDemand { get; set; }

        /// <summary>
        /// Gets or sets whether or not is a domain joined fleet.
        /// </summary>
        /// <value>True or false.</value>
        [JsonPropertyName("isDomainJoined")]
        public bool IsDomainJoined { get; set; }

        /// <summary>
        /// Gets or sets weather or not the stream is multi-session.
        /// </summary>
        /// <value>True or false.</value>
        [JsonPropertyName("isMultiSession")]
        public bool IsMultiSession { get; set; }

        /// <summary>
        /// Gets or sets the app id.
        /// </summary>
        /// <value>Application ID to connect to</value>
        [JsonPropertyName("appId")]
        [JsonProperty("appId")]
        public string ApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the app stream launch click epoch.
        /// </summary>
        /// <value>App launch click timestamp epoch time (in Utc)</value>
        [JsonPropertyName("appLaunchClickTimeInUtc")]
        [JsonProperty("appLaunchClickTimeInUtc")]
        public double? ApplicationClickTimeInUtc { get; set; }

        /// <summary>
        /// Gets or sets the session context.
        /// </summary>
        /// <value>Session context for on-demand fleets</value>
        [JsonPropertyName("sessionContext")]
        public string SessionContext { get; set; }


        /// <summary>
        /// Gets or sets the ApiEndpoint.
        /// </summary>
        /// <value>The API endpoint.</value>
        [JsonPropertyName("apiEndpoint")]
        public string ApiEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the UserName.
        /// </summary>
        /// <value>The user name.</value>
        [JsonPropertyName("userName")]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the DcvVersion.
        /// </summary>
        /// <value>The DCV version.</value>
        [JsonPropertyName("dcvVersion")]
        public string DcvVersion { get; set; }

        /// <summary>
        /// Gets/Sets the S3 storage access information necessary to access a
        /// user's persistent user storage.
        /// </summary>
        /// <value>The S3 access information.</value>
        [JsonPropertyName("s3StorageAccessInformation")]
        public S3StorageAccessInformation S3StorageAccessInformation { get; set; }

        /// <summary>
        /// Gets/Sets the OAuth2 access information which can be used to apply for storage tokens.
        /// </summary>
        /// <value>The OAuth2 access information.</value>
        [JsonPropertyName("oAuth2StorageAccessInformation")]
        public List<OAuth2StorageAccess> OAuth2StorageAccessInformation { get; set; }

        /// <summary>
        /// Gets or sets the ReconnectEndpoint.
        /// </summary>
        /// <value>The gateway reconnect endpoint.</value>
        [JsonPropertyName("reconnectEndpoint")]
        public string ReconnectEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the application settings persistence to S3 featur flag.
        /// </summary>
        /// <value>IsApplicationSettingsPersistenceEnabled.</value>
        [JsonPropertyName("isApplicationSettingsPersistenceEnabled")]
        public bool IsApplicationSettingsPersistenceEnabled { get; set; }

        /// <summary>
        /// Gets or sets the lifecycle hooks feature flag.
        /// </summary>
        /// <value>IsLifecycleHookEnabled.</value>
        [JsonPropertyName("isLifecycleHookEnabled")]
        public bool IsLifecycleHookEnabled { get; set; }

        /// <summary>
        /// Time remaining for this session in Seconds.
        /// </summary>
        /// <value>SessionRemainingTimeInSeconds.</value>
        [JsonPropertyName("sessionRemainingTimeInSeconds")]
        public long SessionRemainingTimeInSeconds { get; set; }

        /// <summary>
        /// Gets or sets the structure containing action for which user setting is read.
        /// </summary>
        /// <value>UserSettings sent by the Desktop API.</value>
        [JsonPropertyName("userSettings")]
        public List<UserSetting> UserSettings { get; set; }

        /// <summary>
        /// Gets or sets the AuthHealthCheckTimerIntervalInMillis.
        /// </summary>
        /// <value>The timer interval of health checks for auth tokens</value>
        [JsonPropertyName("authHealthCheckTimerIntervalInMillis")]
        public int AuthHealthCheckTimerIntervalInMillis { get; set; }

        /// <summary>
        /// Gets or sets the SessionId.
        /// </summary>
        /// <value>SessionId for user's current session</value>
        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; }

        /// <summary>
        /// Gets or sets the region.
        /// </summary>
        /// <value>The region to connect to.</value>
        [JsonPropertyName("region")]
        public string Region { get; set; }

        /// <summary>
        ///Gets or Sets the Supported Regional settings names and their properties.
        ///Regional setting values need to be populated in advance when protocol signaling has completed.
        ///Supported regional setting names will come either as a parameter in FS APIs or with the 
        ///<see cref="StreamingEvent"/> for SD streams. Protocol will populate values & send it to client.
        /// </summary>
        /// <value>Supported regional settings with their values.</value>
        [JsonPropertyName("regionalSettings")]
        public List<RegionalSetting> RegionalSettings { get; set; }

        /// <summary>
        /// Gets or sets the user pool info.
        /// </summary>
        /// <value>Includes all necessary info for refreshing tokens</value>
        [JsonPropertyName("userPoolInfo")]
        public UserPoolInfo UserPoolInfo { get; set; }

        /// <summary>
        /// Gets or sets the PhotonAgentVersion.
        /// </summary>
        /// <value>Parsed StreamInfo.<see cref="StreamInfo">StreamInfo</see>
        /// that protocol provides.
        /// </value>
        [JsonPropertyName("photonAgentVersion")]
        public string PhotonAgentVersion { get; set; }

        /// <summary>
        /// Gets or sets the CSRFToken
        /// </summary>
        /// <value>SEP CSRF token issued after streamingGateway.StartStreaming().
        /// </value>
        [JsonPropertyName("csrfToken")]
        public CSRFToken CSRFToken { get; set; }

        /// <summary>
        /// Gets or sets the optional client platform type, valid values are 
        /// 'IOS', 'WEBSITE', 'MAC', 'LINUX' and 'ANDROID'.
        /// </summary>
        /// <value>The current platform type.</value>
        [JsonPropertyName("platformType")]
        public string PlatformType { get; set; }

        /// <summary>
        /// Gets or sets the user provided transport type for a launching session, valid values
        /// ENUMs in TransportType.cs. Choice is one out of DCV TCP, DCV WebRTC, AandQ WebRTC.
        /// </summary>
        /// <value>The launching session's transport type.</value>
        [JsonPropertyName("transportType")]
        public string TransportType { get; set; }

        /// <summary>
        /// Gets or sets the optional Quic Endpoint used for failover when UDP is blocked in the network.
        /// The value is in the form of host:port e.g abc.com:443
        /// This endpoint may use TLS certificates not trusted by the client,
        /// so QUIC authentication will use a nonce echoed between TCP and UDP for security.
        /// </summary>
        [JsonPropertyName("quicEndpoint")]
        public string QuicEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the optional atlas endpoints. Valid connections are
        /// auto, tcp, quic, webrtc, websocket. If the connection is auto, each of these specific
        /// transport types will be used in order. The default value is auto.
        /// </summary>
        [JsonPropertyName("extendedDcvEndpoints")]
        public List<ExtendedDcvEndpoint> ExtendedDcvEndpoints { get; set; }

        /// <summary>
        /// Gets or sets the optional flag to use multidocker probe, which has the AS1 client
        /// attempt to connect to each of the multidocker endpoints, and use the first one we connect to.
        /// </summary>
        [JsonPropertyName("useProbe")]
        public bool UseProbe { get; set; }
        /// <summary>
        /// Gets or sets the optional flag to use extended endpoints as specified in extended endpoints field.
        /// </summary>
        [JsonPropertyName("useExtendedEndpoints")]
        public bool UseExtendedEndpoints { get; set; }

        /// <summary>
        /// Gets or sets the optional timeout parameter for the probe, if not specified in multidocker
        /// the timeout is randomly configured between 1000 and 3000 ms
        /// </summary>
        [JsonPropertyName("nativeClientProbeTimeout")]
        public int NativeClientProbeTimeout { get; set; }

        /// <summary>
        /// Copies every property, so a property added to the class must also be added here or
        /// clones will lose it. The lists are new instances but share their elements, so changing
        /// an OAuth2StorageAccess, UserSetting, RegionalSetting or ExtendedDcvEndpoint through a
        /// clone also changes the original. Strings are shared as well. S3StorageAccessInformation,
        /// UserPoolInfo and CSRFToken go through their own Clone methods, so the depth of those
        /// copies depends on those types.
        /// </summary>
        public object Clone()
        {
            return new StartStreamingRequest
            {
                GatewayEndpoint = (string) GatewayEndpoint?.Clone(),
                IsImageBuilder = IsImageBuilder,
                IsAppBlockBuilder = IsAppBlockBuilder,
                IsOnDemand = IsOnDemand,
                IsDomainJoined = IsDomainJoined,
                IsMultiSession = IsMultiSession,
                IsLifecycleHookEnabled = IsLifecycleHookEnabled,
                ApplicationId = (string) ApplicationId?.Clone(),
                ApplicationClickTimeInUtc = ApplicationClickTimeInUtc,
                SessionContext = (string) SessionContext?.Clone(),
                ApiEndpoint = (string) ApiEndpoint?.Clone(),
                UserName = (string) UserName?.Clone(),
                DcvVersion = (string) DcvVersion?.Clone(),
                S3StorageAccessInformation = (S3StorageAccessInformation) this.S3StorageAccessInformation?.Clone(),
                ReconnectEndpoint = (string) ReconnectEndpoint?.Clone(),
                OAuth2StorageAccessInformation = OAuth2StorageAccessInformation?.ToList(),
                IsApplicationSettingsPersistenceEnabled = IsApplicationSettingsPersistenceEnabled,
                SessionRemainingTimeInSeconds = SessionRemainingTimeInSeconds,
                UserSettings = this.UserSettings?.ToList(),
                AuthHealthCheckTimerIntervalInMillis = AuthHealthCheckTimerIntervalInMillis,
                SessionId = (string) SessionId?.Clone(),
                Region = (string) Region?.Clone(), //This clone may not be necessary, since it is a string
                RegionalSettings = this.RegionalSettings?.ToList(),
                UserPoolInfo = (UserPoolInfo) this.UserPoolInfo?.Clone(),
                PhotonAgentVersion = (string) PhotonAgentVersion?.Clone(),
                CSRFToken = (CSRFToken) this.CSRFToken?.Clone(),
                PlatformType = (string) PlatformType?.Clone(),
                QuicEndpoint = (string) QuicEndpoint?.Clone(),
                TransportType = (string) TransportType?.Clone(),
                ExtendedDcvEndpoints = ExtendedDcvEndpoints?.ToList(),
                UseProbe = UseProbe,
                UseExtendedEndpoints = UseExtendedEndpoints,
                NativeClientProbeTimeout = NativeClientProbeTimeout
            };
        }

        /// <summary>
        /// Gets a redacted string suitable for logging.
        /// </summary>
        public string ToLoggableString()
        {
            // The copy is made by a JSON round trip rather than Clone, because Clone shares list
            // elements. Blanking endpoint tokens on a Clone would also blank them on the live
            // request. Any new property holding a credential, token or endpoint must be cleared
            // below as well. This method never throws.
            try
            {
                // Do a deep copy and clear sensitive fields
                StartStreamingRequest loggableStartStreamingRequest = JsonConvert.DeserializeObject<StartStreamingRequest>(JsonConvert.SerializeObject(this));
                // Storage access is dropped whole, as an empty list and an empty S3 object. The
                // log shows that the fields exist but shows none of their values.
                loggableStartStreamingRequest.OAuth2StorageAccessInformation = new List<OAuth2StorageAccess>();
                loggableStartStreamingRequest.S3StorageAccessInformation = new S3StorageAccessInformation();
                // Blanked unconditionally, so a null gateway endpoint is also logged as an empty
                // string.
                loggableStartStreamingRequest.GatewayEndpoint = "";

                // Only a user name that is present is blanked. A null one stays null, so the log
                // still shows that it was absent.
                if (loggableStartStreamingRequest.UserName != null)
                {
                    loggableStartStreamingRequest.UserName = "";
                }
                if (loggableStartStreamingRequest.UserPoolInfo != null)
                {
                    // The whole pool info is replaced, since it carries everything needed to
                    // refresh tokens.
                    loggableStartStreamingRequest.UserPoolInfo = new UserPoolInfo();
                }
                if (loggableStartStreamingRequest.CSRFToken != null)
                {
                    // Only the token value is cleared. The rest of the token object is still
                    // logged.
                    loggableStartStreamingRequest.CSRFToken.TokenValue = "";
                }

                if (loggableStartStreamingRequest.ExtendedDcvEndpoints != null)
                {
                    // Null entries are skipped. Each remaining endpoint loses both its gateway
                    // token and the token in its additional attributes.
                    foreach (var endpoint in loggableStartStreamingRequest.ExtendedDcvEndpoints)
                    {
                        if (endpoint != null)
                        {
                            endpoint.GatewayAuthToken = "";
                            if(endpoint.AdditionalEndpointAttributes != null)
                            {
                                endpoint.AdditionalEndpointAttributes.authToken = "";
                            }
                        }
                    }
                }

                // Blanked only when present, so a null reconnect endpoint stays null.
                if (loggableStartStreamingRequest.ReconnectEndpoint != null)
                {
                    loggableStartStreamingRequest.ReconnectEndpoint = string.Empty;
                }

                // Newtonsoft takes key names from JsonProperty where it is present (appId,
                // appLaunchClickTimeInUtc) and from the C# property names elsewhere. The
                // JsonPropertyName attributes affect only System.Text.Json, not this output.
                return JsonConvert.SerializeObject(loggableStartStreamingRequest);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to get Loggable String", ex);
                // Returns an empty string rather than null, so the result can go straight into a
                // log message.
                return "";
            }
        }
    }
}
