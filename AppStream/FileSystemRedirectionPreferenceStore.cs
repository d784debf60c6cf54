using System;

namespace AppStream
{
    /// <summary>
    /// A pass-through to the UserPreferenceStore singleton, so every instance reads and writes the
    /// same entries.
    /// </summary>
    internal sealed class FileSystemRedirectionPreferenceStore : IFileSystemRedirectionPreferenceStore
    {
        public bool Contains(String preferenceKey)
        {
            return UserPreferenceStore.Instance.Contains(preferenceKey);
        }

        // Returns preference value for given key if entry is present in preference dictionary,
        // returns null otherwise
        public String Get(String preferenceKey)
        {
            return UserPreferenceStore.Instance.Get(preferenceKey);
        }

        // Sets preference value for given key, updates the existing mapping if entry is already present
        public void Put(String preferenceKey, String preferenceValue)
        {
            UserPreferenceStore.Instance.Put(preferenceKey, preferenceValue);
        }
    }
}
