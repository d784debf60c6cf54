/*
 * Runs FileSystemRedirectionManager on in-memory implementations of its connection, redirection
 * component, environment and preference store, so no real drives are touched. Sharing and
 * unsharing go through StandInDrive, whose mount and unmount only switch Status. The label rules
 * are checked through the exception types that AddFolder throws. One
 * FileSystemRedirectionUserPreferenceStoreManager is passed to two managers to act as two sessions
 * that share saved preferences, and this is how the first test shows a saved share being restored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AppStream;
using AppStream.FileSystemRedirection;
using DcvWpf;
using Xunit;

namespace Program.Tests.AppStream.Redirection
{
    public class FileSystemRedirectionManagerTests
    {
        /// <summary>
        /// This is the only default folder StandInEnvironment reports, so every new manager starts
        /// with exactly this one entry.
        /// </summary>
        private const string Documents = @"C:\Users\me\Documents";

        private sealed class StandInDrive : IRedirectedDrive
        {
            public StandInDrive(string folder, string label)
            {
                Folder = folder;
                Label = label;
            }

            /// <summary>
            /// Handlers are accepted and dropped, so the tests read Status directly instead of
            /// listening for changes.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public string Folder { get; }
            public string Label { get; }
            public RedirectedDriveStatus Status { get; private set; } = RedirectedDriveStatus.Unshared;

            public Task MountAsync()
            {
                Status = RedirectedDriveStatus.Shared;
                return Task.CompletedTask;
            }

            public Task UnmountAsync()
            {
                Status = RedirectedDriveStatus.Unshared;
                return Task.CompletedTask;
            }
        }

        private sealed class StandInRedirection : IFileSystemRedirectionComponent
        {
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public FileSystemRedirectionStatus CurrentStatus => FileSystemRedirectionStatus.Available;
            public IRedirectedDrive CreateRedirectedDrive(string folder, string label) => new StandInDrive(folder, label);
        }

        private sealed class StandInConnection : IDcvConnection
        {
            public IDisplayComponent Display => null;
            public IInputComponent Input => null;
            public IAudioComponent Audio => null;
            public IStreamingComponent Webcam => null;
            public IUsbComponent Usb => null;
            public IPrinterComponent Printer => null;
            public IInformationComponent Info => null;
            public IFileStorageComponent FileStorage => null;
            /// <summary>
            /// This is the only component given a real object; the other members return null or do
            /// nothing.
            /// </summary>
            public IFileSystemRedirectionComponent FileSystemRedirection { get; } = new StandInRedirection();
            public bool IsConnected => true;
            public string ClientExtensionData { get; set; }
            public event EventHandler<DisconnectEventArgs> Disconnected { add { } remove { } }
            public void ResetIdleTimeout() { }
            public Task DisconnectAsync() => Task.CompletedTask;
        }

        private sealed class StandInEnvironment : IFileSystemRedirectionEnvironment
        {
            public ICollection<string> GetDefaultFolders() => new List<string> { Documents };
            public DriveInfo[] GetDrives() => Array.Empty<DriveInfo>();
            /// <summary>
            /// Every path counts as existing, so folder checks never fail on the file system.
            /// </summary>
            public bool DirectoryExists(string path) => true;
            public string GetDriveDisplayLabel(DriveInfo driveInfo) => null;
            public string GetDriveVolumeLabel(DriveInfo driveInfo) => null;
        }

        private sealed class MemoryPreferenceStore : IFileSystemRedirectionPreferenceStore
        {
            /// <summary>
            /// Lives as long as the store object, which lets saved preferences pass from one
            /// manager to the next.
            /// </summary>
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
            public bool Contains(string preferenceKey) => _values.ContainsKey(preferenceKey);
            public string Get(string preferenceKey) => _values.TryGetValue(preferenceKey, out var value) ? value : null;
            public void Put(string preferenceKey, string preferenceValue) => _values[preferenceKey] = preferenceValue;
        }

        private static FileSystemRedirectionManager NewSession(FileSystemRedirectionUserPreferenceStoreManager preferences)
        {
            // Each call builds a new manager and connection; only the preferences object passed in
            // is shared.
            return new FileSystemRedirectionManager(new StandInConnection(), preferences, new StandInEnvironment());
        }

        [Fact]
        public async Task AddedFolderIsSharedAndItsShareRestoredInTheNextSession()
        {
            var preferences = new FileSystemRedirectionUserPreferenceStoreManager(new MemoryPreferenceStore());
            var manager = NewSession(preferences);

            manager.AddFolder(@"D:\Projects");
            var projects = manager.GetFoldersCollection().Single(d => d.Folder == @"D:\Projects");
            // The label is derived from the path: as expected here, D:\Projects becomes
            // D_Projects.
            Assert.Equal("D_Projects", projects.Label);
            await manager.Share(projects);
            Assert.Equal(RedirectedDriveStatus.Shared, projects.Status);
            // The configuration is saved while the folder is shared. The unshare that follows is
            // not saved, so the next session still restores the folder as shared.
            manager.SaveCurrentConfiguration();
            await manager.Unshare(projects);
            Assert.Equal(RedirectedDriveStatus.Unshared, projects.Status);

            var next = NewSession(preferences);
            // The new manager reads the shared store and mounts the saved share; Documents was
            // never shared and stays unshared.
            await next.AutoSharePersistentFoldersAndDrives();

            Assert.Equal(RedirectedDriveStatus.Shared, next.GetFoldersCollection().Single(d => d.Folder == @"D:\Projects").Status);
            Assert.Equal(RedirectedDriveStatus.Unshared, next.GetFoldersCollection().Single(d => d.Folder == Documents).Status);
        }

        /// <summary>
        /// Each path breaks a different rule. The asterisk gives an invalid label. A name of
        /// Constants.MaxLabelSize characters plus the drive part is over the limit. Documents is
        /// already listed. C:\Users_me\Documents produces the same label as Documents, because both
        /// the separators and the existing underscore end up as underscores.
        /// </summary>
        public static TheoryData<string, Type> RefusedFolders() => new TheoryData<string, Type>
        {
            { @"D:\Projects\a*b", typeof(InvalidDriveLabelException) },
            { @"D:\" + new string('x', Constants.MaxLabelSize), typeof(DriveLabelLimitExceededException) },
            { Documents, typeof(DrivePathInUseException) },
            { @"C:\Users_me\Documents", typeof(DriveLabelInUseException) },
        };

        [Theory]
        [MemberData(nameof(RefusedFolders))]
        public void FoldersAreRefusedByTheLabelRules(string folder, Type expected)
        {
            var manager = NewSession(new FileSystemRedirectionUserPreferenceStoreManager(new MemoryPreferenceStore()));

            Assert.Throws(expected, () => manager.AddFolder(folder));
            // A refused folder leaves only the default Documents entry in the list.
            Assert.Single(manager.GetFoldersCollection());
        }
    }
}
