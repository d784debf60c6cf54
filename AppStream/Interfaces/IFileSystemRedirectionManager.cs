/*
 * Contract for the manager that keeps observable collections of redirected drives and folders,
 * shares and unshares them, and persists the current selection. Drives and default folders are
 * loaded into those collections, and sharing each item is asynchronous. Outcomes are reported
 * through RedirectedDriveEvent and AutoShareErrorEventHandler. The logical volume monitor arrives
 * through a setter rather than a constructor argument.
 */
using AppStream.FileSystemRedirection;
using AppStream.Utils.VolumeMonitor;
using DcvWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace AppStream.Interfaces
{
    public interface IFileSystemRedirectionManager
    {
        void LoadDrives();
        void LoadDefaultFolders();
        Task AutoSharePersistentFoldersAndDrives();
        Task Share(IRedirectedDrive redirectedDrive);
        Task Unshare(IRedirectedDrive redirectedDrive);
        /// <summary>
        /// Delete takes the drive type alongside the item, matching the separate drive and folder
        /// collections.
        /// </summary>
        void Delete(IRedirectedDrive redirectedDrive, RedirectedDriveType redirectedDriveType);
        void AddFolder(string folderPath);
        void ShareAll();
        void UnshareAll();
        void SaveCurrentConfiguration();
        ICollection<string> GetDefaultFolders();
        /// <summary>
        /// Both getters return ObservableCollection, so bound views see items as they are added or
        /// removed.
        /// </summary>
        ObservableCollection<IRedirectedDrive> GetDrivesCollection();
        ObservableCollection<IRedirectedDrive> GetFoldersCollection();
        event EventHandler<RedirectedDriveEventArgs> RedirectedDriveEvent;
        event EventHandler<AutoShareEventArgs> AutoShareErrorEventHandler;

        void SetLogicalVolumeMonitor(LogicalVolumeMonitor logicalVolumeMonitor);
        void RegisterFileRedirectionStatusChangeEvent();

        void SetAutoShareStatus(bool autoShareStatus);
    }

}
