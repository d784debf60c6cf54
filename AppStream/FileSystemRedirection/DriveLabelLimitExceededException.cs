using System;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// Exception thrown when a drive or folder label is longer than allowed.
    /// </summary>
    public class DriveLabelLimitExceededException : Exception
    {
        /// <summary>
        /// Carries no message; the exception type alone tells the caller which check failed.
        /// </summary>
        public DriveLabelLimitExceededException()
        {
        }
    }
}
