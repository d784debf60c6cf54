using System;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// Exception thrown when a drive or folder label contains a character that is not allowed.
    /// </summary>
    public class InvalidDriveLabelException : Exception
    {
        public InvalidDriveLabelException()
        {
        }
    }
}
