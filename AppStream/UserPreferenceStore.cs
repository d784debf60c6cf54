/*
 * Keeps one process-wide map of string preferences in memory and mirrors it to a JSON file on
 * disk. The static constructor builds the single Instance. That instance's constructor loads the
 * file once or starts from an empty map, and every later read is served from memory. Put,
 * PutSubKey and Remove change the map and then call Save, which rewrites the whole file. Sub-keys
 * are kept by serializing a nested string-to-string map into the value of an outer key, which
 * GetSubKey and PutSubKey parse and rewrite. All public members lock the same object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Newtonsoft.Json;
using log4net;
using AppStream.Infrastructure;
using AppStream.Utils;

namespace AppStream
{
    public class UserPreferenceStore
    {
        [SuppressMessage("Design", "CA1859")]
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserPreferenceStore));

        public static UserPreferenceStore Instance { get; }

        /// <summary>
        /// Runs once, before Instance is first used, and points the store at user_preferences.json
        /// inside Constants.UserPreferenceStoreDir.
        /// </summary>
        static UserPreferenceStore()
        {
            Instance = new UserPreferenceStore(
                new AppStreamFileSystem(),
                GetUserPreferenceFilePath()
            );
        }

        /// <summary>
        /// Guards _preferenceDictionary in every public member; C# lock is reentrant for the owning
        /// thread, so Put and Remove can call Contains and Get while already holding it.
        /// </summary>
        private readonly Object _lock = new Object();
        private readonly IAppStreamFileSystem _fileSystem;
        private readonly String _preferenceFilePath;
        private readonly Dictionary<String,String> _preferenceDictionary;

        internal UserPreferenceStore(IAppStreamFileSystem fileSystem, string preferenceFilePath)
        {
            _fileSystem = fileSystem;
            _preferenceFilePath = preferenceFilePath;

            // Any exception while loading or creating the directory is logged and falls through to
            // an empty map, including the rethrow from CreateUserPreferenceDirectoryIfNotExists,
            // so a missing, unreadable or malformed file does not make construction fail.
            try
            {
                if (_fileSystem.FileExists(_preferenceFilePath))
                {
                    Log.Info("Loading user preferences from " + AppStreamUtils.GetMaskedFilePath(_preferenceFilePath));

                    // A file holding the JSON literal null deserializes to null, hence the
                    // fallback to an empty map.
                    _preferenceDictionary = JsonConvert.DeserializeObject<Dictionary<String, String>>(
                            _fileSystem.ReadAllText(_preferenceFilePath)
                        ) ?? new Dictionary<String, String>();

                    // Returning here skips the empty-map setup below, which runs only when the
                    // file is absent or loading threw.
                    return;
                }

                CreateUserPreferenceDirectoryIfNotExists();
            }
            catch (Exception ex)
            {
                Log.Error("Error while reading user preferences from " + AppStreamUtils.GetMaskedFilePath(_preferenceFilePath), ex);
            }

            Log.Info("Initializing an empty preference dictionary");
            _preferenceDictionary = new Dictionary<String, String>();
        }

        public bool Contains(String preferenceKey)
        {
            lock (_lock)
            {
                return _preferenceDictionary.ContainsKey(preferenceKey);
            }
        }

        // Returns preference value for given key if entry is present in preference dictionary,
        // returns null otherwise
        public String Get(String preferenceKey)
        {
            lock (_lock)
            {
                if (_preferenceDictionary.TryGetValue(preferenceKey, out String preferenceValue))
                {
                    return preferenceValue;
                }

                return null;
            }
        }

        // Sets preference value for given key, updates the existing mapping if entry is already present
        public void Put(String preferenceKey, String preferenceValue)
        {
            lock (_lock)
            {
                // no need to save file if the value does not change
                if (Contains(preferenceKey) && preferenceValue.Equals(Get(preferenceKey)))
                {
                    return;
                }

                // Save runs after the map is updated and rethrows if writing fails, so the caller
                // sees the exception while the new value stays in memory.
                _preferenceDictionary[preferenceKey] = preferenceValue;

                Save();
            }
        }

        // Returns preference sub value for given key and subkey if entry is present in preference dictionary,
        // returns null otherwise
        public String GetSubKey(String preferenceKey, String preferenceSubKey)
        {
            lock (_lock)
            {
                if (_preferenceDictionary.TryGetValue(preferenceKey, out String preferenceValue))
                {
                    try
                    {
                        // The outer value must be a JSON object of strings; for example, after
                        // PutSubKey("k", "a", "1") it holds {"a":"1"} and GetSubKey("k", "a")
                        // returns "1". A value that is not such JSON is logged and yields null.
                        Dictionary<String, String> preferenceSubValue = JsonConvert.DeserializeObject<Dictionary<String, String>>(preferenceValue);

                        if (preferenceSubValue != null && preferenceSubValue.TryGetValue(preferenceSubKey, out String preferenceSubValueString))
                        {
                            return preferenceSubValueString;
                        }
                    }
                    catch (JsonException e)
                    {
                        Log.Error("Error deserializing value for key " + preferenceKey, e);
                    }
                }

                return null;
            }
        }

        // Sets preference subValue for given key and subkey, updates the value with new subValue
        public void PutSubKey(String preferenceKey, String preferenceSubKey, String subValue)
        {
            lock (_lock)
            {
                Dictionary<String, String> existingSubValue;

                if (_preferenceDictionary.TryGetValue(preferenceKey, out String preferenceValue))
                {
                    try
                    {
                        // A stored value that fails to parse is replaced by a map holding only the
                        // new sub-key, so its earlier content is dropped at this save.
                        existingSubValue = JsonConvert.DeserializeObject<Dictionary<String, String>>(preferenceValue) ??
                                           new Dictionary<String, String>();
                    }
                    catch (JsonException e)
                    {
                        Log.Error("Error deserializing value for key " + preferenceKey, e);
                        existingSubValue = new Dictionary<String, String>();
                    }
                }
                else
                {
                    existingSubValue = new Dictionary<String, String>();
                }

                existingSubValue[preferenceSubKey] = subValue;
                _preferenceDictionary[preferenceKey] = JsonConvert.SerializeObject(existingSubValue);
                // Unlike Put, this writes the file even when the sub-value is unchanged.
                Save();
            }
        }

        // Removes preference value for given key if entry is present in preference dictionary
        public void Remove(String preferenceKey)
        {
            lock(_lock)
            {
                // Removing an absent key returns without writing the file.
                if (!Contains(preferenceKey))
                {
                    return;
                }

                _preferenceDictionary.Remove(preferenceKey);

                Save();
            }
        }

        private void Save()
        {
            try
            {
                Log.Info("Saving user preferences into file " + AppStreamUtils.GetMaskedFilePath(_preferenceFilePath));

                // The whole map is written each time, not just the changed entry.
                string json = JsonConvert.SerializeObject(_preferenceDictionary, Formatting.Indented
                );

                _fileSystem.WriteAllText(_preferenceFilePath, json);
            }
            catch (Exception ex)
            {
                Log.Error("Error while saving user preferences into file " + AppStreamUtils.GetMaskedFilePath(_preferenceFilePath), ex);

                throw;
            }
        }

        private void CreateUserPreferenceDirectoryIfNotExists()
        {
            try
            {
                // GetDirectoryName gives null for a root or null path, in which case there is no
                // directory to create.
                string preferenceDirectory = Path.GetDirectoryName(_preferenceFilePath);

                if (preferenceDirectory == null || _fileSystem.DirectoryExists(preferenceDirectory))
                {
                    return;
                }

                _fileSystem.CreateDirectory(preferenceDirectory);

                return;
            }
            catch (Exception ex)
            {
                Log.Error("Error while creating user preference directory for " + AppStreamUtils.GetMaskedFilePath(_preferenceFilePath), ex);

                // The rethrow reaches the constructor's catch, which logs again and starts with an
                // empty map.
                throw;
            }
        }

        private static string GetUserPreferenceFilePath()
        {
            return Path.Combine(Constants.UserPreferenceStoreDir, "user_preferences.json");
        }
    }
}
