/*
 * Persists the shared drive and folder entries as JSON in a preference store, with one value per
 * drive type. A write serializes the whole label-to-preference dictionary under a key made from a
 * fixed prefix and the drive type. A read looks up the same key and deserializes it, giving an
 * empty dictionary when nothing is stored.
 */
using System.Collections.Generic;
using AppStream.Interfaces;
using log4net;
using Newtonsoft.Json;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// Keeps the shared drives and folders (label to preference, one entry per drive type) in the user preference store.
    /// </summary>
    public class FileSystemRedirectionUserPreferenceStoreManager : IFileSystemRedirectionUserPreferenceStoreManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileSystemRedirectionUserPreferenceStoreManager));

        private const string PreferenceKeyPrefix = "fileSystemRedirection";

        private readonly IFileSystemRedirectionPreferenceStore _preferenceStore;

        public FileSystemRedirectionUserPreferenceStoreManager() : this(new FileSystemRedirectionPreferenceStore())
        {
        }

        internal FileSystemRedirectionUserPreferenceStoreManager(IFileSystemRedirectionPreferenceStore preferenceStore)
        {
            _preferenceStore = preferenceStore;
        }

        public void PutPersistentValue(RedirectedDriveType redirectedDriveType,
            Dictionary<string, FileRedirectionUserPreference> keyValuePairs)
        {
            Log.Info($"Saving {keyValuePairs.Count} {redirectedDriveType} entries in user preferences.");
            // Each call serializes the full dictionary as one JSON object keyed by label.
            _preferenceStore.Put(GetPreferenceKey(redirectedDriveType), JsonConvert.SerializeObject(keyValuePairs));
        }

        public Dictionary<string, FileRedirectionUserPreference> GetPersistentValue(RedirectedDriveType redirectedDriveType)
        {
            var value = _preferenceStore.Get(GetPreferenceKey(redirectedDriveType));
            // A missing or empty value reads as no entries rather than as an error.
            if (string.IsNullOrEmpty(value))
            {
                return new Dictionary<string, FileRedirectionUserPreference>();
            }

            // The literal JSON null deserializes to null, hence the fallback; malformed JSON
            // throws a JsonException to the caller.
            return JsonConvert.DeserializeObject<Dictionary<string, FileRedirectionUserPreference>>(value)
                   ?? new Dictionary<string, FileRedirectionUserPreference>();
        }

        private static string GetPreferenceKey(RedirectedDriveType redirectedDriveType)
        {
            // Enum ToString gives the member name, so each drive type gets its own key; a member
            // named X gives "fileSystemRedirectionX".
            return PreferenceKeyPrefix + redirectedDriveType;
        }
    }
}
