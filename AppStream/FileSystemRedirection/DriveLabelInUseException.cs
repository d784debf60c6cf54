using System;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// Exception thrown when a drive or folder label is already used by another shared drive or folder.
    /// </summary>
    public class DriveLabelInUseException : Exception
    {
        /// <summary>
        /// Carries no message; the exception type alone tells the caller which check failed.
        /// </summary>
        public DriveLabelInUseException()
        {
        }
    }
}
