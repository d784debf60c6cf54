using DcvWpf;

namespace AppStream.Interfaces
{
    /// <summary>
    /// A shared drive or folder as it is kept in the user preferences between sessions.
    /// </summary>
    public class FileRedirectionUserPreference
    {
        /// <summary>
        /// The lower-case property names are the JSON names in the stored preferences; renaming one
        /// stops saved entries from loading.
        /// </summary>
        public string folderPath { get; set; }

        public RedirectedDriveType redirectedDriveType { get; set; }

        public string label { get; set; }

        public RedirectedDriveStatus redirectedDriveStatus { get; set; }

        /// <summary>
        /// With no parameterless constructor, Json.NET deserializes through this one by matching
        /// parameter names to properties.
        /// </summary>
        public FileRedirectionUserPreference(string folderPath, RedirectedDriveType redirectedDriveType, string label,
            RedirectedDriveStatus redirectedDriveStatus)
        {
            this.folderPath = folderPath;
            this.redirectedDriveType = redirectedDriveType;
            this.label = label;
            this.redirectedDriveStatus = redirectedDriveStatus;
        }
    }
}
