using System;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// Exception thrown when mapHomeDrive is true or a share is selected to be mapped to drive but the drive is in use during initialization of drive mapping setup.
    /// </summary>
    public class DrivePathInUseException : Exception
    {
        /// <summary>
        /// Carries no message; the exception type alone tells the caller that the drive is taken.
        /// </summary>
        public DrivePathInUseException()
        {
        }
    }
}
