/*
 * Supplies the AppStream variant of the viewer configuration with the same method surface as the
 * standard manager. Initialize ignores its arguments and returns a default instance, and the
 * shortcut, save and connection-file methods do nothing or report success. Several settings are
 * read on demand from AppStream registry sources instead, and the print-orientation, printer and
 * smart-card flags are cached in nullable fields after the first successful read. Each reader
 * catches and logs failures and then falls back to a fixed default or to the base value.
 */
using AppStream;
using DcvWpf;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ViewerApp.Configuration
{
    public sealed class AppStreamConfigurationManager : ApplicationConfiguration
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamConfigurationManager));

        /// <summary>
        /// Mirrors the standard manager's LoadResult, but Initialize here returns only Success.
        /// </summary>
        public enum Result { Success, LegacyDcvFileFormat, Exit, InvalidDcvFileFormat };

        /// <summary>
        /// commandArgs is not read, and dcvConnectionFileName is always null.
        /// </summary>
        public static AppStreamConfigurationManager.Result Initialize(string[] commandArgs, out AppStreamConfigurationManager configurationManager, out string dcvConnectionFileName)
        {
            var config = new AppStreamConfigurationManager();
            Result result = Result.Success;
            dcvConnectionFileName = null;

            configurationManager = config;
            return result;
        }

        public bool ApplyShortcut(string shortcut)
        {
            return true;
        }

        public string ReadAndCleanPass()
        {
            string ret = this.Password;
            this.Password = "";
            return ret;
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
        /// Declared with new, so it hides the base property only where the object is used through
        /// this type. A HardwareRenderingEnabled value of false forces Software; true, missing or
        /// unparsable values, and read errors fall through to the base setting. The value is read
        /// again on every get.
        /// </summary>
        public new string RendererType
        {
            get
            {
                try
                {
                    bool hardwareRendering;
                    if(!bool.TryParse(new AppStreamClientRegistryManager().GetSubKeyValue("HardwareRenderingEnabled"), out hardwareRendering))
                    {
                        // default true
                        hardwareRendering = true;
                    }

                    Log.Info($"Is hardware rendering enabled? : {hardwareRendering}");
                    if (!hardwareRendering)
                    {
                        return DcvWpf.RendererType.Software.ToString();
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading HardwareRenderingEnabled from HKCU", e);
                }

                return base.RendererType;
            }
        }


        /// <summary>
        /// Null until the first read succeeds; a read that throws leaves it null, so the next get
        /// tries again.
        /// </summary>
        private bool? _isAutoAdjustPrintOrientationEnabled;
        public bool EnablePrinterAutoPageOrientation
        {
            get
            {
                try
                {
                    if (_isAutoAdjustPrintOrientationEnabled.HasValue)
                    {
                        return _isAutoAdjustPrintOrientationEnabled.Value;
                    }
                    
                    bool result;
                    // A missing or unparsable value defaults to false and is cached like a real
                    // one.
                    if (!bool.TryParse(new AppStreamClientRegistryManager().GetSubKeyValue("AutoAdjustPrintOrientationEnabled"), out result))
                    {
                        // default false
                        result = false;
                    }

                    Log.Info($"Is Auto Adjust Print Orientation Enabled? : {result}");
                    _isAutoAdjustPrintOrientationEnabled = result;
                    return _isAutoAdjustPrintOrientationEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading AutoAdjustPrintOrientationEnabled from HKCU", e);
                }

                return false;
            }
        }

        private bool? _isPrinterRedirectionEnabled;
        public bool EnablePrinterRedirection
        {
            get
            {
                try
                {
                    // The AppStream disabled check is inverted and cached; if it throws, the
                    // getter returns true and leaves the cache empty, so later gets retry.
                    if (!_isPrinterRedirectionEnabled.HasValue)
                    {
                        _isPrinterRedirectionEnabled = !AppStream.AppConfigurationManager.Instance.IsPrinterRedirectionDisabled();
                    }

                    return _isPrinterRedirectionEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading EnablePrinterRedirection from registry", e);
                }

                return true;
            }
        }

        private bool? _isSmartCardRedirectionEnabled;
        public bool EnableSmartCardRedirection
        {
            get
            {
                try
                {
                    if (!_isSmartCardRedirectionEnabled.HasValue)
                    {
                        // Same caching and fallback as printer redirection: on error true is
                        // returned and the next get retries.
                        _isSmartCardRedirectionEnabled = !AppStream.AppConfigurationManager.Instance.IsSmartCardRedirectionDisabled();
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

        public string LogLevel
        {
            get
            {
                try
                {
                    // Read on every get without caching; null is returned when the read throws.
                    string result = new AppStreamClientRegistryManager().GetSubKeyValue("LogLevel");
                    Log.Info("Log Level? : " + result);
                    return result;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading LogLevel from HKCU", e);
                }

                return null;
            }
        }

        public bool DebugWindowVisible
        {
            get
            {
                try
                {
                    // Returns false on every get; no registry value is read.
                    return false;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading ShowDebugWindow from HKCU", e);
                }

                return false;
            }
        }
    }
}
