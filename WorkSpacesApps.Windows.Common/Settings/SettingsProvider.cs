/*
 * Supplies file-system locations, endpoint strings and registry-backed settings, with paths chosen
 * by whether the instance is per user or per machine. The constructor fixes the base data, client
 * id and preference file paths from the Context, and the log, metrics and crash dump folders are
 * derived from the base path on each access. ReadCidFromFile reads the client id from a small
 * file. IsDiagnosticInfoCollectionAllowed reads a flag from the HKLM or HKCU AppStream Client key
 * and defaults to false.
 */
using System;
using System.IO;
using log4net;
using Microsoft.Win32;

namespace WorkSpacesApps.Windows.Common.Settings
{
    public class SettingsProvider : ISettingsProvider
    {
        public enum Context
        {
            PerMachine,
            PerUser
        }

        /// <summary>
        /// A client id file shorter than 9 or longer than 50 bytes is not read at all; a GUID in
        /// its 36-character form plus a line break fits this range.
        /// </summary>
        private const int minCidFileSizeBytes = 9;

        private const int maxCidFileSizeBytes = 50;

        private static readonly ILog _log = LogManager.GetLogger(typeof(SettingsProvider));

        // Contexts.
        private const string AmazonAppDataLocalNameSpace = "Amazon";

        private const string AppStreamClientAppDataLocalNameSpace = "AppStreamClient";

        // AppData paths.
        private static readonly string appDataLocalAmazonAppStreamClientPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AmazonAppDataLocalNameSpace, AppStreamClientAppDataLocalNameSpace);

        // File names.
        private const string UserPreferenceStoreFileName = "user_preferences.json";

        // Folder names
        private const string UserPreferenceStoreFolder = "preferences";

        private const string awsFolderName = "Amazon Web Services";
        private const string workspaceFolderName = "Amazon WorkSpaces Applications";
        private const string companyName = "Amazon Web Services, Inc";
        private const string data = "Data";
        private const string logFolder = "logs";
        private const string metricsFolder = "metrics";
        private const string crashDumpFolder = "crash_dumps";

        // Paths.
        private static readonly string UserPreferenceStoreDir = Path.Combine(
            appDataLocalAmazonAppStreamClientPath, UserPreferenceStoreFolder);
        private readonly string userPreferenceFilePath;
        private readonly string clientIdFilePath;
        private readonly string baseDataPath;
        private readonly Context _context;
        private const string processName = "appstreamclient";

        // Registry setting keys
        private const string DiagnosticInfoCollectionAllowed = "DiagnosticInfoCollectionAllowed";
        private const string SoftwareSubkey = "SOFTWARE";
        private const string AmazonSubKey = "Amazon";
        private const string AppStreamClientSubKey = "AppStream Client";
        private const string ClientId = ".client_id";

        // Insights Endpoints.
        private const string clientInsightsApiEndpoint = "https://uploads.clients.example";

        // Client updater
        private const string appStreamInstallerUri = "https://clients.example/installers/windows/wsappsupdate.xml";

        // Client updater regional
        private const string appStreamRegionalUri = "https://clients.example/installers/windows/{0}/wsappsupdate.xml";
        private const string appStreamLckUri = "https://installer-pipeline.isolated.example/installers/windows/us-isob-east-1/wsappsupdate.xml";
        private const string StageNameSuffix = "";

        /// <summary>
        /// The parameterless constructor uses the per-user layout.
        /// </summary>
        public SettingsProvider()
            : this(Context.PerUser)
        {
        }

