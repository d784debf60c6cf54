/*
 * Builds the viewer's settings from three sources in turn: values stored through the
 * registry-backed saver, an optional INI connection file, and the command line. Initialize
 * reflects over the instance properties and reads each one's ConfigProperty attribute, skipping
 * Application-type ones. For the rest it binds a parser, feeds in any stored value and registers a
 * Mono.Options option. It then parses the arguments to find a connection file, reads that file,
 * and parses the arguments again so command-line values override file values. A bare positional
 * argument is treated as a shortcut URI, which ApplyShortcut splits into host, port, user,
 * password, session, auth token and web path, and the Save methods write the attributed properties
 * back to the saver or to an INI file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using DcvWpf;
using Mono.Options;
using ViewerApp.Shortcuts;
using ViewerApp.Security;
using ViewerApp.Common;
using Newtonsoft.Json;
using ViewerApp.Resources;

namespace ViewerApp
{
    /// <summary>
    /// Instances are created only through Initialize, because the constructor is private.
    /// </summary>
    public sealed class ConfigurationManager : ApplicationConfiguration
    {
        /// <summary>
        /// Format strings accepted for the format key in the version section of a connection file;
        /// any other non-empty value yields InvalidDcvFileFormat.
        /// </summary>
        private static List<string> dcvConnectionFileFormats = new List<string> {"1.0"};
        /// <summary>
        /// Written as the format key in the version section by SaveConnectionFile.
        /// </summary>
        private static string currentDcvConnectionFileFormat = "1.0";

        /// <summary>
        /// Includes non-public instance properties, so attributed settings need not be public to be
        /// loaded from the store and from connection files, or to be saved to a connection file.
        /// </summary>
        private static BindingFlags PropertiesFlag =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Last shortcut text taken from the command line or ApplyShortcut, kept only when it
        /// carries no password or auth token; SaveLatestShortcut adds it to the shortcut history.
        /// </summary>
        private string latestShortcut;
        internal bool hasOldFormatFile = false;

        private Logger logger = new Logger("");

        /// <summary>
        /// Persistence backend behind LoadSettings, LoadListSetting and both SaveSetting overloads.
        /// </summary>
        private ISettingSaver saver = new RegistryManager();

        private ConfigurationManager()
        {
        }
        /// <summary>
        /// Returns Exit with configurationManager set to null for --help or --version; otherwise it
        /// returns Success, LegacyDcvFileFormat or InvalidDcvFileFormat according to the connection
        /// file. dcvConnectionFileName receives the full path only when that file exists.
        /// </summary>
        public static ConfigurationManager.LoadResult Initialize(string[] commandArgs, out ConfigurationManager configurationManager, out string dcvConnectionFileName)
        {
            var config = new ConfigurationManager();
            ConfigurationManager.LoadResult result = ViewerApp.ConfigurationManager.LoadResult.Success;

            // Load list attributes from registry
            string[] shortcutHistoryList = config.LoadListSetting(nameof(ShortcutHistory));
            // The history sets are loaded here because the property loop below reads only single
            // string values; a null result keeps the property's default set.
            if (shortcutHistoryList != null)
            {
                config.ShortcutHistory = new HashSet<string>(shortcutHistoryList);
            }

            string[] usersHistoryList = config.LoadListSetting(nameof(UsersHistory));
            if (usersHistoryList != null)
            {
                config.UsersHistory = new HashSet<string>(usersHistoryList);
            }

            bool showhelp = false;
            bool showversion = false;
            string connectionFileName = null;
            dcvConnectionFileName = null;

            // The fixed options are declared here, and the loop below appends one option per
            // attributed property before any Parse call.
            var p = new OptionSet()
            {
                { "DCV Viewer " + Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                { "Usage: dcvviewer [[scheme://][username@]host[:port][#session-id] | connection-file] [OPTIONS]+" },
                { string.Empty },
                { "h|help", "Show this message and exit", v => showhelp = true },
                {
                    "version", "Show application version",
                    v =>
                    {
                        Console.WriteLine("DCV Viewer " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        showversion = true;
                    }
                },
                {
                    "connection-file=", "Specify connection file",
                    v => { connectionFileName = v; }
                },
                {
                    "<>", v =>
                    {
                        // The <> handler receives each argument that matches no option. An
                        // existing file path is checked first, so an argument naming a file is
                        // never taken as a host.
                        v = v.Trim();
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            if (File.Exists(v))
                            {
                                connectionFileName = v;
                            }
                            else
                            {
                                // Unmatched arguments starting with - or / are reported and
                                // ignored rather than treated as host names.
                                if (v[0] == '-' || v[0] == '/')
                                {
                                    Console.WriteLine();
                                    Console.WriteLine("Warning: unknown option {0}", v);
                                    Console.WriteLine();
                                    return;
                                }

                                // Only the last shortcut argument is kept, and it is applied after
                                // both parses, so its non-empty parts override file and option
                                // values.
                                config.latestShortcut = v;
                            }
                        }
                    }
                }
            };

            // Read all the settings from registry and set the private attributes

            var properties = config.GetType().GetProperties(PropertiesFlag);
            foreach (PropertyInfo property in properties)
            {
                ConfigProperty attr =
                    property.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault() as ConfigProperty;
                // Application-type properties get no parser, no stored value and no command-line
                // option.
                if (attr.ConfigType == ConfigType.Application)
                {
                    continue;
                }

                // MakeParser binds the attribute to this property on config, which is what lets
                // ParseValue serve as the option's action.
                attr.MakeParser(property, config);
                if (attr.LoadableFromPersistentStore)
                {
                    // Stored values are applied first so that the connection file and the command
                    // line can override them; a value that fails to parse is ignored and the
                    // default stays.
                    string val = config.LoadSettings(property.Name);
                    if (!string.IsNullOrEmpty(val))
                    {
                        try
                        {
                            attr.ParseValue(val);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                p.Add(attr.CommandLineAttributeName, attr.Description, attr.ParseValue, attr.CommandLineHidden);
            }

            try
            {
                // The first parse captures the connection-file and shortcut arguments and the help
                // and version flags; it also applies option values, which the connection file may
                // then overwrite.
                p.Parse(commandArgs);
            }
            catch (Exception)
            {
                // If there are errors while parsing then we bail out hard
                configurationManager = new ConfigurationManager();
                return ConfigurationManager.LoadResult.Success;
            }

            // If the options are called -- version or -help, show and exit
            if (showversion)
            {
                // Version takes precedence when both flags are present; its text was already
                // printed by the option's action.
                configurationManager = null;
                return ConfigurationManager.LoadResult.Exit;
            }

            if (showhelp)
            {
                p.WriteOptionDescriptions(Console.Out);
                configurationManager = null;
                return ConfigurationManager.LoadResult.Exit;
            }

            if (!string.IsNullOrEmpty(connectionFileName))
            {
                string rfdFile = null;
                try
                {
                    // GetFullPath throws on malformed paths; rfdFile then stays null, and
                    // File.Exists(null) returns false, so the file is skipped.
                    rfdFile = Path.GetFullPath(connectionFileName);
                }
                catch (Exception)
                {
                }

                if (File.Exists(rfdFile))
                {
                    var ini = new IniManager(rfdFile);
                    dcvConnectionFileName = rfdFile;
                    string format = ini.Read("version", "format");

                    // A file without a format key is reported as legacy, and none of its settings
                    // are read.
                    if (string.IsNullOrEmpty(format))
                    {
                        result = ConfigurationManager.LoadResult.LegacyDcvFileFormat;
                    }
                    else if (!dcvConnectionFileFormats.Contains(format))
                    {
                        result = ConfigurationManager.LoadResult.InvalidDcvFileFormat;
                    }
                    else
                    {
                        try
                        {
                            // Each setting is read from the INI section named by
                            // ConfigTypeToString, under ConnectionFileAttributeName if set, else
                            // under the property name. For example, a Connect-type property Host
                            // with no alternate name is read from key Host in section Connect.
                            foreach (PropertyInfo property in config.GetType().GetProperties(PropertiesFlag))
                            {
                                ConfigProperty attribute =
                                    property.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault() as
                                        ConfigProperty;
                                if (attribute.ConfigType == ConfigType.Application)
                                {
                                    continue;
                                }

                                attribute.MakeParser(property, config);

                                string settingName = property.Name;
                                if (!string.IsNullOrEmpty(attribute.ConnectionFileAttributeName))
                                {
                                    settingName = attribute.ConnectionFileAttributeName;
                                }

                                string val = ini.Read(ConfigTypeToString(attribute.ConfigType), settingName);
                                if (!string.IsNullOrEmpty(val))
                                {
                                    attribute.ParseValue(val);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // If reading any value throws, config is replaced with a fresh
                            // instance and InvalidDcvFileFormat is reported.
                            config = new ConfigurationManager();
                            result = ConfigurationManager.LoadResult.InvalidDcvFileFormat;
                        }
                    }
                }
            }

            try
            {
                // The second parse over the same arguments lets command-line options override
                // values read from the connection file.
                p.Parse(commandArgs);
            }
            catch (Exception)
            {
                // If there are errors while parsing then we bail out hard
                configurationManager = new ConfigurationManager();
                return ConfigurationManager.LoadResult.Success;
            }

            if (!string.IsNullOrEmpty(config.latestShortcut))
            {
                config.ApplyShortcut(config.latestShortcut);
            }

            if (!string.IsNullOrEmpty(config.WebUrlPath))
            {
                // Forces exactly one leading slash: "web" and "//web" both become "/web".
                config.WebUrlPath = "/" + config.WebUrlPath.TrimStart('/');
            }

            configurationManager = config;
            return result;
        }

        /// <summary>
        /// Returns false only when the text cannot be parsed as a URI, and in that case no property
        /// or latestShortcut is changed.
        /// </summary>
        public bool ApplyShortcut(string shortcut)
        {
            string fullshortcut = string.Empty;

            // Check if user has provided the scheme in the shortcut or not
            string[] scheme = shortcut.Split(new string[] { "://"}, StringSplitOptions.None);
            if(scheme.Length == 1)
            {
                // Scheme is not provided in command. Adding scheme for parsing URI.
                fullshortcut = "dcv://" + shortcut;
            }
            else if (scheme.Length >= 2)
            {
                fullshortcut = shortcut;
            }

            Uri uri = null;
            try
            {
                uri = new Uri(fullshortcut);
            }
            catch
            {
            }

            if (uri == null)
            {
                return false;
            }

            // Fill port with default value in case of port not provided.
            uint port = 0;
            if (!uri.IsDefaultPort)
            {
                port = (uint)uri.Port;
            }
            else
            {
                // If scheme is unknown, the DCV port is used.
                switch (uri.Scheme)
                {
                    case "http":
                        port = 80;
                        break;
                    case "https":
                        port = 443;
                        break;
                    case "dcv":
                    default:
                        port = 8443;
                        break;
                }
            }

            string sessionId = null;
            if (!string.IsNullOrWhiteSpace(uri.Fragment))
            {
                // Fragment includes the leading '#', which is dropped: "#console" gives "console".
                sessionId = uri.Fragment.Remove(0, 1);
            }

            string user = null, pass = null;
            if (!string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                // User info containing more than one colon sets neither user nor password.
                string[] userparts = uri.UserInfo.Split(new string[] {":"}, StringSplitOptions.None);
                if (userparts.Length == 1)
                {
                    user = userparts[0];
                }
                else if (userparts.Length == 2)
                {
                    user = userparts[0];
                    pass = userparts[1];
                }
            }

            // Parse all the query parameters
            string authToken = null;
            if (!string.IsNullOrWhiteSpace(uri.Query))
            {
                NameValueCollection queryParsed = HttpUtility.ParseQueryString(uri.Query);
                // Only authToken is read from the query; other parameters are ignored.
                authToken = queryParsed.Get("authToken");
            }

            // The shortcut text is remembered for history only when it has no password or auth
            // token, so SaveLatestShortcut never stores either of them as part of a shortcut.
            if (string.IsNullOrEmpty(pass) && string.IsNullOrEmpty(authToken))
            {
                this.latestShortcut = shortcut;
            }
            else
            {
                this.latestShortcut = null;
            }

            // Port is assigned only together with a host, so a URI without a host leaves both
            // unchanged.
            if (!string.IsNullOrEmpty(uri.Host))
            {
                this.Host = uri.Host;
                this.Port = port;
            }

            if (!string.IsNullOrEmpty(user))
            {
                this.User = user;
            }

            if (!string.IsNullOrEmpty(pass))
            {
                this.Password = pass;
            }

            if (!string.IsNullOrEmpty(sessionId))
            {
                this.SessionId = sessionId;
            }

            if (!string.IsNullOrEmpty(authToken))
            {
                this.AuthToken = authToken;
            }

            string path = uri.AbsolutePath.Remove(0, 1);

            if (!string.IsNullOrEmpty(path))
            {
                WebUrlPath = "/" + path.TrimStart('/');
            }

            return true;
        }

        /// <summary>
        /// Returns the password and blanks the stored copy, so a second call returns an empty
        /// string.
        /// </summary>
        public string ReadAndCleanPass()
        {
            string ret = this.Password;
            this.Password = "";
            return ret;
        }

        /// <summary>
        /// Adds the remembered shortcut, or else the host, together with the user, to history sets
        /// that ignore duplicates, then persists both lists.
        /// </summary>
        public void SaveLatestShortcut()
        {
            if (!string.IsNullOrEmpty(this.latestShortcut))
            {
                // A custom shortcut, we save as it is.
                this.ShortcutHistory.Add(this.latestShortcut);
            }
            else if (!string.IsNullOrEmpty(this.Host))
            {
                // A shortcut object -> Save the host name
                this.ShortcutHistory.Add(this.Host);
            }

            if (!string.IsNullOrEmpty(this.User))
            {
                this.UsersHistory.Add(this.User);
            }

            this.SaveSetting(nameof(ShortcutHistory));
            this.SaveSetting(nameof(UsersHistory));
        }

        /// <summary>
        /// Writes the format key first, then each ConnectionFileSavable property whose value is not
        /// null, using the same section and key layout that Initialize reads. Any exception is
        /// logged and yields false.
        /// </summary>
        public bool SaveConnectionFile(string fileName)
        {
            try
            {
                var ini = new IniManager(fileName);
                // Save version
                ini.Write("version", "format", currentDcvConnectionFileFormat);

                foreach (PropertyInfo property in this.GetType().GetProperties(PropertiesFlag))
                {
                    ConfigProperty attribute =
                        property.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault() as
                            ConfigProperty;
                    if (attribute.ConnectionFileSavable)
                    {
                        var val = property.GetValue(this);
                        if (val != null)
                        {
                            // Values are written with ToString, so they reload only if that text
                            // parses back through the property's ConfigProperty parser.
                            ini.Write(ConfigTypeToString(attribute.ConfigType), string.IsNullOrEmpty(attribute.ConnectionFileAttributeName) ? property.Name : attribute.ConnectionFileAttributeName, val.ToString());
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                this.logger.Warn(e, "Unable to save the connection into the file: {0}", fileName);
                return false;
            }
        }

        public void SaveSetting(List<string> PropertyNames)
        {
            foreach (string property in PropertyNames)
            {
                SaveSetting(property);
            }
        }

        /// <summary>
        /// GetProperty is called without binding flags, so only public properties are found and
        /// unknown names are ignored. Debug settings are never persisted, and non-persistent ones
        /// only log a warning.
        /// </summary>
        public void SaveSetting(string property)
        {
            PropertyInfo pi = this.GetType().GetProperty(property);
            if (pi == null)
            {
                return;
            }

            ConfigProperty attribute =
                pi.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault() as ConfigProperty;
            if (attribute.ConfigType == ConfigType.Debug)
            {
                return;
            }

            if (!attribute.LoadableFromPersistentStore)
            {
                this.logger.Warn("Cannot save not persistent setting {0}", property);
                return;
            }

            // String sets go through SaveList so LoadListSetting can read them back as arrays;
            // other values go through Save. Both are tagged with the ConfigType name, the same way
            // the load helpers pass it.
            if (pi.PropertyType == typeof(HashSet<string>))
            {
                var strSet = pi.GetValue(this) as HashSet<string>;
                if (strSet != null)
                {
                    this.saver?.SaveList(pi.Name, strSet.ToArray(), new string[] {attribute.ConfigType.ToString()});
                }
            }
            else
            {
                var value = pi.GetValue(this);
                if (value != null)
                {
                    this.saver?.Save(pi.Name, value, new string[] {attribute.ConfigType.ToString()});
                }
            }
        }

        /// <summary>
        /// Returns the raw stored string for a public property, or null when no property has that
        /// name.
        /// </summary>
        private string LoadSettings(string property)
        {
            PropertyInfo pi = this.GetType().GetProperty(property);
            if (pi == null)
            {
                return null;
            }

            var attribute =
                pi.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault() as ConfigProperty;

            return this.saver?.Load(pi.Name, new string[] {attribute.ConfigType.ToString()});
        }

        private string[] LoadListSetting(string property)
        {
            PropertyInfo pi = this.GetType().GetProperty(property);
            if (pi == null)
            {
                return null;
            }

            var attribute =
                pi.GetCustomAttributes(typeof(ConfigProperty), false).FirstOrDefault() as ConfigProperty;

            return this.saver?.LoadList(pi.Name, new string[] {attribute.ConfigType.ToString()});
        }

        /// <summary>
        /// Maps a ConfigType to an INI section name: KeyboardShortcuts becomes
        /// "keyboard-shortcuts", and every other value keeps its enum name, e.g. Options becomes
        /// "Options".
        /// </summary>
        private static string ConfigTypeToString(ConfigType type)
        {
            switch (type)
            {
                case ConfigType.Connect:
                    break;
                case ConfigType.Options:
                    break;
                case ConfigType.KeyboardShortcuts:
                    return "keyboard-shortcuts";
                case ConfigType.Debug:
                    break;
                case ConfigType.Application:
                    break;
                default:
                    break;
            }

            return type.ToString();
        }

        /// <summary>
        /// Exit tells the caller to stop after printing help or version text; the two file results
        /// are returned together with a configuration.
        /// </summary>
        public enum LoadResult
        {
            Success,
            LegacyDcvFileFormat,
            Exit,
            InvalidDcvFileFormat
        }
    }

    internal static class ConfManagerExtentions
    {
        internal static ProxyTypeEnum ProxyTypeFromString(string proxyType)
        {
            // Matching ignores case, and unlisted strings map to System, like "system" itself:
            // "SOCKS" gives Socks5, "proxy" gives System.
            switch (proxyType.ToLower())
            {
                case "none":
                case "direct":
                    return ProxyTypeEnum.None;
                case "http":
                    return ProxyTypeEnum.Http;
                case "socks":
                case "socks5":
                    return ProxyTypeEnum.Socks5;
                case "ntlm":
                    return ProxyTypeEnum.NTLM;
                case "system":
                default:
                    return ProxyTypeEnum.System;
            }
        }

        internal static ProxyTypeEnum GetProxyEnum(this ApplicationConfiguration c)
        {
            return ProxyTypeFromString(c.ProxyType);
        }
    }


    /// <summary>
    /// Produces only the unit label for a latency in milliseconds: values under 1000 give "ms" and
    /// others "s", e.g. 250 gives "ms" and 1500 gives "s". The value must be a boxed long, and
    /// there is no reverse conversion.
    /// </summary>
    internal class LatencyUnitConverter : System.Windows.Data.IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            var lat = (long) value;
            if (lat < 1000)
            {
                return "ms";
            }

            return "s";
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
