/*
 * Extends the base settings object so that several options come from per-user registry values or
 * from AppConfigurationManager instead of their declared defaults, and normalizes the remaining
 * free-text and audio options. Callers get an instance through Initialize, then Validate rewrites
 * each option into a canonical lowercase form or the value held by a fresh
 * ApplicationConfiguration. Most of these getters read their source once and cache the answer in a
 * nullable field, and fall back to a fixed value when the read throws; RendererType, LogLevel and
 * DebugWindowVisible read the registry on every get. LoadSetting finds a property by name through
 * reflection and asks the setting saver for the value stored under that property's ConfigProperty
 * section.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using log4net;
using log4net.Config;
using log4net.Appender;
using System.Reflection;
using System.Linq;
using AppStream;
using static AppStream.Constants;
using DcvWpf;
using System.Net.Security;
using AppStream.Log;

namespace ViewerApp
{
    public sealed class AppStreamConfigurationManager : ApplicationConfiguration
    {
        private Logger logger = new Logger("");
        /// <summary>
        /// Backing store for LoadSetting and LoadListSetting; both use the null-conditional call,
        /// so with no saver they return null.
        /// </summary>
        private ISettingSaver saver = new RegistryManager();
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamConfigurationManager));
        private static List<string> dcvConnectionFileFormats = ["1.0"];
        private static string currentDcvConnectionFileFormat = "1.0";
        private static BindingFlags PropertiesFlag = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
        private string latestShortcut;

        public enum Result
        {
            Success = 0,  // Success 
            LegacyDcvFileFormat = 1, // Legacy dcv file
            Exit = 2,     // Exit application
            InvalidDcvFileFormat = 3, // Invalid dcv file
        };
        /// <summary>
        /// Builds a configuration that holds only the base defaults, sets the out file name to null
        /// and returns Success.
        /// </summary>
        public static Result Initialize(string[] commandArgs, out AppStreamConfigurationManager configurationManager,out string dcvConnectionFileName)
        {
            AppStreamConfigurationManager configuration = new AppStreamConfigurationManager();
            Result result = Result.Success;
            dcvConnectionFileName = null;
            configurationManager = configuration;
            return result;
        }
        public bool ApplyShortcut(String shortcut)
        {
            return true;
        }
        /// <summary>
        /// Normalizes options in place and should run after any values are assigned. Each option
        /// either becomes the lowercased name produced by a ConfigurationManagerExtension parser,
        /// or falls back to the default of a new ApplicationConfiguration.
        /// </summary>
        public void Validate()
        {
            // A fresh base instance supplies the initializer values used as fallbacks, for example
            // Transport "auto", StreamingProfile "smooth" and 30 for both audio buffer times.
            ApplicationConfiguration defaults = new ApplicationConfiguration();
            ProxyType = ConfigurationManagerExtension.ProxyTypeFromString(ProxyType).ToString().ToLower();
            // A null Transport goes straight to the default. Otherwise the text is kept if it is
            // "auto" or parses case-insensitively as a DcvWpf.TransportType, so "QUIC" is stored
            // as "quic" when that enum has such a member.
            string transport = Transport?.ToLower() ?? defaults.Transport;
            if (transport != "auto" && !Enum.TryParse(transport, true, out DcvWpf.TransportType ignore))
            {
                transport = defaults.Transport;
            }
            Transport = transport;
            {
                // Only the two profile names are accepted, in any case: "Sharp" becomes "sharp",
                // while "fast" becomes the default "smooth".
                switch (StreamingProfile.ToLower())
                {
                    case "smooth":
                    case "sharp":
                        StreamingProfile = StreamingProfile.ToLower();
                        break;
                    default:
                        StreamingProfile = defaults.StreamingProfile;
                        break;
                }
                LosslessColorspace = ConfigurationManagerExtension.LosslessColorspaceFromString(LosslessColorspace).ToString().ToLower();
                AudioBufferTime = ValidateAudioSetting(AudioBufferTime, defaults.AudioBufferTime);
                AudioBufferTimeAVSync = ValidateAudioSetting(AudioBufferTimeAVSync, defaults.AudioBufferTimeAVSync);
                // The parsed codec value is lowercased and every space is removed, so the stored
                // text has no blanks.
                EnabledCodecs = ConfigurationManagerExtension.EnabledCodecsFromString(EnabledCodecs).ToString().ToLower().Replace(" ", String.Empty);
                RendererType = ConfigurationManagerExtension.RendererTypeFromString(RendererType).ToString().ToLower();
                PreferredH264Decoder = ConfigurationManagerExtension.VideoDecoderTypeFromString(PreferredH264Decoder).ToString().ToLower();
                ScalingMode = ConfigurationManagerExtension.ScalingModeFromString(ScalingMode).ToString().ToLower();
            }
        }

        /// <summary>
        /// Accepts only the buffer times 10, 20, 40 and 60 and returns the given default for
        /// anything else. For example, 50 returns the default of 30. The default of 30 is not in
        /// the list, so 30 passes only because it equals the fallback.
        /// </summary>
        private uint ValidateAudioSetting(uint setting,uint defaultValue)
        {
            switch(setting)
            {
                case 10:
                case 20:
                case 40:
                case 60:
                    return setting;
                default:
                    return defaultValue;
            };
        }
        /// <summary>
        /// Hands the password to the caller once and blanks the stored copy, so a second call
        /// returns an empty string.
        /// </summary>
        public string ReadAndCleanPass()
        {
            String pass = Password;
            Password = "";
            return pass;
        }
        public void SaveLatestShortcut()
        {
        }
        public bool SaveConnectionFile(string fileName)
        {
            return true;
        }
        public void SaveSetting(List<string> propertyNames)
        {
        }
        public void SaveSetting(string property)
        {
        }
        /// <summary>
        /// Resolves the property on the runtime type with the default lookup, which covers public
        /// members only, so the protected Password is never found and yields null. A property
        /// without a ConfigProperty attribute also yields null. Otherwise the saver gets the
        /// property name and the attribute's ConfigType name as the section.
        /// </summary>
        public string LoadSetting(string property)
        {
            var currentProperty = GetType().GetProperty(property);
            if (currentProperty is null) return null;
            var filteredValue = currentProperty.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault();
            var configType = (filteredValue as ConfigProperty);
            if (configType is null) return null;
            return saver?.Load(currentProperty.Name, configType.ConfigType.ToString());
        }
        /// <summary>
        /// Same lookup as LoadSetting, but asks the saver for a list value, such as the history
        /// sets.
        /// </summary>
        private String[] LoadListSetting(string property)
        {
            var currentProperty = GetType().GetProperty(property);
            if (currentProperty is null) return null;
            var filteredValue = currentProperty.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault();
            var configType = (filteredValue as ConfigProperty);
            if (configType is null) return null;
            return saver?.LoadList(currentProperty.Name, configType.ConfigType.ToString());
        }

        /// <summary>
        /// Maps a section to its stored name: KeyboardShortcuts becomes "keyboard-shortcuts", and
        /// every other value uses its enum name.
        /// </summary>
        private static string ConfigTypeToString(ConfigType type)
        {
            switch (type)
            {
                case ConfigType.Connect:
                case ConfigType.Options:
                case ConfigType.Debug:
                case ConfigType.Application:
                   return type.ToString();
                case ConfigType.KeyboardShortcuts:
                    return "keyboard-shortcuts";
            }
            return type.ToString();
        }
        /// <summary>
        /// Hides the base RendererType. A HardwareRenderingEnabled registry value of "false" forces
        /// the software renderer name. A missing or unparsable value counts as enabled and returns
        /// the base value, and so does a failed read.
        /// </summary>
        new public string RendererType
        {
            get
            {
                try
                {
                    // The registry is queried on every get; nothing is cached here.
                    if (!bool.TryParse(new AppStreamClientRegistryManager().GetSubKeyValue("HardwareRenderingEnabled"), out bool hardwareRenderingEnabled)) hardwareRenderingEnabled = true;
                    Log.Info($"Is hardware rendering enabled? : {hardwareRenderingEnabled}");
                    return hardwareRenderingEnabled ? base.RendererType : DcvWpf.RendererType.Software.ToString();
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading HardwareRenderingEnabled from HKCU", e);
                }
                return base.RendererType;
            }
            // The setter discards the value, so assignments made through this type, including the
            // one in Validate, never reach base.RendererType.
            set
            {
            }
        }

        /// <summary>
        /// Null until the first successful read; after that the getter never queries the registry
        /// again.
        /// </summary>
        private bool? _isAutoAdjustPrintOrientationEnabled = null;
        new public bool EnablePrinterAutoPageOrientation
        {
            get
            {
                try
                {

                    if (_isAutoAdjustPrintOrientationEnabled.HasValue) return _isAutoAdjustPrintOrientationEnabled.Value;
                    // A missing or unparsable AutoAdjustPrintOrientationEnabled value means
                    // disabled.
                    if (!bool.TryParse(new AppStreamClientRegistryManager().GetSubKeyValue("AutoAdjustPrintOrientationEnabled"), out bool enabled)) enabled = false;
                    Log.Info($"Is Auto Adjust Print Orientation Enabled? : {enabled}");
                    _isAutoAdjustPrintOrientationEnabled = enabled;
                    return _isAutoAdjustPrintOrientationEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading AutoAdjustPrintOrientationEnabled from HKCU", e);
                }
                // Reached only when the read threw; the cache stays null, so the next get retries.
                return false;
            }
        }

        private bool? _isPrinterRedirectionEnabled = null;
        /// <summary>
        /// Hides the base property with a getter only, so reads through this type ignore the base
        /// default and any value assigned to it; reads through an ApplicationConfiguration
        /// reference still see the base value.
        /// </summary>
        new public bool EnablePrinterRedirection  
        {
            get
            {
                try
                {
                    if (!_isPrinterRedirectionEnabled.HasValue)
                    {
                        // Cached as the negation of the disabled flag, so true means redirection
                        // is on.
                        _isPrinterRedirectionEnabled = !AppConfigurationManager.Instance.IsPrinterRedirectionDisabled();
                    }
                    return _isPrinterRedirectionEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading EnablePrinterRedirection from registry", e);
                }
                // When the lookup throws, redirection is reported as enabled, and the next get
                // retries because nothing was cached.
                return true;
            }
        }

        private bool? _isSmartCardRedirectionEnabled = null;
        public bool EnableSmartCardRedirection
        {
            get
            {
                try
                {
                    if (!_isSmartCardRedirectionEnabled.HasValue)
                    {
                        _isSmartCardRedirectionEnabled = !AppConfigurationManager.Instance.IsSmartCardRedirectionDisabled();
                    }
                    return _isSmartCardRedirectionEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading EnableSmartCardRedirection from registry", e);
                }
                return true;
            }
        }

        private bool? _isQuicTransportEnabled = null;
        /// <summary>
        /// Caches the negated QUIC-disabled flag and returns it, or true when the lookup throws.
        /// </summary>
        public bool EnableQuicTransport
        {
            get
            {
                try
                {
                    if (!_isQuicTransportEnabled.HasValue)
                    {
                        _isQuicTransportEnabled = !AppConfigurationManager.Instance.IsQuicTransportDisabled();
                    }

                    Log.InfoFormat("QUIC transport feature set through registry to {0}", _isQuicTransportEnabled);
                    return _isQuicTransportEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading EnableQuicTransport from registry, enabling by default", e);
                }
                finally
                {
                    // Runs after both the return path and the catch path, so the metric is
                    // attempted on every get.
                    EmitQuicRegistrySettingMetric();
                }
                return true;
            }
        }

        /// <summary>
        /// Despite its name, this field holds the negation of IsSystemProxyDisabled, so true means
        /// the system proxy is used.
        /// </summary>
        private bool? _isSystemProxyDisabled = null;
        public bool EnableSystemProxy
        {
            get
            {
                try
                {
                    if (!_isSystemProxyDisabled.HasValue)
                    {
                        _isSystemProxyDisabled = !AppConfigurationManager.Instance.IsSystemProxyDisabled();
                    }

                    Log.InfoFormat("QUIC transport feature set through registry to {0}", _isSystemProxyDisabled);
                    return _isSystemProxyDisabled.Value;
                }
                catch (Exception e){
                    Log.Warn("Error while reading EnableSystemProxy from registry, enabling by default", e);
                }
                // A failed lookup reports the system proxy as enabled and leaves the cache empty.
                return true;
            }
        }

        private bool? _isFirstRunEnabled = null;
        /// <summary>
        /// Returns the value of IsFirstRunDisabled: the field caches its negation, and the getter
        /// negates it again. It returns false when the lookup throws.
        /// </summary>
        public bool SkipFirstRun
        {
            get
            {
                try
                {
                    if (!_isFirstRunEnabled.HasValue)
                    {
                        _isFirstRunEnabled = !AppConfigurationManager.Instance.IsFirstRunDisabled();
                    }
                    Log.InfoFormat("First run disabled through registry? :  {0}", !_isFirstRunEnabled);
                    return !_isFirstRunEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading First Run Disable key from registry", e);
                }
                return false;
            }
        } 

        private LosslessIndicatorState? _dataLossIndicator = null;
        /// <summary>
        /// Hides the string-typed base property with an enum-typed one that is read once from
        /// AppConfigurationManager. It has no try block, so any exception from the lookup reaches
        /// the caller.
        /// </summary>
        new public LosslessIndicatorState DataLossIndicator
        {
            get
            {
                if (!_dataLossIndicator.HasValue)
                {
                    _dataLossIndicator = AppConfigurationManager.Instance.GetDataLossIndicator();
                }
                return _dataLossIndicator.Value;
            }
        }

        /// <summary>
        /// Returns the raw registry text on every get, which may be null. There is no setter, so
        /// the base "warning" default is visible only through a base reference.
        /// </summary>
        new public string LogLevel
        {
            get
            {
                try
                {
                    string logLevel = new AppStreamClientRegistryManager().GetSubKeyValue("LogLevel");
                    Log.Info("Log Level? : " + logLevel);
                    return logLevel;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading LogLevel from HKCU", e);
                }
                return null;
            }
        } 
        new public bool DebugWindowVisible
        {
            get
            {
                try
                {
                    // Only a value that parses as true shows the window; missing or malformed text
                    // means false.
                    if (!bool.TryParse(new AppStreamClientRegistryManager().GetSubKeyValue("ShowDebugWindow"), out bool getHardwareRenderingEnabled)) getHardwareRenderingEnabled = false;
                    return getHardwareRenderingEnabled;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading ShowDebugWindow from HKCU", e);
                }
                return false; 
            }
        }
        /// <summary>
        /// Emits 1 when QUIC is disabled in the registry and 0 otherwise. If the registry lookup
        /// failed, the cached value is still null, so reading .Value throws; that exception is
        /// caught and logged below.
        /// </summary>
        private void EmitQuicRegistrySettingMetric()
        {
            try
            {
                AppStreamMetricHandler.EmitCount("QuicDisabledInRegistry", !_isQuicTransportEnabled.Value ? 1 : 0);
            }
            catch (Exception exception)
            {
                Log.Error("Error while emitting QuicDisabledInRegistryMetric", exception);
            }
        }
        internal bool hasOldFormatFile = false;
    }
}
