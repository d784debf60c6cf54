/*
 * Describes a user's streaming session as returned by the portal: connection, storage, polling,
 * regional settings, encryption context and endpoints. ToLoggableString builds a JSON log line
 * from a deep copy. In that copy the home folder details are emptied and each known token field is
 * replaced by "<provided>", while the live object stays unchanged.
 */
using System;
using System.Collections.Generic;
using AppStream.Api.Model.RegionalSettings;
using AppStream.Api.Model.Storage;
using AppStream.Model;
using Newtonsoft.Json;
using log4net;

namespace AppStream.Api.Model
{
    public class UserSessionModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserSessionModel));
        public bool NewUserSession { get; set; }
        public ConnectionInformation ConnectionInformation { get; set; }
        /// <summary>
        /// Null unless set; ToLoggableString swaps in an empty object on its copy only.
        /// </summary>
        public S3AccessInformation HomeFolderAccessInformation { get; set; } = null;
        public int SessionRemainingTime { get; set; }
        public PollingInformation OnDemandPollingInformation { get; set; }
        public string InstanceStatus { get; set; }
        public SessionMetadata Metadata { get; set; }
        public List<UserSetting> UserSettings { get; set; }
        public string CapacityType { get; set; }
        public string PlatformType { get; set; }
        public string FleetType { get; set; }
        public bool ApplicationSettingsEnabled { get; set; }
        /// <summary>
        /// Uses AppStream.Model.RegionalSetting, not the RegionalSetting class in
        /// AppStream.Api.Model.RegionalSettings.
        /// </summary>
        public List<AppStream.Model.RegionalSetting> RegionalSettings { get; set; }
        public string QuicEndpoint { get; set; }
        public string PreferredProtocol { get; set; }
        public InboundEncryptionContext SessionEncryptionContext { get; set; }
        public InstanceDirectoryDetails InstanceDirectoryDetails { get; set; }
        public List<ExtendedDcvEndpoint> ExtendedDcvEndpoints { get; set; }
        public bool MultiSession { get; set; }
        
        public string ToLoggableString()
        {
            try
            {
                // A JSON round trip makes the deep copy, so masking the copy leaves this instance
                // untouched. This depends on every masked member surviving serialization in both
                // directions.
                var sessionClone = JsonConvert.DeserializeObject<UserSessionModel>(JsonConvert.SerializeObject(this));
                // The home folder entry is replaced by an empty object, so its bucket, prefix and
                // credentials never reach the log.
                sessionClone.HomeFolderAccessInformation = new S3AccessInformation();
                // Masking happens only for non-empty values, so a null or empty token stays as it
                // is and the log still shows whether one was sent.
                if (sessionClone.SessionEncryptionContext != null && !string.IsNullOrEmpty(sessionClone.SessionEncryptionContext.inlineKey))
                {
                    sessionClone.SessionEncryptionContext.inlineKey = "<provided>";
                }

                if (sessionClone.ConnectionInformation != null && (!string.IsNullOrEmpty(sessionClone.ConnectionInformation.DcvConnectionAuthToken)))
                {
                    sessionClone.ConnectionInformation.DcvConnectionAuthToken = "<provided>";
                }

                // Each endpoint masks two tokens on its own: GatewayAuthToken and, when attributes
                // exist, their authToken.
                if (sessionClone.ExtendedDcvEndpoints != null)
                {
                    foreach (var endpoint in sessionClone.ExtendedDcvEndpoints)
                    {
                        if (!string.IsNullOrEmpty(endpoint.GatewayAuthToken))
                        {
                            endpoint.GatewayAuthToken = "<provided>";
                        }
                        
                        if (endpoint.AdditionalEndpointAttributes != null && !string.IsNullOrEmpty(endpoint.AdditionalEndpointAttributes.authToken))
                        {
                           endpoint.AdditionalEndpointAttributes.authToken = "<provided>";                         
                        }
                    }
                }

                return JsonConvert.SerializeObject(sessionClone);
            }
            catch (Exception e)
            {
                // Any failure, such as a serialization error, is logged and the method returns "-"
                // instead of throwing.
                Log.Error($"Failed to get Loggable String", e);
            }
            return "-";
        }
    }
}
