/*
 * Wraps the folder, drive and directory queries that redirection code needs, so those lookups can
 * be swapped without touching the real file system.
 */
using System.Collections.Generic;
using System.IO;

namespace AppStream.FileSystemRedirection
{
    internal interface IFileSystemRedirectionEnvironment
    {
        ICollection<string> GetDefaultFolders();
        DriveInfo[] GetDrives();
        bool DirectoryExists(string path);
        /// <summary>
        /// Display and volume labels are separate queries, and both take a DriveInfo such as one
        /// returned by GetDrives.
        /// </summary>
        string GetDriveDisplayLabel(DriveInfo driveInfo);
        string GetDriveVolumeLabel(DriveInfo driveInfo);
    }
}
