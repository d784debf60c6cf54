/*
 * Looks up one string value by key in a JSON object file, reading and parsing the file again on
 * every call. A null path, a missing file, a missing key, a JSON null, or any read or parse
 * failure gives null, and failures are also logged as errors.
 */
namespace WorkSpacesApps.Windows.Common.Store
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using log4net;
    using Newtonsoft.Json;
    using WorkSpacesApps.Windows.Common.Settings;

    /// <summary>
    /// Reads the viewer's user preferences (a JSON object of strings) from the settings provider's preference file.
    /// </summary>
    public class UserPreferenceStore : IUserPreferenceStore
    {
        /// <summary>
        /// The key under which the viewer stores the last accessed region.
        /// </summary>
        internal const string LastAccessedRegionKey = "lastAccessedRegion";

        private static readonly ILog _log = LogManager.GetLogger(typeof(UserPreferenceStore));

        private readonly string _preferenceFilePath;

        public UserPreferenceStore(ISettingsProvider settingsProvider)
            : this(settingsProvider.UserPreferenceFilePath)
        {
        }

        /// <summary>
        /// Takes the path directly; UserProfileRegionDiscovery passes in whatever file it found,
        /// which may be null.
        /// </summary>
        internal UserPreferenceStore(string preferenceFilePath)
        {
            _preferenceFilePath = preferenceFilePath;
        }

        /// <inheritdoc />
        public string GetLastAccessedRegion()
        {
            return GetUserPreference(LastAccessedRegionKey);
        }

        /// <inheritdoc />
        public string GetUserPreference(string preferenceKey)
        {
            try
            {
                if (_preferenceFilePath != null && File.Exists(_preferenceFilePath))
                {
                    // Keys are matched case-sensitively, since the dictionary is built with the
                    // default comparer.
                    var preferences = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_preferenceFilePath));
                    // A file holding the JSON literal null deserializes to a null dictionary,
                    // hence the null check.
                    if (preferences != null && preferences.TryGetValue(preferenceKey, out var value))
                    {
                        return value;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error while reading user preferences", e);
            }

            return null;
        }
    }
}
