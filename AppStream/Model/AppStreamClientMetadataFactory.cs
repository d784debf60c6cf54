using log4net;
using Photon.DataChannel.Messages;

namespace AppStream.Model
{
    /// <summary>
    /// Process-wide session state held in static members and read by the metrics handler and the
    /// streaming modules.
    /// </summary>
    public static class AppStreamClientMetadataFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamClientMetadataFactory));

        private static StartStreamingRequest _startStreamingRequest;
        private static UserSettings.UserSettings _userSettings;
        private static GetSupportedRegionalSettingsMessage _getSupportedRegionalSettingsMessage;

        /// <summary>
        /// Set this flag to true per new user session, should be set only if the streaming gateway's authentication allows for session sharing, else 
        /// every new tab that gets opened for a Desktop session will try to create a new user session with the client information
        /// </summary>
        public static bool NewUserSession = false;

        /// <summary>
        /// Whether the client has successfully connected to the streaming instance
        /// </summary>
        public static bool ConnectedOnce = false;

        /// <summary>
        /// If the user session corresponding to this client has been authenticated with streaming gateway
        /// </summary>
        public static bool SignedIn = false;

        /// <summary>
        /// If the session corresponding to this client is a Desktop session
        /// </summary>
        public static bool DesktopViewEnabled = false;

        /// <summary>
        /// If the session corresponding to this client is an Elastic Fleet session
        /// </summary>
        public static bool IsElasticFleet = false;

        /// <summary>
        /// Source ARN for the launched application for telemetry (Elastic Fleet)
        /// </summary>
        public static string LaunchedAppSourceArn = null;

        /// <summary>
        /// AWS account id for a given session, if applicable
        /// </summary>
        public static string AwsAccountId = null;

        /// <summary>
        /// Name of the stack associated with an AWS account id for a given session, if applicable
        /// </summary>
        public static string StackName = null;

        /// <summary>
        /// Transport type for a given session
        /// </summary>
        public static string TransportType = null;

        /// <summary>
        /// Bool flag for monitoring when client launch events are triggered
        /// </summary>
        public static bool LaunchEventTriggered = false;

        /// <summary>
        /// Populated startStreamingRequest used by the streaming client modules
        /// </summary>
        public static StartStreamingRequest StartStreamingRequest
        {
            get
            {
                // Reading before a request is set throws NotInitializedException. CanReconnect
                // reads the backing field instead, so it never throws.
                if (_startStreamingRequest == null)
                {
                    throw new NotInitializedException("The client has not been initialized yet");
                }

                return _startStreamingRequest;
            }
            set
            {
                // UserSettings is rebuilt from every new request and cleared when the request is
                // cleared, so the two always describe the same session.
                _startStreamingRequest = value;
                if (value == null)
                {
                    _userSettings = null;
                    return;
                }

                // The builder flags are passed along with the raw settings list.
                _userSettings = new UserSettings.UserSettings(value.UserSettings,
                                                              value.IsImageBuilder,
                                                              value.IsAppBlockBuilder);
            }
        }

        /// <summary>
        /// Populated startCatalogRequest used by the streaming client modules
        /// </summary>
        public static StartCatalogRequest StartCatalogRequest { get; set; }

        /// <summary>
        /// If the current session can be reconnected or re-minted: builder sessions reload their reconnect endpoint,
        /// native-catalog sessions launch again through the app launcher
        /// </summary>
        public static bool CanReconnect => _startStreamingRequest?.IsImageBuilder == true
                                           || _startStreamingRequest?.IsAppBlockBuilder == true
                                           || StartCatalogRequest != null;

        /// <summary>
        /// User settings for User Session
        /// </summary>
        public static UserSettings.UserSettings UserSettings
        {
            get
            {
                if (_userSettings == null)
                {
                    // Throws until a non-null StartStreamingRequest has been assigned.
                    throw new NotInitializedException("UserSettings has not been initialized yet");
                }

                return _userSettings;
            }
        }

        /// <summary>
        /// Supported Regional setting names and values during the connection time with client region by active directory.
        /// </summary>
        public static GetSupportedRegionalSettingsMessage GetSupportedRegionalSettingsMessage
        {
            get
            {
                // Unlike the other getters, this one logs an error and returns null instead of
                // throwing, so callers must handle null.
                if (_getSupportedRegionalSettingsMessage == null)
                {
                    Log.Error("GetSupportedRegionalSettingsMessage has not been initialized yet");
                    return null;
                }

                return _getSupportedRegionalSettingsMessage;
            }
            set { _getSupportedRegionalSettingsMessage = value; }
        }
    }
}
