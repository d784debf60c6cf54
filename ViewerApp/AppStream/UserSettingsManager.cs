/*
 * Keeps one user's client settings as a UserSettingsData object, stored as JSON in the
 * UserPreferenceStore under a subkey that is a SHA-256 hash of account id, stack name and user
 * name. Configure must run first, because it derives that key and loads the settings. Until then,
 * reads return an empty string and writes and clears are skipped with a warning. Settings are read
 * and written by property name through reflection, and each change rewrites the whole object to
 * the store.
 */
using Newtonsoft.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;
using AppStream.Log;
using AppStream.Model;
using System;

namespace AppStream
{
    public class UserSettingsManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserSettingsManager));
        private static readonly UserPreferenceStore _preferenceStore = UserPreferenceStore.Instance;
        public static UserSettingsManager Instance { get; } = new UserSettingsManager();
        private Model.UserSettingsData _userSettings;
        /// <summary>
        /// A null or empty _userKey marks the manager as not configured.
        /// </summary>
        private string _userKey;

        /// <summary>
        /// Must be called once the start-streaming request is available, because GenerateUserKey
        /// reads its user name.
        /// </summary>
        public void Configure()
        {
            _userKey = GenerateUserKey();
            LoadUserSettings();
        }

        private bool IsConfigured()
        {
            if(string.IsNullOrEmpty(_userKey))
            {
                Log.Warn("Cannnot Load/Save UserSettings, UserSettingsManager is not configured");
                return false;
            }
            return true;
        }

        private void LoadUserSettings()
        {
            if(!IsConfigured())
                return;
            
            string serializedSettings = _preferenceStore.GetSubKey(Constants.UserClientSettings, _userKey);
            
            // Nothing stored under this key means defaults are kept in memory; nothing is written
            // until a change is saved.
            if (string.IsNullOrEmpty(serializedSettings))
            {
                _userSettings = new Model.UserSettingsData();
                return;
            }

            try
            {
                // Stored JSON that reads as null and unreadable JSON both fall back to defaults.
                _userSettings = JsonConvert.DeserializeObject<Model.UserSettingsData>(serializedSettings) ?? new Model.UserSettingsData();
            }
            catch(Exception ex)
            {
                Log.Error("Failed to deserialize user settings", ex);
                _userSettings = new Model.UserSettingsData();
            }
            
        }

        private void SaveUserSettings()
        {
            if(!IsConfigured())
                return;
            
            try
            {
                string serializedSettings = JsonConvert.SerializeObject(_userSettings);
                _preferenceStore.PutSubKey(Constants.UserClientSettings, _userKey, serializedSettings);
            }
            catch(Exception ex) 
            {
                Log.Error("Failed to serialize and save user settings", ex);
                // The error is rethrown after logging, so SaveValue and the Clear methods pass
                // storage and serialization errors on to their callers.
                throw;
            }
        }

        public void SaveValue(string key, string value)
        {
            // Builder sessions never store settings, and this check runs before the configuration
            // check.
            if (AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder)
                return;

            if (!IsConfigured())
                return;
            
            // key must be the exact, case-sensitive name of a public UserSettingsData property,
            // e.g. MicrophoneStatus; the value is assigned as a string, so the property must
            // accept one.
            PropertyInfo propertyInfo = typeof(Model.UserSettingsData).GetProperty(key);
            if (propertyInfo != null && propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(_userSettings, value);
                SaveUserSettings();
                Log.Debug($"Saved setting {key} with value {value} for user key {_userKey}");
            }
            else
            {
                Log.Warn("Attempted to save invalid setting: " + key);
            }
        }

        public string ReadValue(string key)
        {
            if (!IsConfigured())
                return string.Empty;
            
            var propertyInfo = typeof(Model.UserSettingsData).GetProperty(key);
            // Unknown property names and null values both read as an empty string.
            return propertyInfo?.GetValue(_userSettings)?.ToString() ?? string.Empty;
        }


        public void ClearMediaSettings()
        {
            if(!IsConfigured())
                return;

            // The statuses are stored as the string False, in the same string form SaveValue
            // writes.
            _userSettings.MicrophoneStatus = false.ToString();
            _userSettings.WebcamStatus = false.ToString();
            SaveUserSettings();
            Log.Info("Cleared user audio and video settings");
        }

        public void ClearAllUserSettings()
        {
            if(!IsConfigured())
                return;
            
            // A fresh object resets every property to its UserSettingsData default before it is
            // saved.
            _userSettings = new Model.UserSettingsData();
            SaveUserSettings();
            Log.Info($"Cleared all settings for user key {_userKey}");
        }

        private string GenerateUserKey()
        {
            // hash values of awsAccountId:stackId:userId This is filtered on the backend
            // The backend API will only return preferences for when the hash is referring to the active user.
            string awsAccountId = AppStreamClientMetadataFactory.AwsAccountId;
            string stackName = AppStreamClientMetadataFactory.StackName;
            string userName = AppStreamClientMetadataFactory.StartStreamingRequest.UserName;

            Log.Debug($"Forming SHA value of {awsAccountId}:{stackName}:{userName}.");

            // never log the actual hash as it is PII
            using (var sha256Hash = SHA256.Create())
            {
                // The hash input is the UTF-8 bytes of the colon-joined values, e.g.
                // 123:StackA:user1.
                var bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes($"{awsAccountId}:{stackName}:{userName}"));
                // BitConverter gives dash-separated uppercase pairs such as 0A-1B; removing the
                // dashes and lowering the case gives a 64-character lowercase hex key.
                return BitConverter.ToString(bytes).Replace("-", "").ToLower();
            }
        }
    }
}