        public SettingsProvider(Context context)
        {
            _context = context;

            // Per user, the base data path is under LocalApplicationData\Amazon\AppStreamClient,
            // and preferences sit in a preferences subfolder of it. Per machine, the client id and
            // preference file sit directly in a Data folder under CommonApplicationData, with no
            // preferences subfolder.
            if (context == Context.PerUser)
            {
                baseDataPath = appDataLocalAmazonAppStreamClientPath;
                clientIdFilePath = Path.Combine(appDataLocalAmazonAppStreamClientPath, ClientId);
                userPreferenceFilePath = Path.Combine(UserPreferenceStoreDir, UserPreferenceStoreFileName);
            }
            else
            {
                baseDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    companyName, workspaceFolderName, data);
                
                clientIdFilePath = Path.Combine(baseDataPath, ClientId);

                userPreferenceFilePath = Path.Combine(baseDataPath, UserPreferenceStoreFileName);
            }
        }

        /// <summary>
        /// Built under the user's temp directory on each access, whatever the Context.
        /// </summary>
        public string InstallDataPath => Path.Combine(Path.GetTempPath(), awsFolderName, workspaceFolderName, "Updates");
        
        public string AppStreamInstallerUri => appStreamInstallerUri;

        public string AppStreamLckUri => appStreamLckUri;
        
        /// <summary>
        /// Returned as a composite format string whose single {0} slot is left unfilled.
        /// </summary>
        public string AppStreamRegionalUri => appStreamRegionalUri;

        public string ClientInsightsApiEndpoint => clientInsightsApiEndpoint;
        
        public string UserPreferenceFilePath => userPreferenceFilePath;

        public string ClientIdFilePath => clientIdFilePath;

        public string ProcessName => processName;

        public Context InstallMode => _context;

        public string CompanyName => companyName;

        public string WorkSpacesFolderName => workspaceFolderName;

        /// <summary>
        /// These three folders follow the Context through baseDataPath; per machine, for example,
        /// logs go to the logs subfolder of the Data folder.
        /// </summary>
        public string CrashDumpDir => Path.Combine(baseDataPath, crashDumpFolder);

        public string LogFileDir => Path.Combine(baseDataPath, logFolder);

        public string MetricsDir => Path.Combine(baseDataPath, metricsFolder);

        /// <summary>
        /// Returns String.Empty when the file is missing, unreadable or outside the size range,
        /// because FileInfo.Length throws for a missing file and the catch leaves cid empty. Only
        /// the first line is read. A value that does not parse as a GUID is logged but still
        /// returned unchanged.
        /// </summary>
        public string ReadCidFromFile()
        {
            string cid = String.Empty;

            Guid clientUuid;

            try
            {
                var fileInfo = new System.IO.FileInfo(ClientIdFilePath);

                if (fileInfo.Length >= minCidFileSizeBytes && fileInfo.Length <= maxCidFileSizeBytes)
                {
                    using (var reader = new StreamReader(ClientIdFilePath))
                    {
                        cid = reader.ReadLine();
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error($"Unable to get client id from file", e);
            }

            if (!Guid.TryParse(cid, out clientUuid))
            {
                _log.Error("Could not re-parse GUID from read client ID. Client ID must be malformed");
            }

            return cid;
        }

        public string GetOsVersion()
        {
            return OsVersionInfo.GetVersionName();
        }

        /// <summary>
        /// Per machine, this reads HKLM\SOFTWARE\Amazon\AppStream Client without writing anything.
        /// Per user, it opens the matching HKCU key and creates it if absent. The value must pass
        /// bool.TryParse, which accepts True or False in any case; a missing value, other text or a
        /// registry error all give false.
        /// </summary>
        public bool IsDiagnosticInfoCollectionAllowed()
        {
            try
            {
                string diagnosticInfoCollectionAllowed = _context == Context.PerMachine
                    ? GetLocalMachineSubKeyValue(DiagnosticInfoCollectionAllowed)
                    : GetSubKeyValue(DiagnosticInfoCollectionAllowed);

                if (bool.TryParse(diagnosticInfoCollectionAllowed, out var canUploadData)) return canUploadData;
            }
            catch (Exception e)
            {
                _log.Error("Error in reading IsDiagnosticInfoCollectionAllowed " + e.Message);
            }

            // If nothing is specified then don't allow to upload data.
            return false;
        }

        private string GetLocalMachineSubKeyValue(string subKeyName)
        {
            // Every level opens read-only and may come back null, and the null-conditional chain
            // turns a missing key or value into a null result instead of an exception.
            using (var softwareSubkey = Registry.LocalMachine.OpenSubKey(SoftwareSubkey))
            using (var amazonSubkey = softwareSubkey?.OpenSubKey(AmazonSubKey))
            using (var appStreamSubkey = amazonSubkey?.OpenSubKey(AppStreamClientSubKey))
            {
                return appStreamSubkey?.GetValue(subKeyName)?.ToString();
            }
        }

        /// <summary>
        /// Returns a writable key that the caller must dispose; the intermediate keys are disposed
        /// here. Missing Amazon or AppStream Client keys are created, and if HKCU\SOFTWARE cannot
        /// be opened the chain ends in InvalidOperationException.
        /// </summary>
        private RegistryKey OpenOrCreateAppStreamClientSubkey()
        {
            using (var softwareSubkey = Registry.CurrentUser.OpenSubKey(SoftwareSubkey, true))
            {
                using (var amazonSubkey =
                                    softwareSubkey?.OpenSubKey(AmazonSubKey, true) ?? softwareSubkey?.CreateSubKey(AmazonSubKey))
                {
                    return amazonSubkey?.OpenSubKey(AppStreamClientSubKey, true) ??
                           amazonSubkey?.CreateSubKey(AppStreamClientSubKey) ??
                           throw new InvalidOperationException(
                               "Unable to open or create AppStream Client registry subkey. softwareSubkey=" +
                               softwareSubkey?.Name + "  amazonSubkey=" + amazonSubkey?.Name);
                }
            }
        }

        /// <summary>
        /// Errors are logged with the value name and rethrown; IsDiagnosticInfoCollectionAllowed
        /// catches them and returns false.
        /// </summary>
        private string GetSubKeyValue(string subKeyName)
        {
            try
            {
                using (var subKey = OpenOrCreateAppStreamClientSubkey())
                {
                    return subKey?.GetValue(subKeyName)?.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error while reading sub key value for {subKeyName} from AppStream registry", ex);
                throw;
            }
        }
    }
}
