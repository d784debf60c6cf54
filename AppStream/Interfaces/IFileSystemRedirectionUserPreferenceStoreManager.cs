/*
 * Stores and loads preferences grouped by drive type. Each type maps to a dictionary from a string
 * key to its FileRedirectionUserPreference, and the whole dictionary is written or read at once.
 */
using System.Collections.Generic;

namespace AppStream.Interfaces
{
    public interface IFileSystemRedirectionUserPreferenceStoreManager
    {
        void PutPersistentValue(RedirectedDriveType redirectedDriveType,
            Dictionary<string, FileRedirectionUserPreference> keyValuePairs);

        Dictionary<string, FileRedirectionUserPreference>
            GetPersistentValue(RedirectedDriveType redirectedDriveType);
    }

}
