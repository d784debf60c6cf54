using System;
using System.Collections.Generic;
using System.Globalization;
using AppStream.Model;

namespace AppStream
{
    /// <summary>
    /// Reads and writes per-user and machine-wide settings through an IAppConfigurationStore.
    /// Boolean settings are stored as text, and only "true" or "false" (any case) parse. Anything
    /// else counts as unset and falls back to the method's default.
    /// </summary>
    public class AppConfigurationManager
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AppConfigurationManager));

        public static AppConfigurationManager Instance { get; } = new AppConfigurationManager();

        private readonly IAppConfigurationStore _store;

        private AppConfigurationManager() : this(new AppConfigurationStore())
        {
        }

        internal AppConfigurationManager(IAppConfigurationStore store)
        {
            // A null store fails here at construction rather than on the first read.
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        #region EULA

        /// <summary>
        /// The three values are written in this order and are not rolled back. If the version write
        /// fails, the flag is already saved, but IsEulaAccepted still returns false because the
        /// version is missing.
        /// </summary>
        public void SaveEulaAcceptance(string acceptedVersion = "1.0")
        {
            try
            {
                Log.Info("Saving user's acceptance to EULA acceptedVersion " + acceptedVersion);
                _store.SetCurrentUserValue("EULAAccepted", bool.TrueString);
                // Local time, formatted with the invariant culture so the text does not depend on
                // the user's regional settings.
                _store.SetCurrentUserValue("EULAAcceptedTimeStamp", DateTime.Now.ToString(CultureInfo.InvariantCulture));
                _store.SetCurrentUserValue("AcceptedEULAVersion", acceptedVersion);
            }
            catch (Exception e)
            {
                Log.Error("Error while saving EULA acceptance", e);

                throw;
            }
        }

        /// <summary>
        /// True only when the flag parses as true and the stored version is at least
        /// currentVersion. Example: accepted "1.2" with current "1.0" gives true. Current "2.0"
        /// gives false, so the user is asked again.
        /// </summary>
        public bool IsEulaAccepted(string currentVersion = "1.0")
        {
            try
            {
                // A missing or unparsable flag becomes false, but the version is still read so a
                // missing version can be logged.
                if (!bool.TryParse(_store.GetCurrentUserValue("EULAAccepted"), out var isEulaAccepted))
                {
                    isEulaAccepted = false;
                }

                string acceptedVersion = _store.GetCurrentUserValue("AcceptedEULAVersion");
                if (acceptedVersion is null)
                {
                    Log.Error("EULA acceptance flag does not exist in registry");
                    return false;
                }

                // Version compares numerically, so "1.10" counts as newer than "1.9". A value
                // without a minor part, such as "1", or a null or malformed string makes the
                // constructor throw; the catch below turns that into false.
                bool isVersionAccepted = new Version(currentVersion).CompareTo(new Version(acceptedVersion)) <= 0;

                return isEulaAccepted && isVersionAccepted;
            }
            catch (Exception e)
            {
                Log.Error("Error while checking EULA acceptance info", e);
            }
            return false;

        }

        #endregion

        #region Diagnostics configuration

        /// <summary>
        /// Collection stays off until the user has stored an explicit true.
        /// </summary>
        public bool IsDiagnosticInfoCollectionAllowed()
        {
            if (bool.TryParse(_store.GetCurrentUserValue("DiagnosticInfoCollectionAllowed"), out var canCollectDiagnosticInfo))
            {
                return canCollectDiagnosticInfo;
            }

            return false;
        }

        /// <summary>
        /// Cached after the first successful read, so a machine value changed later is not seen by
        /// this instance.
        /// </summary>
        private bool? _isUserUploadOfClientLogsAllowed;
        public bool UserUploadOfClientLogsAllowed
        {
            get
            {
                try
                {
                    if (_isUserUploadOfClientLogsAllowed != null)
                    {
                        return _isUserUploadOfClientLogsAllowed.Value;
                    }
                    // Absent or unparsable means uploads are allowed.
                    if (!bool.TryParse(_store.GetLocalMachineValue("UserUploadOfClientLogsAllowed"), out var result))
                    {
                        result = true;
                    }
                    Log.Info($"Is User Upload of Client Logs Allowed? : {result}");
                    _isUserUploadOfClientLogsAllowed = result;
                    return _isUserUploadOfClientLogsAllowed.Value;
                }
                catch (Exception e)
                {
                    // The exception path returns true without caching, so the next call reads the
                    // store again.
                    Log.Warn("Error while reading UserUploadOfClientLogsAllowed from HKLM", e);
                }
                return true;
            }
        }

        public void SaveDiagnosticInfoCollectionConfiguration(bool isDiagnosticInfoCollectionAllowed)
        {
            try
            {
                Log.Info($"Saving user configuration: DiagnosticInfoCollectionAllowed = {isDiagnosticInfoCollectionAllowed}");
                // bool.ToString writes "True" or "False", which bool.TryParse reads back.
                _store.SetCurrentUserValue("DiagnosticInfoCollectionAllowed", isDiagnosticInfoCollectionAllowed.ToString());
                _store.SetCurrentUserValue("DiagnosticInfoCollectionResponseTimestamp", DateTime.Now.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Log.Error($"Error while saving user configuration: DiagnosticInfoCollectionAllowed = {isDiagnosticInfoCollectionAllowed}", e);

                throw;
            }
        }

        /// <summary>
        /// Checks if the diagnostic collection configuration has been set by user
        /// </summary>
        /// <returns>Whether configuration is set, not whether or not it is enabled</returns>
        public bool IsDiagnosticInfoCollectionConfigured()
        {
            // Only whether the stored value parses matters; a stored false still counts as
            // configured.
            if (!bool.TryParse(_store.GetCurrentUserValue("DiagnosticInfoCollectionAllowed"), out _))
            {
                return false;
            }

            return true;
        }

        public bool IsUsbDriverOptedIn()
        {
            if (bool.TryParse(_store.GetCurrentUserValue("USBDriverOptIn"), out bool isUSBDriverOpted))
            {
                return isUSBDriverOpted;
            }

            return false;
        }

        public void SaveUsbDriverOptedInConfiguration(bool isUsbDriverOpted)
        {
            try
            {
                Log.Info($"Saving user configuration: UsbDriverOpted = {isUsbDriverOpted}");
                _store.SetCurrentUserValue("USBDriverOptIn", isUsbDriverOpted.ToString());
                _store.SetCurrentUserValue("USBDriverOptInTimeStamp", DateTime.Now.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Log.Error($"Error while saving user configuration: UsbDriverOpted = {isUsbDriverOpted}", e);

                throw;
            }
        }

        /// <summary>
        /// Checks if the Usb Driver configuration has been set by user
        /// </summary>
        /// <returns>Whether configuration is set, not whether or not it is enabled</returns>
        public bool IsUsbDriverOptedInConfigured()
        {
            // The stored choice only gates this check. After it parses, the result comes solely
            // from whether the driver is up to date, so a stored false can still return true.
            if (!bool.TryParse(_store.GetCurrentUserValue("USBDriverOptIn"), out bool isUsbDriverOptedIn))
            {
                return false;
            }

            try
            {
                isUsbDriverOptedIn = _store.IsUsbDriverUptoDate();
            }
            catch (Exception e)
            {
                Log.Error("Error in IsUsbDriverOptedInConfigured", e);
                // Treating a failed check as not configured makes the opt-in be offered again.
                isUsbDriverOptedIn = false; // Usb Driver is not upto date, not configured, so we have try to opt-in again.
            }

            return isUsbDriverOptedIn;
        }
        #endregion

        public bool IsAutoUpdateDisabled()
        {
            // Exceptions from opening or reading the key propagate to the caller. The whitelist
            // getters below catch them instead.
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Getting the AutoUpdateDisabled from Local Machine registry");
                if (!bool.TryParse(key.GetValue("AutoUpdateDisabled"), out var isAutoUpdateDisabled))
                {
                    return false;
                }

                return isAutoUpdateDisabled;
            }
        }

        /// <summary>
        /// IT Admins may choose to disable the First Run experience to for Applications launched within AppStream.
        /// This method reads registry Key value from Local Machine and returns the value as a bool
        /// </summary>
        /// <returns>Value of FirstRun disabled flag stored in registry</returns>
        public bool IsFirstRunDisabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                if (!bool.TryParse(key.GetValue("FirstRunDisabled"), out var isFirstRunDisabled))
                {
                    return false;
                }
                Log.Info($"Skipping first run? : {isFirstRunDisabled}");
                return isFirstRunDisabled;
            }
        }


        /// <summary>
        /// Admin may also choose to specify a comma separated list of URLs servers that are allowed for native authentication
        /// </summary>
        /// <returns>AuthServerWhitelist from Local Machine</returns>
        public string GetAuthServerWhitelistString()
        {
            try
            {
                using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
                {
                    // Returned as raw text; splitting the comma-separated list is left to the
                    // caller.
                    return key.GetValue("AuthServerWhitelist");
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting AuthServerWhitelist string from Local Machine registry ", e);
            }

            // Null after any read failure, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Admin may also specify a comma separated whitelist of SPNs for which to delegate (https://curl.haxx.se/libcurl/c/CURLOPT_GSSAPI_DELEGATION.html)
        /// </summary>
        /// <returns>AuthNegotiateDelegateWhitelist from HKLM</returns>
        public string GetAuthNegotiateDelegateWhitelistString()
        {
            try
            {
                using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
                {
                    return key.GetValue("AuthNegotiateDelegateWhitelist");
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while getting AuthNegotiateDelegateWhitelist string from HKLM", e);
            }

            return null;
        }

        /// <summary>
        /// IT Admins may choose to disable seamless mode
        /// This method reads registry Key value from Local Machine and returns the value as a bool
        /// </summary>
        /// <returns>Value of NativeAppModeDisabled flag stored in registry</returns>
        public bool IsSeamlessAppModeDisabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Getting whether seamless is disabled in Local Machine registry.");
                if (!bool.TryParse(key.GetValue("NativeAppModeDisabled"), out var isSeamlessAppModeDisabled))
                {
                    return false;
                }

                return isSeamlessAppModeDisabled;
            }
        }

        /// <summary>
        /// IT Admins may choose to enable Yuv444-decoding for session
        /// This method reads registry Key value from Local Machine and returns the value as a bool
        /// </summary>
        /// <returns>Value of Yuv444DecodingEnabled flag stored in registry</returns>
        public bool IsYuv444DecodingEnabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Getting if yuv444-encoding is enabled in Local Machine registry.");
                if (!bool.TryParse(key.GetValue("Yuv444DecodingEnabled"), out var isYuv444DecodingEnabled))
                {
                    Log.Info("yuv444-encoding disabled");
                    return false;
                }
                Log.Info("yuv444-encoding enabled");

                return isYuv444DecodingEnabled;
            }
        }

        /// <summary>
        /// IT Admins may choose to disable Admin Browser printer redirection
        /// This method reads registry DWORD value, and returns a bool
        /// True if printer redirection is disabled
        /// </summary>
        public bool IsPrinterRedirectionDisabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Checking if Printer Redirection is disabled");
                if (!bool.TryParse(key.GetValue("PrinterRedirectionDisabled"), out var isPrinterRedirectionDisabled))
                {
                    return false;
                }
                return isPrinterRedirectionDisabled;
            }
        }

        /// <summary>
        /// IT Admins may choose to enable Admin Browser debug mode
        /// This method reads registry DWORD value, and returns a bool
        /// True if browser debug mode is enabled
        /// </summary>
        public bool IsBrowserDebugModeEnabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Checking if browser debug mode is enabled");
                if (!bool.TryParse(key.GetValue("BrowserDebugModeEnabled"), out var isBrowserDebugModeEnabled))
                {
                    return false;
                }
                return isBrowserDebugModeEnabled;
            }
        }
        
        /// <summary>
        /// IT Admins may choose to disable smart card redirection for streaming instances.
        /// This method reads registry DWORD value, and returns a bool
        /// </summary>
        /// <returns>Value of SmartCardRedirectionDisabled flag stored in registry</returns>
        public bool IsSmartCardRedirectionDisabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Checking if Smart Card Redirection is disabled");

                // We need to disable software smart card redirection for Appblock sessions as the app will be using smart card reader directly
                if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder ?? false) { return true; }
                
                // The machine value is consulted only when the session is not an app block builder
                // session, or when no streaming request exists yet.
                if (!bool.TryParse(key.GetValue("SmartCardRedirectionDisabled"), out var isSmartCardRedirectionDisabled))
                {
                    return false;
                }
                return isSmartCardRedirectionDisabled;
            }
        }

        /// <summary>
        /// IT Admins may choose to disable QUIC transport for streaming instances.
        /// This method reads registry DWORD value, and returns a bool
        /// </summary>
        /// <returns>Value of QuicTransportDisabled flag stored in registry</returns>
        public bool IsQuicTransportDisabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Checking if QUIC transport is disabled");

                if (!bool.TryParse(key.GetValue("QuicTransportDisabled"), out var quicTransportDisabled))
                {
                    return false;
                }
                return quicTransportDisabled;
            }
        }

        /// <summary>
        /// IT Admins may choose to ignore *all* system proxies
        /// </summary>
        /// <returns>Value of SystemProxyDisabled flag store in registry</returns>
        public bool IsSystemProxyDisabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                Log.Info("Checking if QUIC transport is disabled");

                if (!bool.TryParse(key.GetValue("SystemProxyDisabled"), out var systemProxyDisabled))
                {
                    return false;
                }
                return systemProxyDisabled;
            }
        }
        /// <summary>
        /// IT Admins may enable or disable Certificate filtering
        /// This method reads the registry Key value and returns the value as a bool
        /// </summary>
        /// <returns>Value of CertificateFilteringDisabled flag stored in the registry</returns>
        public bool IsCertificateFilteringDisabled()
        {
            using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
            {
                if (!bool.TryParse(key.GetValue("CertificateFilteringDisabled"), out var isCertificateFilteringDisabled))
                {
                    Log.Info("Is Certificate filtering disabled? : False");
                    return false;
                }
                Log.Info($"Is Certificate filtering disabled? : {isCertificateFilteringDisabled}");
                return isCertificateFilteringDisabled;
            }
        }

        /// <summary>
        /// IT Admins may choose to enable data loss indicator in native app
        /// This method reads registry DataLossIndicator(REG_SZ) value and returns the value as LosslessIndicatorState
        /// Reads from HKLM first, falls back to HKCU for BDI/JITI scenarios
        /// Valid values: Disabled, SHOW_ON_LOSSLESS, SHOW_ON_LOSSY
        /// Defaults to Disabled if not set or invalid
        /// </summary>
        /// <returns>LosslessIndicatorState enum value</returns>
        public DcvWpf.LosslessIndicatorState GetDataLossIndicator()
        {
            // First try HKLM in case IT Admin sets the registry
            try
            {
                // An unrecognized or missing machine value falls through to the user value, not
                // only a failed read. Example: HKLM "bogus" with HKCU "show_on_lossy" gives
                // ShowOnLossy.
                using (IAppConfigurationKey key = _store.OpenLocalMachineSubkey())
                {
                    string dataLossIndicatorValue = key.GetValue("DataLossIndicator");
                    var state = ResolveDataLossIndicator(dataLossIndicatorValue, "HKLM");
                    // An explicit "Disabled" in HKLM counts as a resolved value and stops the HKCU
                    // fallback.
                    if (state.HasValue) return state.Value;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error while reading DataLossIndicator from HKLM, falling back to HKCU", e);
            }

            // fallback for DynamicEC2Fleet and BDI/JITI WorkSpaces sessions
            try
            {
                string dataLossIndicatorValue = _store.GetCurrentUserValue("DataLossIndicator");
                var state = ResolveDataLossIndicator(dataLossIndicatorValue, "HKCU");
                if (state != null) return state.Value;
            }
            catch (Exception e)
            {
                Log.Warn("Failed to find or could not read DataLossIndicator from HKCU, defaulting to Disabled", e);
            }

            // Reached when neither location holds one of the three recognized values.
            return DcvWpf.LosslessIndicatorState.Disabled;
        }

        /// <summary>
        /// Returns null for null or unrecognized input so the caller can try the next source.
        /// </summary>
        private DcvWpf.LosslessIndicatorState? ResolveDataLossIndicator(string value, string source)
        {
            // Invariant upper-casing makes the match case-insensitive under every culture.
            // Culture-specific casing can turn "i" into a dotted capital, and "disabled" would
            // then no longer match.
            switch (value?.ToUpperInvariant())
            {
                case "SHOW_ON_LOSSY":
                    Log.Info($"DataLossIndicator resolved from {source}: {value}");
                    return DcvWpf.LosslessIndicatorState.ShowOnLossy;
                case "SHOW_ON_LOSSLESS":
                    Log.Info($"DataLossIndicator resolved from {source}: {value}");
                    return DcvWpf.LosslessIndicatorState.ShowOnLossless;
                case "DISABLED":
                    Log.Info($"DataLossIndicator resolved from {source}: {value}");
                    return DcvWpf.LosslessIndicatorState.Disabled;
                default:
                    Log.Debug(value == null ? $"DataLossIndicator not set in {source}" : $"Unrecognized DataLossIndicator value in {source}: '{value}'");
                    return null;
            }
        }

        #region Helper urls

        /// <summary>
        /// Region-specific URI first, then the generic one. Example: "us-west-2" yields two
        /// entries, and an empty or whitespace region yields only the generic one.
        /// </summary>
        public string[] GetAppStreamInstallerUris()
        {
            var appInstallerUris = new List<string>();
            string region = _store.GetLastAccessedRegion();

            if (!string.IsNullOrWhiteSpace(region))
            {
                // This region gets only its own installer location, with no generic fallback.
                if (region == "us-isob-east-1")
                {
                    appInstallerUris.Add("https://client-installer-pipeline-us-isob-east-1.example/installers/windows/us-isob-east-1");
                    return appInstallerUris.ToArray(); // nothing left to add
                }
                appInstallerUris.Add(string.Format("https://clients.streaming-client.example/installers/windows/{0}", region));
            }

            appInstallerUris.Add("https://clients.streaming-client.example/installers/windows");

            return appInstallerUris.ToArray();
        }
        #endregion
    }
}
