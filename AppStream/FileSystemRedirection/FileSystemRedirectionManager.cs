/*
 * Keeps the client's list of redirected local folders and drives for a remote session, and mounts,
 * unmounts, saves and restores them. The constructor builds two observable collections from
 * default folders, the drives that are present and saved user preferences. Two sets of paths and
 * labels, which span both collections, stop any path or label from being added twice. Share,
 * Unshare and automatic re-sharing report results through events and count metrics. Logical volume
 * events add or remove drives while the client runs. SaveCurrentConfiguration writes the
 * collections to the preference store, and auto-share reads the saved shared states back from it.
 */
using AppStream.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using AppStream.Utils.VolumeMonitor;
using DcvWpf;

using static AppStream.Log.AppStreamMetricHandler;
using AppStream.Log;
using log4net;
using AppStream.Properties;
using AppStream.Utils;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// Implements the manager interface on top of the connection's FileSystemRedirection object,
    /// which creates every redirected drive entry and reports whether redirection is available.
    /// </summary>
    public class FileSystemRedirectionManager : IFileSystemRedirectionManager
    {
        private readonly IFileSystemRedirectionEnvironment _environment;
        private IDcvConnection DcvConnection { get; set; }
        private IFileSystemRedirectionUserPreferenceStoreManager UserPreferenceStoreManager { get; set; }
        /// <summary>
        /// Filled once from the environment in the constructor; LoadDefaultFolders enumerates it,
        /// so it must be set before that call.
        /// </summary>
        private ICollection<string> _defaultFolders;
        /// <summary>
        /// Saved folder preferences keyed by label; refreshed by LoadSavedFolders and read by
        /// auto-share to decide what to mount again.
        /// </summary>
        private Dictionary<string, FileRedirectionUserPreference> _fileRedirectionFolders;
        /// <summary>
        /// Saved drive preferences keyed by label, loaded and used in the same way as the folder
        /// preferences.
        /// </summary>
        private Dictionary<string, FileRedirectionUserPreference> _fileRedirectionDrives;
        /// <summary>
        /// Holds the path of every entry in both collections; AddInCollections adds to it and
        /// DeleteFromCollection removes from it, so a path appears at most once across drives and
        /// folders.
        /// </summary>
        private readonly HashSet<string> _pathSet = new HashSet<string>();
        /// <summary>
        /// Holds the label of every entry in both collections and is kept in step with the path
        /// set, because two different paths can still produce the same label.
        /// </summary>
        private readonly HashSet<string> _labelSet = new HashSet<string>();
        public ObservableCollection<IRedirectedDrive> DrivesCollection { get; set; } = new ObservableCollection<IRedirectedDrive>();
        public ObservableCollection<IRedirectedDrive> FoldersCollection { get; set; } = new ObservableCollection<IRedirectedDrive>();
        public event EventHandler<RedirectedDriveEventArgs> RedirectedDriveEvent;
        public event EventHandler<AutoShareEventArgs> AutoShareErrorEventHandler;

        /// <summary>
        /// Guards the auto-share flag so that concurrent auto-share requests can't both pass the
        /// check and start mounting.
        /// </summary>
        private readonly object _autoShareLock = new object();
        /// <summary>
        /// True once an auto-share run has claimed the work; it is reset to false when redirection
        /// is unavailable or the run fails, so a later status change can try again.
        /// </summary>
        private bool _autoShareStatus;
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileSystemRedirectionManager));
        public FileSystemRedirectionManager(IDcvConnection dcvConnection, IFileSystemRedirectionUserPreferenceStoreManager userPreferenceStoreManager)
            : this(dcvConnection, userPreferenceStoreManager, new FileSystemRedirectionEnvironment())
        {
        }

        /// <summary>
        /// The constructor is internal only for unit testing purpose.
        /// </summary>
        internal FileSystemRedirectionManager(IDcvConnection dcvConnection, IFileSystemRedirectionUserPreferenceStoreManager userPreferenceStoreManager, IFileSystemRedirectionEnvironment environment)
        {
            // Dependencies are stored before any loading step, because each step below uses the
            // connection, the store or the environment.
            DcvConnection = dcvConnection;
            UserPreferenceStoreManager = userPreferenceStoreManager;
            _environment = environment;

            // Defaults must be read before LoadDefaultFolders enumerates them.
            InitializeDefaultFolders();

            // Defaults and present drives are added before the saved entries, so any saved entry
            // whose path or label is already present is skipped by LoadPersistentConfiguration
            // instead of being added twice.
            LoadDefaultFolders();
            // The per-drive checks run without being awaited here, so drives found by those checks
            // can be added after the constructor has returned.
            LoadDrives();

            // These calls also fill the two saved-preference dictionaries that
            // AutoSharePersistentFoldersAndDrives reads later.
            LoadSavedDrives();
            LoadSavedFolders();
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.AutoSharePersistentFoldersAndDrives"/>
        /// </summary>
        public Task AutoSharePersistentFoldersAndDrives()
        {
            // The whole run is moved to the thread pool, and every exception is caught inside it,
            // so callers that discard the returned task don't lose errors.
            return Task.Run(async () =>
            {
                try
                {
                    // Resetting the flag here means that a later change to Available, raised
                    // through the status-change handler, can still start the run.
                    if (!IsFileSystemRedirectionAvailable())
                    {
                        SetAutoShareStatus(false);
                        Log.Warn("File Redirection is not available.");
                        return;
                    }
                    // Fast check without the lock; the check is repeated under the lock, because
                    // two callers can both pass this point.
                    if (GetAutoShareStatus())
                    {
                        Log.Warn("Auto-share already done.");
                        return;
                    }
                    // Only the caller that finds the flag false while holding the lock sets it, so
                    // at most one run proceeds until the flag is reset.
                    lock (_autoShareLock)
                    {
                        if (GetAutoShareStatus())
                        {
                            Log.Warn("Auto-share already done.");
                            return;
                        }
                        SetAutoShareStatus(true);
                    }

                    Log.Info("Received request to auto-share folders and drives. Mounting persistent file redirection folders and drives.");
                    // Each saved entry marked Shared or Sharing gives one mount task; folders are
                    // listed first, then drives, and ToArray fixes the list so the evaluation
                    // counts the same tasks.
                    var shareTasks = MountPersistentFileRedirectionConfiguration(_fileRedirectionFolders, FoldersCollection)
                        .Concat(MountPersistentFileRedirectionConfiguration(_fileRedirectionDrives, DrivesCollection)).ToArray();
                    Log.Info($"Waiting for total: {shareTasks.Length} auto-share tasks to be completed.");
                    // ContinueWith runs whether or not any task failed, so the result is always
                    // evaluated; the await itself doesn't throw for failed shares.
                    await Task.WhenAll(shareTasks).ContinueWith(completedTask =>
                    {
                        if (completedTask.IsFaulted)
                        {
                            // Reading Exception marks a faulted task's error as observed, so the
                            // runtime doesn't raise it later as an unobserved task exception.
                            _ = completedTask.Exception;
                        }
                        EvaluateAutoShareTasksResult(shareTasks);
                    });
                }
                catch (Exception ex)
                {
                    // Clearing the flag after an unexpected failure allows a later status change
                    // to retry the run.
                    SetAutoShareStatus(false);
                    Log.Error("Unexpected error while auto-sharing persistent folders and drives.", ex);
                }
            });
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.SetLogicalVolumeMonitor"/>
        /// </summary>
        /// <param name="logicalVolumeMonitor"></param>
        public void SetLogicalVolumeMonitor(LogicalVolumeMonitor logicalVolumeMonitor)
        {
            SetLogicalVolumeMonitor((ILogicalVolumeMonitor)logicalVolumeMonitor);
        }

        /// <summary>
        /// Allows to set mock instance of ILogicalVolumeMonitor for unit testing purpose. 
        /// </summary>
        /// <param name="logicalVolumeMonitor"></param>
        internal void SetLogicalVolumeMonitor(ILogicalVolumeMonitor logicalVolumeMonitor)
        {
            // Each call adds another pair of subscriptions, so the same monitor given twice makes
            // each volume event be handled twice.
            logicalVolumeMonitor.LogicalVolumeAdded += HandleLogicalVolumeAdded;
            logicalVolumeMonitor.LogicalVolumeRemoved += HandleLogicalVolumeRemoved;
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.AddFolder"/>
        /// </summary>
        public void AddFolder(string folderPath)
        {
            // A path already held by any drive or folder is rejected before its label is built.
            if (_pathSet.Contains(folderPath))
            {
                Log.Error("Duplicate path cannot be re-added.");
                throw new DrivePathInUseException();
            }
            string maskedFolderPath = AppStreamUtils.GetMaskedFilePath(folderPath);
            // GetLabelName can itself throw for a path with excluded characters or an over-long
            // label, and that exception reaches the caller.
            string labelName = GetLabelName(folderPath);
            Log.Info("Adding folder path: " + maskedFolderPath);
            // Two different paths can map to the same label, so the label is checked separately
            // from the path.
            if (_labelSet.Contains(labelName))
            {
                Log.Error("Not allowed to add duplicate folder path: " + maskedFolderPath);
                throw new DriveLabelInUseException();
            }
            AddFolder(folderPath, labelName);
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.IsFileSystemRedirectionAvailable"/>
        /// </summary>
        /// <returns></returns>
        public bool IsFileSystemRedirectionAvailable()
        {
            // Only the Available status counts; any other status makes auto-share reset its flag
            // and stop.
            return DcvConnection.FileSystemRedirection.CurrentStatus == FileSystemRedirectionStatus.Available;
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.Delete"/>
        /// </summary>
        public void Delete(IRedirectedDrive redirectedDrive, RedirectedDriveType redirectedDriveType)
        {
            // Instrument wraps the body with the delete metric; the object return type exists only
            // to fit that wrapper, so the body returns null.
            Instrument<object>(() =>
            {
                if (redirectedDrive == null)
                {
                    Log.Error("Received null redirectedDrive for deletion.");
                    throw new InvalidOperationException("Received null redirectedDrive for deletion.");
                }
                // Only an entry whose status is Unshared can be removed, so a mounted or mounting
                // entry must be unshared first, as UnshareAndDelete does.
                if (redirectedDrive.Status != RedirectedDriveStatus.Unshared)
                {
                    Log.Error("Invalid redirected drive status: " + redirectedDrive.Status.ToString() + " to delete.");
                    throw new InvalidOperationException("Invalid redirected drive status: " + redirectedDrive.Status.ToString() + " to delete.");
                }
                // The type chooses which collection to search; a value other than Drive or Folder
                // is rejected with an exception.
                switch (redirectedDriveType)
                {
                    case RedirectedDriveType.Drive:
                        DeleteFromCollection(redirectedDrive, DrivesCollection);
                        break;
                    case RedirectedDriveType.Folder:
                        DeleteFromCollection(redirectedDrive, FoldersCollection);
                        break;
                    default:
                        Log.Error("Received invalid redirectedDriveType: " + redirectedDriveType.ToString() + " for deletion.");
                        throw new InvalidDataException("Received invalid redirectedDriveType: " + redirectedDriveType.ToString() + " for deletion.");
                }
                return null;
            }, Constants.FileSystemRedirectionDeleteMetric);
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.GetDefaultFolders"/>
        /// </summary>
        public ICollection<string> GetDefaultFolders()
        {
            return _defaultFolders;
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.LoadDefaultFolders"/>
        /// </summary>
        public void LoadDefaultFolders()
        {
            Log.Info("Received request to load default folders.");
            // Each default folder is added only if neither its label nor its path is present yet,
            // so calling this again adds nothing new.
            foreach (string path in _defaultFolders)
            {
                string maskedPath = string.Empty;
                // Errors are caught for each path, so one bad default folder doesn't stop the
                // others; maskedPath stays empty in the log if GetLabelName throws first.
                try
                {
                    string label = GetLabelName(path);
                    maskedPath = AppStreamUtils.GetMaskedFilePath(path);
                    if (!_labelSet.Contains(label) && !_pathSet.Contains(path))
                    {
                        AddFolder(path, label);
                    }
                    else
                    {
                        Log.Info("Folder path " + maskedPath + " already loaded, not loading again.");
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("Error while loading folder path: " + maskedPath, exception);
                }
            }
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.LoadDrives"/>
        /// </summary>
        public void LoadDrives()
        {
            Log.Info("Received request to Load Drives");
            LoadDrivesAsync();
        }

        /// <summary>
        /// Loads all drives asynchronously.
        /// </summary>
        internal Task LoadDrivesAsync()
        {
            // One task is started for each drive the environment reports, and the drives are
            // checked at the same time.
            DriveInfo[] allDrives = _environment.GetDrives();
            var loadDriveTasks = new List<Task>();
            foreach (var driveInfo in allDrives)
            {
                // There's also a Drive.IsReady property, but sometimes drives report as being "ready"  even though they can't actually be accessed yet (for instance, when connecting to a VPN).
                loadDriveTasks.Add(LoadDrive(driveInfo));
            }

            // The combined task completes after every drive check ends; LoadDrive catches its own
            // errors, so this task isn't expected to fault from them.
            return Task.WhenAll(loadDriveTasks);
        }

        /// <summary>
        /// Adds one drive if its root directory can be reached, and logs instead of throwing on
        /// failure.
        /// </summary>
        private async Task LoadDrive(DriveInfo driveInfo)
        {
            try
            {
                // The existence check runs on the thread pool, so a slow or unreachable drive
                // doesn't block the calling thread.
                bool isDirectoryExists = await Task.Run(() => _environment.DirectoryExists(driveInfo.Name));
                if (isDirectoryExists)
                {
                    AddDrive(driveInfo);
                    return;
                }
                Log.Warn("Drive " + driveInfo.Name + " is not accessible");
            }
            catch (Exception exception)
            {
                Log.Error("Error while loading drive: " + driveInfo.Name + ".", exception);
            }
        }

        private void AddDrive(DriveInfo driveInfo)
        {
            // Builds the label, creates the redirected entry through the connection and registers
            // it; duplicates and bad labels return early with a log entry instead of throwing.
            Instrument<object>(() =>
            {
                try
                {
                    if (driveInfo == null)
                    {
                        Log.Error("Received null driveInfo for AddDrive");
                        throw new ArgumentNullException("driveInfo");
                    }
                    string drive = driveInfo.Name;
                    if (string.IsNullOrEmpty(drive))
                    {
                        Log.Error("Drive letter can't be null or empty");
                        throw new ArgumentException(drive);
                    }

                    Log.Info("Adding drive " + drive);
                    // A drive whose root path is already registered is skipped without error, so
                    // repeated volume events for the same drive are harmless.
                    if (_pathSet.Contains(drive))
                    {
                        Log.Warn("Drive: " + drive + " already added");
                        return null;
                    }
                    string driveLabel = _environment.GetDriveDisplayLabel(driveInfo);
                    // The label combines the drive letter with its display label, so a drive with
                    // no display label is labelled by its letter alone.
                    string labelName = GetLabelName(drive, driveLabel);
                    if (string.IsNullOrEmpty(labelName))
                    {
                        Log.Error("Error while generating label name for drive: " + drive);
                        return null;
                    }
                    // A label clash with another entry is logged and skipped; the new drive is not
                    // added.
                    if (_labelSet.Contains(labelName))
                    {
                        Log.Warn($"Label: {labelName} for drive: {drive} is already present.");
                        return null;
                    }
                    Log.Info("Creating redirected drive for label: " + labelName + " drive: " + drive);
                    // The entry is created but not shared; sharing happens only through Share,
                    // ShareAll or auto-share.
                    IRedirectedDrive redirectedDrive = DcvConnection.FileSystemRedirection.CreateRedirectedDrive(drive, labelName);
                    AddInCollections(drive, labelName, DrivesCollection, redirectedDrive);
                }
                catch (Exception)
                {
                    Log.Error("Error occurred while adding drive " + driveInfo?.Name);
                    // Errors are logged and rethrown; LoadDrive and the volume-added handler catch
                    // them.
                    throw;
                }
                return null;
            }, Constants.FileSystemRedirectionAddDriveMetric);
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.SaveCurrentConfiguration"/>
        /// </summary>
        public void SaveCurrentConfiguration()
        {
            // Each type is saved and then read back, so the saved-preference dictionaries used by
            // auto-share match what was just written.
            Instrument<object>(() =>
            {
                Log.Info("Saving file redirection configuration in user preferences file.");
                Save(RedirectedDriveType.Drive, DrivesCollection);
                // Reloading also passes the saved entries through LoadPersistentConfiguration, but
                // entries already present by path or label are skipped.
                LoadSavedDrives();
                Save(RedirectedDriveType.Folder, FoldersCollection);
                LoadSavedFolders();
                return null;
            }, Constants.FileSystemRedirectionSaveConfigurationMetric);
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.Share"/>
        /// </summary>
        public Task Share(IRedirectedDrive redirectedDrive)
        {
            // A null entry throws at once, before any task exists, so ShareAll and auto-share
            // catch this case themselves.
            if (redirectedDrive == null)
            {
                Log.Error("Received null redirected drive to share.");
                throw new ArgumentNullException("redirectedDrive");
            }
            string maskedFolderPath = AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder);
            Log.Info("Sharing drive/folder path: " + maskedFolderPath);
            Task shareTask;
            // The mount task itself is returned, not the continuation, so a caller that awaits it
            // may resume before the result event has been raised, and sees mount failures as
            // exceptions.
            shareTask = redirectedDrive.MountAsync();
            // The continuation runs once the mount has ended; a faulted or cancelled mount raises
            // the event with its exception, and any other outcome raises it with null.
            shareTask.ContinueWith(task =>
            {
                if (task.IsCompleted)
                {
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        Log.Error("Error while sharing drive/folder " + maskedFolderPath + ".");
                        PrintExceptions(task.Exception);
                        RaiseRedirectedDriveEvent(redirectedDrive, task.Exception, Constants.FileSystemRedirectionShareMetric);
                        return;
                    }
                }
                Log.Info("Share task for drive/folder " + maskedFolderPath + " completed successfully.");
                RaiseRedirectedDriveEvent(redirectedDrive, null, Constants.FileSystemRedirectionShareMetric);
            });
            return shareTask;
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.ShareAll"/>
        /// </summary>
        public void ShareAll()
        {
            ShareAll(DrivesCollection);
            ShareAll(FoldersCollection);
        }

        /// <summary>
        /// Starts a share for each entry without waiting; failures of the mounts themselves come
        /// back through RedirectedDriveEvent, and only exceptions thrown at once are caught here.
        /// </summary>
        private void ShareAll(ObservableCollection<IRedirectedDrive> collection)
        {
            foreach (var redirectedDrive in collection)
            {
                try
                {
                    Share(redirectedDrive);
                }
                catch (Exception exception)
                {
                    string maskedPath = string.Empty;
                    if (redirectedDrive != null)
                    {
                        maskedPath = AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder);
                    }
                    Log.Error("Error while sharing folder: " + maskedPath + ".", exception);
                }
            }
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.Unshare"/>
        /// </summary>
        public Task Unshare(IRedirectedDrive redirectedDrive)
        {
            // Mirrors Share: it returns the unmount task itself and reports the result through
            // RedirectedDriveEvent with the unshare metric.
            if (redirectedDrive == null)
            {
                Log.Error("Received null redirected drive for unsharing.");
                throw new ArgumentNullException("redirectedDrive");
            }
            string maskedFolderPath = AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder);
            Log.Info("Unsharing drive/folder: " + maskedFolderPath);
            Task unShareTask;
            unShareTask = redirectedDrive.UnmountAsync();
            // The continuation logs and reports a faulted or cancelled unmount; an awaiting caller
            // such as UnshareAndDelete also receives the exception directly.
            unShareTask.ContinueWith(task =>
            {

                if (task.IsCompleted)
                {
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        Log.Error("Error while unsharing drive/folder: " + maskedFolderPath + ".");
                        PrintExceptions(task.Exception);
                        RaiseRedirectedDriveEvent(redirectedDrive, task.Exception, Constants.FileSystemRedirectionUnshareMetric);
                        return;
                    }
                }
                Log.Info("Unsharing task for drive/folder " + maskedFolderPath + " completed successfully.");
                RaiseRedirectedDriveEvent(redirectedDrive, null, Constants.FileSystemRedirectionUnshareMetric);
            });
            return unShareTask;
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.UnshareAll"/>
        /// </summary>
        public void UnshareAll()
        {
            UnShareAll(DrivesCollection);
            UnShareAll(FoldersCollection);
        }

        /// <summary>
        /// Starts an unshare for each entry without waiting; only exceptions thrown at once are
        /// caught and logged per entry, so the loop continues.
        /// </summary>
        private void UnShareAll(ObservableCollection<IRedirectedDrive> collection)
        {
            foreach (var redirectedDrive in collection)
            {
                try
                {
                    Unshare(redirectedDrive);
                }
                catch (Exception exception)
                {
                    string maskedPath = string.Empty;
                    if (redirectedDrive != null)
                    {
                        maskedPath = AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder);
                    }
                    Log.Error("Error while unsharing folder: " + maskedPath + ".", exception);
                }
            }
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.GetDrivesCollection"/>
        /// </summary>
        public ObservableCollection<IRedirectedDrive> GetDrivesCollection()
        {
            return DrivesCollection;
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.GetFoldersCollection"/>
        /// </summary>
        public ObservableCollection<IRedirectedDrive> GetFoldersCollection()
        {
            return FoldersCollection;
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.HandleLogicalVolumeAdded"/>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void HandleLogicalVolumeAdded(object sender, LogicalVolumeChangeEventArgs args)
        {
            // Single throws if no drive or more than one drive name starts with the volume letter;
            // that case, and any error from AddDrive, is caught and logged here.
            try
            {
                // While adding a drive we should not share the drive.
                var driveInfo = _environment
                                    .GetDrives()
                                    .Single(d => d.Name.StartsWith(args.VolumeLetter));
                Log.Info("Logical Volume Added event received for " + driveInfo.Name
                            + " Volume label " + _environment.GetDriveVolumeLabel(driveInfo));
                // A drive whose path or label is already registered is skipped inside AddDrive, so
                // a repeated event doesn't add a duplicate.
                AddDrive(driveInfo);
            }
            catch (Exception ex)
            {
                Log.Error("Error while handling logical drive add event for "
                            + args.VolumeLetter, ex);
            }
        }

        /// <summary>
        /// <see cref="IFileSystemRedirectionManager.HandleLogicalVolumeRemoved"/>
        /// </summary>
        public void HandleLogicalVolumeRemoved(object sender, LogicalVolumeChangeEventArgs args)
        {
            try
            {
                Log.Info("Logical Volume Removed event received for " + args.VolumeLetter);
                Log.Info("Unsharing (if shared) and deleting folders under drive " + args.VolumeLetter);
                // Folders on the removed volume are handled before the drive itself; ToList takes
                // a copy, because the deletes change the collection being filtered.
                foreach (IRedirectedDrive folder in FoldersCollection.Where(d => d.Folder.StartsWith(args.VolumeLetter)).ToList())
                {
                    // UnshareAndDelete is async void, so this loop doesn't wait: each unshare runs
                    // on, and its delete happens after this handler has returned.
                    UnshareAndDelete(folder, RedirectedDriveType.Folder);
                }
                Log.Info("Unsharing (if shared) and deleting drive " + args.VolumeLetter);
                // Drive entries use the drive root as Folder, so the same prefix test matches
                // them.
                foreach (IRedirectedDrive drive in DrivesCollection.Where(d => d.Folder.StartsWith(args.VolumeLetter)).ToList())
                {
                    UnshareAndDelete(drive, RedirectedDriveType.Drive);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while handling logical drive delete event for "
                            + args.VolumeLetter, ex);
            }
        }

        /// <summary>
        /// Every change of CurrentStatus starts an auto-share run; an unavailable status just
        /// resets the flag, and the next change to Available repeats the mount.
        /// </summary>
        public void RegisterFileRedirectionStatusChangeEvent()
        {
            ((INotifyPropertyChanged)DcvConnection.FileSystemRedirection).PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(DcvConnection.FileSystemRedirection.CurrentStatus))
                {
                    _ = AutoSharePersistentFoldersAndDrives();
                }
            };
        }

        /// <summary>
        /// Creates and registers a folder entry with a label already built, either from
        /// GetLabelName or taken from saved preferences; callers check for duplicates first.
        /// </summary>
        private void AddFolder(string folderPath, string labelName)
        {
            Instrument<object>(() =>
            {
                string maskedFolderPath = AppStreamUtils.GetMaskedFilePath(folderPath);
                // An empty label is rejected before the connection is asked to create anything.
                if (string.IsNullOrEmpty(labelName))
                {
                    Log.Error("Got invalid label for folder path : " + maskedFolderPath + ".");
                    throw new ArgumentException("Got invalid label for folder path: " + maskedFolderPath);
                }
                try
                {
                    Log.Info("Creating Redirected drive for folder path: " + maskedFolderPath);
                    IRedirectedDrive redirectedDrive = DcvConnection.FileSystemRedirection.CreateRedirectedDrive(folderPath, labelName);
                    AddInCollections(folderPath, labelName, FoldersCollection, redirectedDrive);
                }
                catch (Exception ex)
                {
                    Log.Error("Error while creating redirected drive for folder path: " + maskedFolderPath, ex);
                    throw;
                }
                return null;
            }, Constants.FileSystemRedirectionAddFolderMetric);
        }

        /// <summary>
        /// Counts how many share tasks ended normally and passes both counts to the notification
        /// logic; it runs after all the tasks have finished.
        /// </summary>
        private void EvaluateAutoShareTasksResult(IReadOnlyCollection<Task> shareTasks)
        {
            Log.Info("Evaluating auto-share tasks result.");
            int totalAutoShareSuccessful = 0;
            int totalAutoShareExpected = shareTasks.Count;
            int tasksCount = 0;
            foreach (Task task in shareTasks)
            {
                tasksCount++;
                Log.Info($"Got status:{task.Status} of auto-share task: {tasksCount}");
                // Only a task that ran to completion counts as a success; faulted and cancelled
                // tasks are logged with their exception, if there is one.
                if (task.IsCompleted && !task.IsCanceled && !task.IsFaulted)
                {
                    totalAutoShareSuccessful++;
                }
                else
                {
                    Log.Error($"Share task: {tasksCount} failed with status {task.Status}", task.IsFaulted ? task.Exception : null);
                }
            }
            Log.Info($"Total auto-share expected: {totalAutoShareExpected}, successful auto-share done:{totalAutoShareSuccessful}");
            SendAutoShareNotification(totalAutoShareSuccessful, totalAutoShareExpected);
        }

        /// <summary>
        /// Picks a message from the counts. For example, 0 of 3 sends the failure message, 2 of 3
        /// sends the partial-failure message, and 3 of 3 or 0 of 0 sends nothing.
        /// </summary>
        private void SendAutoShareNotification(int successfulAutoShares, int totalAutoShares)
        {
            Log.Info($"Got successfulAutoShares: {successfulAutoShares} totalAutoShares: {totalAutoShares}");
            if (totalAutoShares > 0 && successfulAutoShares == 0)
            {
                Log.Info("Sending notification: " + Resources.AutoShareFailureMessage + ".");
                RaiseAutoShareErrorEvent(Resources.AutoShareFailureMessage);
            }
            else if (successfulAutoShares > 0 && successfulAutoShares < totalAutoShares)
            {
                Log.Info("Sending notification: " + Resources.AutoSharePartialFailureMessage + ".");
                RaiseAutoShareErrorEvent(Resources.AutoSharePartialFailureMessage);
            }
        }

        /// <summary>
        /// Raises the auto-share error event for each subscriber.
        /// </summary>
        private void RaiseAutoShareErrorEvent(string errorMessage)
        {
            // The handler is copied to a local first, so a subscriber that unsubscribes during the
            // call doesn't change the list being invoked.
            EventHandler<AutoShareEventArgs> handler = AutoShareErrorEventHandler;
            if (handler == null)
            {
                return;
            }

            var eventArgs = new AutoShareEventArgs
            {
                ErrorMessage = errorMessage
            };

            // Each subscriber is called on its own and its exceptions are logged, so one failing
            // handler doesn't stop the later ones or the auto-share run.
            foreach (Delegate subscriber in handler.GetInvocationList())
            {
                try
                {
                    ((EventHandler<AutoShareEventArgs>)subscriber)(this, eventArgs);
                }
                catch (Exception ex)
                {
                    Log.Error("Error in AutoShareErrorEventHandler subscriber.", ex);
                }
            }
        }

        /// <summary>
        /// Public so that callers can reset the flag, for example to allow another auto-share run;
        /// the write is done under the same lock as the claim in
        /// AutoSharePersistentFoldersAndDrives.
        /// </summary>
        public void SetAutoShareStatus(bool autoShareStatus)
        {
            lock (_autoShareLock)
            {
                Log.Info($"Setting auto-share status to {autoShareStatus}");
                this._autoShareStatus = autoShareStatus;
            }
        }

        /// <summary>
        /// Read without the lock; it serves the fast check, and the decision that counts is
        /// repeated under the lock.
        /// </summary>
        private bool GetAutoShareStatus()
        {
            return _autoShareStatus;
        }

        /// <summary>
        /// Used for volume removal: it waits for the unmount, then removes the entry; each step has
        /// its own catch, so an unmount failure still leads to an attempt to delete.
        /// </summary>
        private async void UnshareAndDelete(IRedirectedDrive redirectedDrive, RedirectedDriveType redirectedDriveType)
        {
            if (redirectedDrive == null)
            {
                Log.Error("Received null redirectedDrive");
                throw new ArgumentNullException("redirectedDrive");
            }
            Log.Info("Unsharing and deleting drive/folder: " + AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder));
            try
            {
                // unshare first
                await Unshare(redirectedDrive);
            }
            catch (Exception exception)
            {
                Log.Error("Error while unsharing drive/folder " + AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder), exception);
            }
            try
            {
                // delete after unshare success/failure
                Delete(redirectedDrive, redirectedDriveType);
            }
            catch (Exception exception)
            {
                Log.Error("Error while deleting drive/folder " + AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder), exception);
            }
        }

        /// <summary>
        /// Reports a share or unshare result as a count metric and as RedirectedDriveEvent with the
        /// entry and the error, if there is one.
        /// </summary>
        private void RaiseRedirectedDriveEvent(IRedirectedDrive redirectedDrive, Exception? exception, string metricName)
        {
            Exception? baseEx = exception;
            // Mount errors arrive wrapped in an AggregateException; flattening it and taking the
            // base exception gives the error whose type is tested and named in the metric.
            if (baseEx is AggregateException ex)
                baseEx = ex.Flatten().GetBaseException();

            // These four types mean the entry was already in the wanted state or busy; they are
            // reported as success, so subscribers get a null exception.
            if (baseEx is AlreadyMountedException or MountingInProgressException or UnmountingInProgressException
                or NotMountedException)
            {
                Log.Warn($"Redundant or invalid operation received. Exception caught {baseEx.GetType()}");
                exception = null;
            }

            // The error metric name ends with the base exception type; for example, a metric name
            // M with an IOException becomes M, separator, error suffix, separator, then
            // System.IO.IOException.
            if (exception != null)
            {
                EmitCount($"{metricName}{Constants.MetricSeparator}{Constants.MetricErrorSuffix}{Constants.MetricSeparator}" +
                          $"{baseEx!.GetType()}");
            }
            else
            {
                EmitCount($"{metricName}{Constants.MetricSeparator}{Constants.MetricSuccessSuffix}");
            }
            // The event is raised on the thread that ran the continuation, not necessarily the UI
            // thread.
            RedirectedDriveEvent?.Invoke(this, new RedirectedDriveEventArgs() { exception = exception, redirectedDrive = redirectedDrive });
        }

        private void InitializeDefaultFolders()
        {
            _defaultFolders = _environment.GetDefaultFolders();
        }

        /// <summary>
        /// Turns a folder path into a label: the text before the first Colon separator, followed by
        /// the rest of the path with folder delimiters replaced by the label delimiter.
        /// </summary>
        private string GetLabelName(string path)
        {
            try
            {
                string maskedPath = AppStreamUtils.GetMaskedFilePath(path);
                Log.Info("Generating label for path " + maskedPath);
                // the path is split into two parts
                // firstly, the drive name, and secondly, the rest of the path in which
                // the folder path delimiters are replaced by the label name delimiter
                string[] tokens = path.Split(Constants.Colon); //The first token is always a drive name (example: C:). No leading slash in front of drive name.
                string labelName = string.Empty;
                // A remainder of one character or less, such as the single delimiter after a drive
                // root, is dropped, so a root path gets only the drive part as its label; text
                // after a second separator is ignored.
                if (!string.IsNullOrEmpty(tokens[1]) && tokens[1].Length > 1)
                {
                    labelName = tokens[1].Replace(Constants.FolderPathDelimiter, Constants.LabelNameDelimiter);
                }
                // For example, "C:\Data\Logs" split on ':' gives "C" and "\Data\Logs", and the
                // label is "C" followed by "\Data\Logs" with each folder delimiter replaced. A
                // path with no separator gives only one token, so reading tokens[1] throws; the
                // catch below logs that error and rethrows it.
                labelName = tokens[0] + labelName;
                // Labels containing any excluded character are rejected with
                // InvalidDriveLabelException.
                if (Constants.LabelNameExcludeChars.Any(excludeChar => labelName.Contains(excludeChar)))
                {
                    Log.Error("Got invalid character in folder path: " + maskedPath + ".");
                    throw new InvalidDriveLabelException();
                }
                // A label longer than MaxLabelSize is rejected with
                // DriveLabelLimitExceededException instead of being cut short.
                if (IsSizeLimited(labelName))
                    return labelName;

                {
                    Log.Error("Label size limit exceeded for path: " + maskedPath);
                    throw new DriveLabelLimitExceededException();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while creating label name", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a drive label from the part of the drive name before the separator, joined to the
        /// display label by the label delimiter, or from the drive part alone when the display
        /// label is null or empty.
        /// </summary>
        private string GetLabelName(string driveName, string driveLabel)
        {
            try
            {
                Log.Info("Generating label for drive " + driveName);
                // The drive name is in the form "C:\". Parse out any trailing characters.
                driveName = driveName.Split(Constants.Colon)[0];
                // If no display label follows, this drive part alone is the label.
                string labelName = driveName;
                if (!string.IsNullOrEmpty(driveLabel))
                {
                    // Folder delimiters inside the display label are replaced in the same way as
                    // in folder labels.
                    driveLabel = driveLabel.Replace(Constants.FolderPathDelimiter, Constants.LabelNameDelimiter);
                    labelName = driveName + Constants.LabelNameDelimiter + driveLabel;
                }
                // The same excluded characters and size limit apply as for folder labels.
                if (Constants.LabelNameExcludeChars.Any(excludeChar => labelName.Contains(excludeChar)))
                {
                    Log.Error("Got invalid character in drive label: " + AppStreamUtils.GetMaskedFilePath(driveLabel) + ".");
                    throw new InvalidDriveLabelException();
                }
                if (IsSizeLimited(labelName))
                    return labelName;

                {
                    Log.Error("Size limit exceeded for drive label: " + labelName);
                    throw new DriveLabelLimitExceededException();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while creating label name for drive: " + driveName, ex);
                throw;
            }
        }

        /// <summary>
        /// True when the label is not null and its length is at most MaxLabelSize; a label of
        /// exactly the maximum length passes.
        /// </summary>
        private bool IsSizeLimited(string folderLabelName)
        {
            return (folderLabelName != null && folderLabelName.Length <= Constants.MaxLabelSize);
        }

        /// <summary>
        /// Builds the list of share tasks for one type of saved preference; the caller waits for
        /// them and counts the outcomes.
        /// </summary>
        private List<Task> MountPersistentFileRedirectionConfiguration(Dictionary<string, FileRedirectionUserPreference> fileRedirectionDict, ObservableCollection<IRedirectedDrive> collection)
        {
            // With nothing loaded, for example when reading the store failed, no tasks are
            // returned and that type is left out of the counts.
            if (fileRedirectionDict == null)
            {
                Log.Warn("Received null fileRedirectionDict while mounting persistent file redirection configuration.");
                return new List<Task>();
            }
            var shareTasks = new List<Task>();
            foreach (var pair in fileRedirectionDict)
            {
                string maskedPath = string.Empty;
                try
                {
                    string labelName = pair.Key;
                    var userPreference = pair.Value;
                    maskedPath = AppStreamUtils.GetMaskedFilePath(pair.Value.folderPath);
                    Log.Info("Trying to mount path: " + maskedPath);
                    // The match needs both path and label to equal the saved values, using
                    // case-sensitive ordinal comparison.
                    IRedirectedDrive redirectedDrive = FindRedirectedDrive(pair.Value.folderPath, labelName, collection);
                    // A saved entry that is no longer in the collection, such as a drive that is
                    // not attached, is logged and skipped; it adds no task, so it isn't counted as
                    // expected.
                    if (redirectedDrive == null)
                    {
                        Log.Error("Redirected drive with path: " + maskedPath + " not found in collection.");
                        throw new InvalidOperationException("Redirected drive with path: " + maskedPath + " not found in collection.");
                    }
                    Log.Info($"Redirected drive status for path: {maskedPath} in user preferences is {userPreference.redirectedDriveStatus}.");
                    // Only entries saved as Shared or Sharing are mounted again; entries saved in
                    // any other state stay unshared.
                    if (userPreference.redirectedDriveStatus == RedirectedDriveStatus.Shared || userPreference.redirectedDriveStatus == RedirectedDriveStatus.Sharing)
                    {
                        try
                        {
                            shareTasks.Add(Share(redirectedDrive));
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Mount failed before returning a task for path: " + maskedPath + ".", ex);
                            // A synchronous failure becomes a faulted task, so the evaluation
                            // counts it as an expected share that failed.
                            shareTasks.Add(Task.FromException(ex));
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("Error while processing persistent auto-share entry for path: " + maskedPath + ".", exception);
                }
            }

            return shareTasks;
        }

        /// <summary>
        /// Removes the first entry whose label and folder both match, and drops its path and label
        /// from the uniqueness sets.
        /// </summary>
        private void DeleteFromCollection(IRedirectedDrive redirectedDrive, ObservableCollection<IRedirectedDrive> collection)
        {
            if (redirectedDrive == null)
            {
                Log.Error("Received null redirected drive to delete.");
                return;
            }
            bool isFound = false;
            foreach (var drive in collection)
            {
                if (string.Equals(redirectedDrive.Label, drive.Label) && string.Equals(redirectedDrive.Folder, drive.Folder))
                {
                    Log.Info("Deleting drive/folder path: " + AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder) + " from collection.");
                    collection.Remove(drive);
                    _pathSet.Remove(drive.Folder);
                    _labelSet.Remove(drive.Label);
                    isFound = true;
                    // The loop stops right after Remove, because going on would use an enumerator
                    // of a changed collection, which throws.
                    break;
                }
            }
            if (!isFound)
            {
                Log.Error("Redirected drive/folder: " + AppStreamUtils.GetMaskedFilePath(redirectedDrive.Folder) + " not present in collection for deletion.");
            }
        }

        /// <summary>
        /// Returns the entry matching both path and label, or null with a warning when none
        /// matches.
        /// </summary>
        private IRedirectedDrive FindRedirectedDrive(string folderPath, string labelName, ObservableCollection<IRedirectedDrive> collection)
        {
            foreach (var drive in collection)
            {
                if (string.Equals(drive.Folder, folderPath) && string.Equals(drive.Label, labelName))
                {
                    return drive;
                }
            }
            Log.Warn("Path: " + AppStreamUtils.GetMaskedFilePath(folderPath) + " not found in collection.");
            return null;
        }

        /// <summary>
        /// The sets and the collection are updated together; this is the only place entries are
        /// added, which keeps the uniqueness sets in step with the collections.
        /// </summary>
        private void AddInCollections(string folderPath, string labelName, ObservableCollection<IRedirectedDrive> collection, IRedirectedDrive redirectedDrive)
        {
            _pathSet.Add(folderPath);
            _labelSet.Add(labelName);
            collection.Add(redirectedDrive);
        }

        /// <summary>
        /// Writes the whole collection for one type to the store, replacing the saved value for
        /// that type.
        /// </summary>
        private void Save(RedirectedDriveType redirectedDriveType, ObservableCollection<IRedirectedDrive> collection)
        {
            var fileRedirectionDict = new Dictionary<string, FileRedirectionUserPreference>();
            foreach (var drive in collection)
            {
                try
                {
                    string maskedPath = AppStreamUtils.GetMaskedFilePath(drive.Folder);
                    Log.Info($"Saving status: {drive.Status} for folder: {maskedPath}");
                    var userPrefernce
                        = new FileRedirectionUserPreference(drive.Folder, redirectedDriveType, drive.Label, drive.Status);
                    // Entries are keyed by label, so a second entry with the same label makes Add
                    // throw; that entry is logged and left out of the saved data.
                    fileRedirectionDict.Add(drive.Label, userPrefernce);
                }
                catch (Exception exception)
                {
                    Log.Error("Error while saving path: " + AppStreamUtils.GetMaskedFilePath(drive.Folder) + " in user preferences file.", exception);
                }
            }
            UserPreferenceStoreManager.PutPersistentValue(redirectedDriveType, fileRedirectionDict);
        }

        /// <summary>
        /// Logs the message of each inner exception after flattening, so nested aggregates are
        /// listed one by one; a null exception logs nothing.
        /// </summary>
        private void PrintExceptions(AggregateException exception)
        {
            if (exception == null)
            {
                return;
            }
            foreach (var driveEx in exception.Flatten().InnerExceptions)
            {
                Log.Error(driveEx.Message);
            }
        }

        private void LoadSavedDrives()
        {
            try
            {
                // Replaces the saved drive dictionary, then adds any saved drive not yet present;
                // store errors are logged and leave the previous dictionary in place.
                _fileRedirectionDrives = UserPreferenceStoreManager.GetPersistentValue(RedirectedDriveType.Drive);
                LoadPersistentConfiguration(_fileRedirectionDrives, RedirectedDriveType.Drive);
            }
            catch (Exception exception)
            {
                Log.Error("Error encountered while loading saved drives", exception);
            }
        }


        /// <summary>
        /// Same as LoadSavedDrives for folders; a failed read leaves the previous folder dictionary
        /// in place.
        /// </summary>
        private void LoadSavedFolders()
        {
            try
            {
                _fileRedirectionFolders = UserPreferenceStoreManager.GetPersistentValue(RedirectedDriveType.Folder);
                LoadPersistentConfiguration(_fileRedirectionFolders, RedirectedDriveType.Folder);
            }
            catch (Exception exception)
            {
                Log.Error("Error encountered while loading saved folders", exception);
            }
        }

        /// <summary>
        /// Adds saved entries not yet present, going by both path and label; each entry's errors
        /// are caught, so one bad entry doesn't stop the rest.
        /// </summary>
        private void LoadPersistentConfiguration(Dictionary<string, FileRedirectionUserPreference> fileRedirectionDict,
            RedirectedDriveType redirectedDriveType)
        {
            if (fileRedirectionDict == null)
            {
                Log.Warn("Received null fileRedirectionDict while loading persistent file redirection configuration.");
                return;
            }
            foreach (var pair in fileRedirectionDict)
            {
                string maskedPath = string.Empty;
                try
                {
                    string labelName = pair.Key;
                    var fileRedirectionUserPreferenceDictionary = pair.Value;
                    maskedPath = AppStreamUtils.GetMaskedFilePath(fileRedirectionUserPreferenceDictionary.folderPath);
                    Log.Info("Trying to load drive/folder: " + maskedPath);
                    // Entries already added from defaults or present drives are skipped here, so
                    // the constructor order decides which source supplies each entry.
                    if (!_pathSet.Contains(pair.Value.folderPath) && !_labelSet.Contains(labelName))
                    {
                        Log.Info("Creating redirected drive for label: " + maskedPath);
                        switch (redirectedDriveType)
                        {
                            case RedirectedDriveType.Drive:
                                // The saved path, upper-cased, must prefix exactly one current
                                // drive name; Single throws if the drive is absent or matches more
                                // than once, and the catch below logs that entry.
                                var driveInfo = _environment.GetDrives().Single(d => d.Name.StartsWith(fileRedirectionUserPreferenceDictionary.folderPath.ToUpper()));
                                AddDrive(driveInfo);
                                break;
                            case RedirectedDriveType.Folder:
                                // Folders are restored with their saved label instead of a new
                                // one, so the label stays the same as the key it was saved under.
                                AddFolder(fileRedirectionUserPreferenceDictionary.folderPath,
                                    fileRedirectionUserPreferenceDictionary.label);
                                break;
                            default:
                                Log.Error($"Received invalid RedirectedDriveType {redirectedDriveType}");
                                throw new InvalidOperationException($"Received invalid RedirectedDriveType {redirectedDriveType}");
                        }
                    }
                    else
                    {
                        Log.Info("Drive/folder " + maskedPath + " already loaded.");
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("Error while loading persistent configuration for drive/folder: " + maskedPath, exception);
                }
            }
        }
    }
}
