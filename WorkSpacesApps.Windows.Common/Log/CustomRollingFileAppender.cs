using System;
using System.Threading;
using System.Threading.Tasks;
using WorkSpacesApps.Windows.Common.Api;
using WorkSpacesApps.Windows.Common.Settings;
using WorkSpacesApps.Windows.Common.Utils;
using log4net;
using log4net.Appender;
using Model = WorkSpacesApps.Windows.Common.Model;
using Store = WorkSpacesApps.Windows.Common.Store;
namespace WorkSpacesApps.Windows.Common.Log
{
    /// <summary>
    /// Appender class that uploads previously active log to the cloud
    /// </summary>
    public class CustomRollingFileAppender : RollingFileAppender
    {
        /// <summary>
        /// The logging implementation
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(CustomRollingFileAppender));

        /// <summary>
        /// Log File Handler Instance
        /// </summary>
        private IAppStreamLogFileHandler? appStreamLogFileHandler = null;

        /// <summary>
        /// Upload type
        /// </summary>
        private Model.UploadType _uploadType;

        /// <summary>
        /// Requesting process context.
        /// Set from log4net config via &lt;context value="PerUser"/&gt; or &lt;context value="PerMachine"/&gt;.
        /// Defaults to PerUser.
        /// </summary>
        private SettingsProvider.Context _context = SettingsProvider.Context.PerUser;
        
        /// <summary>
        /// Upload type property
        /// </summary>
        public string UploadType
        {
            // Parsing is case-sensitive. An unparseable value leaves the upload type at the enum's
            // default, because TryParse assigns the default on failure.
            get
            {
                return _uploadType.ToString();
            }
            set
            {
                _ = Enum.TryParse(value, out _uploadType);
            }
        }

        /// <summary>
        /// Requesting process context. Supported values: "PerUser" or "PerMachine".
        /// Defaults to "PerUser".
        /// </summary>
        public string Context
        {
            get { return _context.ToString(); }
            set
            {
                // IsDefined rejects numeric strings such as "5", which TryParse would otherwise
                // accept as an undefined enum value.
                if (Enum.TryParse<SettingsProvider.Context>(value, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(SettingsProvider.Context), parsed))
                {
                    _context = parsed;
                }
                else
                {
                    _log.Warn($"Unrecognized context value '{value}', keeping default {_context}");
                }
            }
        }

        /// <inheritdoc />
        public override void ActivateOptions()
        {
            base.ActivateOptions();
            _log.Info($"Appender context configured: {_context}");
        }

        /// <summary>
        /// Adjust options to use custom settings
        /// </summary>
        protected override void AdjustFileBeforeAppend()
        {
            // The file name is captured before the base call, because the base call may switch to
            // a new file when it rolls.
            var previousLog = File;
            base.AdjustFileBeforeAppend();
            // Only a change of file name hands the previous file off for upload. A roll that keeps
            // the same name does not trigger an upload.
            if (File != previousLog)
            {
                if (appStreamLogFileHandler == null)
                {
                    // The handler is built lazily on the first switch, so it uses the context set
                    // from configuration. Its constructor also creates the archive folders and
                    // runs the retention sweep.
                    var settingsProvider = new SettingsProvider(_context);
                    var clientInsightsApiClient = new ClientInsightsApiClient(settingsProvider.ClientInsightsApiEndpoint);
                    var s3Uploader = new S3Uploader();

                    // Resolve client identity to match the active upload context.
                    Store.IClientIdProvider clientIdProvider = (_context == SettingsProvider.Context.PerMachine)
                        ? new Store.SettingsProviderClientIdProvider(settingsProvider)
                        : new Store.UserProfileClientIdDiscovery();

                    // PerMachine reads the client ID from settings. Any other context discovers it
                    // from the user profile.
                    appStreamLogFileHandler = new AppStreamLogFileHandler(clientInsightsApiClient, settingsProvider, clientIdProvider, s3Uploader);
                }
                // Intentional fire-and-forget to avoid blocking the logging thread during upload 
                // and archive. Results are reported via AppStreamLogFileHandler with logs.
                _ = Task.Run(() =>
                {
                    // Fire and forget without await as we can let this continue on its own
                    appStreamLogFileHandler.UploadAndArchiveFile(previousLog, _uploadType, CancellationToken.None);
                });
                
            }
        }
    }
}
