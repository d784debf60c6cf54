// Stand-in for the DCV streaming SDK: input, audio, webcam, USB, printer, file storage, information/licensing and drive redirection components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DcvWpf
{
    /// <summary>
    /// Models the per-feature parts of a remote session as observable objects that the connection
    /// turns on and off through their internal SetConnected calls: keyboard shortcuts and relative
    /// mouse, microphone muting, webcam, USB, printing, file storage, server details and drive
    /// sharing. Enabling a feature that is off throws FeatureUnavailableException, and a disconnect
    /// forces muting, turns relative mouse off, takes the webcam Offline and resets every drive to
    /// Unshared. Key presses handed to OnLocalKeys raise the matching registered events and pass a
    /// mapped remote shortcut to TriggerKeyboardShortcut. No data moves: USB devices, print jobs
    /// and storage never produce anything.
    /// </summary>
    public enum KeyboardLocation { Any, NA, Left, Right, LEFT = Left }

    public class ShortcutKey
    {
        public ShortcutKey(string keyName, KeyboardLocation location)
        {
            KeyName = keyName;
            Location = location;
        }

        public string KeyName { get; }
        public KeyboardLocation Location { get; }
    }

    public class DCVShortcut : IEnumerable<ShortcutKey>
    {
        private readonly List<ShortcutKey> _keys = new List<ShortcutKey>();

        public static DCVShortcut CtrlAltDel => new DCVShortcut
        {
            { "Control", KeyboardLocation.Left, true },
            { "Alt", KeyboardLocation.Left, true },
            { "Delete", KeyboardLocation.NA, true }
        };

        public int Count => _keys.Count;

        public ShortcutKey this[int index] => _keys[index];

        public void Add(string keyName, KeyboardLocation location = KeyboardLocation.NA, bool isDown = true)
        {
            _keys.Add(new ShortcutKey(keyName, location));
        }

        internal bool Matches(IList<ShortcutKey> pressed)
        {
            // Order and letter case are ignored but the counts must be equal; a required location
            // of Any or NA accepts either side, so CtrlAltDel matches Delete, left Alt and left
            // Control pressed in any order, but not with the right Control.
            return pressed.Count == _keys.Count && _keys.All(k => pressed.Any(p =>
                string.Equals(p.KeyName, k.KeyName, StringComparison.OrdinalIgnoreCase)
                && (k.Location == KeyboardLocation.Any || k.Location == KeyboardLocation.NA || k.Location == p.Location)));
        }

        public override string ToString() => string.Join("+", _keys.Select(k => k.KeyName));

        public IEnumerator<ShortcutKey> GetEnumerator() => _keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ShortcutMap
    {
        public ShortcutMap(DCVShortcut localShortcut, DCVShortcut remoteShortcut)
        {
            LocalShortcut = localShortcut;
            RemoteShortcut = remoteShortcut;
        }

        public DCVShortcut LocalShortcut { get; }
        public DCVShortcut RemoteShortcut { get; }
    }

    public class ShortcutEventArgs : EventArgs
    {
        public ShortcutEventArgs(DCVShortcut shortcut) { Shortcut = shortcut; }

        public DCVShortcut Shortcut { get; }
    }

    public enum RelativeMouseAvailability { Available, NotConnected }

    public interface IInputComponent : INotifyPropertyChanged
    {
        bool IsKeyboardAvailable { get; }
        RelativeMouseAvailability RelativeMouseModeAvailability { get; }
        bool RelativeMouseModeActive { get; set; }

        event EventHandler<ShortcutEventArgs> KeyboardShortcutEvent;

        void RegisterKeyboardMap(ShortcutMap map);
        void RegisterKeyboardEvent(DCVShortcut shortcut, EventHandler<ShortcutEventArgs> handler);
        void TriggerKeyboardShortcut(DCVShortcut shortcut);
        void FocusKeyboard();
    }

    internal sealed class InputComponent : ObservableComponent, IInputComponent
    {
        private readonly List<ShortcutMap> _maps = new List<ShortcutMap>();
        private readonly List<(DCVShortcut Shortcut, EventHandler<ShortcutEventArgs> Handler)> _events = new List<(DCVShortcut, EventHandler<ShortcutEventArgs>)>();
        private bool _isKeyboardAvailable;
        private bool _relativeMouseModeActive;

        public bool IsKeyboardAvailable { get => _isKeyboardAvailable; private set => Set(ref _isKeyboardAvailable, value); }

        public RelativeMouseAvailability RelativeMouseModeAvailability => IsKeyboardAvailable ? RelativeMouseAvailability.Available : RelativeMouseAvailability.NotConnected;

        public bool RelativeMouseModeActive
        {
            get => _relativeMouseModeActive;
            set
            {
                if (value && RelativeMouseModeAvailability != RelativeMouseAvailability.Available)
                {
                    throw new FeatureUnavailableException("Relative mouse mode is not available");
                }
                Set(ref _relativeMouseModeActive, value);
            }
        }

        public event EventHandler<ShortcutEventArgs> KeyboardShortcutEvent;

        public void RegisterKeyboardMap(ShortcutMap map)
        {
            lock (_maps)
            {
                _maps.Add(map ?? throw new ArgumentNullException(nameof(map)));
            }
        }

        public void RegisterKeyboardEvent(DCVShortcut shortcut, EventHandler<ShortcutEventArgs> handler)
        {
            lock (_events)
            {
                _events.Add((shortcut ?? throw new ArgumentNullException(nameof(shortcut)), handler));
            }
        }

        public void TriggerKeyboardShortcut(DCVShortcut shortcut)
        {
            if (shortcut == null || shortcut.Count == 0)
            {
                throw new ArgumentException("The shortcut holds no keys", nameof(shortcut));
            }
            if (!IsKeyboardAvailable)
            {
                throw new FeatureUnavailableException("The keyboard channel is not available");
            }
            // After its checks the shortcut is only logged; no key events leave the process,
            // whereas the SDK delivers the shortcut to the remote session.
            Dcv.Log(LogLevel.Debug, null, "Sending shortcut {0}", shortcut);
        }

        // Keyboard focus goes to the rendered stream, of which there is none here.
        public void FocusKeyboard()
        {
        }

        internal void SetConnected(bool connected)
        {
            IsKeyboardAvailable = connected;
            if (!connected)
            {
                RelativeMouseModeActive = false;
            }
            // RelativeMouseModeAvailability is derived from IsKeyboardAvailable, so its change is
            // announced here by hand; Set only announced IsKeyboardAvailable.
            OnPropertyChanged(nameof(RelativeMouseModeAvailability));
        }

        // Keys pressed in a rendering container: a registered event is raised, a mapped shortcut is sent to the server.
        internal bool OnLocalKeys(IList<ShortcutKey> pressed)
        {
            (DCVShortcut Shortcut, EventHandler<ShortcutEventArgs> Handler)[] events;
            lock (_events)
            {
                events = _events.Where(e => e.Shortcut.Matches(pressed)).ToArray();
            }
            foreach (var (shortcut, handler) in events)
            {
                var args = new ShortcutEventArgs(shortcut);
                handler?.Invoke(this, args);
                KeyboardShortcutEvent?.Invoke(this, args);
            }
            ShortcutMap map;
            lock (_maps)
            {
                map = _maps.FirstOrDefault(m => m.LocalShortcut.Matches(pressed));
            }
            if (map != null && IsKeyboardAvailable)
            {
                TriggerKeyboardShortcut(map.RemoteShortcut);
            }
            return events.Length > 0 || map != null;
        }
    }

    public interface IAudioComponent : INotifyPropertyChanged
    {
        bool IsRecordingAvailable { get; }
        bool IsRecordingMuted { get; set; }
    }

    internal sealed class AudioComponent : ObservableComponent, IAudioComponent
    {
        private bool _isRecordingAvailable;
        private bool _isRecordingMuted = true;

        public bool IsRecordingAvailable { get => _isRecordingAvailable; private set => Set(ref _isRecordingAvailable, value); }

        public bool IsRecordingMuted
        {
            get => _isRecordingMuted;
            set
            {
                if (!value && !IsRecordingAvailable)
                {
                    throw new FeatureUnavailableException("Audio recording is not available");
                }
                Set(ref _isRecordingMuted, value);
            }
        }

        internal void SetConnected(bool connected)
        {
            if (!connected)
            {
                IsRecordingMuted = true;
            }
            IsRecordingAvailable = connected;
        }
    }

    public enum StreamingStatus { Setup, Initializing, Attaching, Attached, Detaching, detached, Connected, Streaming, Busy, Offline }

    public interface IStreamingDevice
    {
        object DeviceID { get; }
        string DeviceName { get; }
    }

    public interface IStreamingComponent : INotifyPropertyChanged
    {
        StreamingStatus CurrentStatus { get; }
        IEnumerable<IStreamingDevice> Devices { get; }

        Task AttachAsync(IStreamingDevice device);
        void Detach();
    }

    internal sealed class WebcamComponent : ObservableComponent, IStreamingComponent
    {
        private readonly List<IStreamingDevice> _devices = new List<IStreamingDevice>();
        private StreamingStatus _currentStatus = StreamingStatus.Offline;

        public StreamingStatus CurrentStatus { get => _currentStatus; private set => Set(ref _currentStatus, value); }

        public IEnumerable<IStreamingDevice> Devices => _devices;

        public Task AttachAsync(IStreamingDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (CurrentStatus != StreamingStatus.Setup)
            {
                return Task.FromException(new InvalidOperationException($"Cannot attach a webcam while {CurrentStatus}"));
            }
            // Devices stays empty here and no device is opened: the status steps through Attaching
            // to Attached at once and the task is already complete.
            CurrentStatus = StreamingStatus.Attaching;
            CurrentStatus = StreamingStatus.Attached;
            return Task.CompletedTask;
        }

        public void Detach()
        {
            if (CurrentStatus != StreamingStatus.Attached && CurrentStatus != StreamingStatus.Attaching)
            {
                return;
            }
            CurrentStatus = StreamingStatus.Detaching;
            CurrentStatus = StreamingStatus.Setup;
        }

        internal void SetConnected(bool connected)
        {
            CurrentStatus = connected ? StreamingStatus.Setup : StreamingStatus.Offline;
        }
    }

    public enum UsbShareStatus { NotShared, Shared }

    public interface IUsbDevice : INotifyPropertyChanged
    {
        object Info { get; }
        UsbShareStatus Status { get; }
        bool SupportsAutoShare { get; }

        Task ShareAsync(CancellationToken cancellationToken);
        Task UnshareAsync();
    }

    public interface IUsbComponent : INotifyPropertyChanged
    {
        ObservableCollection<IUsbDevice> Devices { get; }
    }

    internal sealed class UsbComponent : ObservableComponent, IUsbComponent
    {
        public ObservableCollection<IUsbDevice> Devices { get; } = new ObservableCollection<IUsbDevice>();
    }

    [Flags]
    public enum PrinterDocFormat { XPS = 1, PDF = 2, Xps = XPS }

    public enum PrinterRedirectionStatus { Unavailable, Available }

    public interface IPrinterJob : IDisposable
    {
        string Name { get; }
        bool DownloadInvoked { get; }

        Task<bool> DownloadAsync(PrinterDocFormat format);
        bool GetFile(PrinterDocFormat format, string path);
    }

    public interface IPrinterComponent : INotifyPropertyChanged
    {
        bool SupportsMultipleDownloads { get; }
        PrinterRedirectionStatus PrinterRedirectionStatus { get; }

        event EventHandler<IPrinterJob> NewPrintJobArrived;
    }

    internal sealed class PrinterComponent : ObservableComponent, IPrinterComponent
    {
        private PrinterRedirectionStatus _printerRedirectionStatus;

        public bool SupportsMultipleDownloads => true;

        public PrinterRedirectionStatus PrinterRedirectionStatus { get => _printerRedirectionStatus; private set => Set(ref _printerRedirectionStatus, value); }

#pragma warning disable CS0067 // Raised by the server's printer channel, which this stand-in has none of.
        public event EventHandler<IPrinterJob> NewPrintJobArrived;
#pragma warning restore CS0067

        internal void SetConnected(bool connected) => PrinterRedirectionStatus = connected ? PrinterRedirectionStatus.Available : PrinterRedirectionStatus.Unavailable;
    }

    public interface IStorageObject
    {
        string DisplayName { get; }
        string PathOnRemote { get; }
        bool IsFile { get; }
        ulong Size { get; }
    }

    public class FileStorageResult
    {
        public FileStorageResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; }
        public string Message { get; }
    }

    public interface IFileStorageComponent : INotifyPropertyChanged
    {
        bool IsFileStorageAvailable { get; }
        int UploadBandwidthKbps { get; set; }

        Task<IStorageObject[]> ListItemsAsync(string path, CancellationToken cancellationToken);
        Task<FileStorageResult> CreateFolderAsync(string path, CancellationToken cancellationToken);
        Task<FileStorageResult> MoveItemAsync(IStorageObject item, string newPath, CancellationToken cancellationToken);
        Task<FileStorageResult> DownloadAsync(IStorageObject item, string localPath, IProgress<double> progress, CancellationToken cancellationToken);
        Task<FileStorageResult> UploadAsync(string localPath, string remoteDirectory, IProgress<double> progress, CancellationToken cancellationToken);
    }

    // The server offers no storage to this stand-in: every operation reports it unavailable.
    internal sealed class FileStorageComponent : ObservableComponent, IFileStorageComponent
    {
        private const string Unavailable = "File storage is not available";

        public bool IsFileStorageAvailable => false;

        public int UploadBandwidthKbps { get; set; }

        /// <summary>
        /// Completes with null, not an empty array, so a caller that enumerates the listing must
        /// check for null first.
        /// </summary>
        public Task<IStorageObject[]> ListItemsAsync(string path, CancellationToken cancellationToken) => Task.FromResult<IStorageObject[]>(null);

        public Task<FileStorageResult> CreateFolderAsync(string path, CancellationToken cancellationToken) => Fail();

        public Task<FileStorageResult> MoveItemAsync(IStorageObject item, string newPath, CancellationToken cancellationToken) => Fail();

        public Task<FileStorageResult> DownloadAsync(IStorageObject item, string localPath, IProgress<double> progress, CancellationToken cancellationToken) => Fail();

        public Task<FileStorageResult> UploadAsync(string localPath, string remoteDirectory, IProgress<double> progress, CancellationToken cancellationToken) => Fail();

        private static Task<FileStorageResult> Fail() => Task.FromResult(new FileStorageResult(false, Unavailable));
    }

    public class ServerInformation
    {
        public string OS { get; internal set; }
        public string Architecture { get; internal set; }
        public string DcvVersion { get; internal set; }
        public string HostName { get; internal set; }
    }

    public enum LicensingMode { NONE, OFFLINE }

    public class LicenseStatus
    {
        public LicenseStatus(LicensingMode licensingMode, IEnumerable<Product> products)
        {
            LicensingMode = licensingMode;
            Products = products;
        }

        public LicensingMode LicensingMode { get; }
        public IEnumerable<Product> Products { get; }

        public class Product
        {
            public enum LicenseState { LICENSED }

            public LicenseState LicenseStatus { get; }
            public int RemainingDays { get; }
        }
    }

    public enum TimezoneRedirectionFeatureStatus { Disabled, Enabled, AlwaysOn, AlwaysOff }

    public interface IInformationComponent : INotifyPropertyChanged
    {
        ServerInformation ServerInformation { get; }
        DateTime? ClosureTimeIdleWarningUTC { get; }
        LicenseStatus LicenseStatus { get; }
        TimezoneRedirectionFeatureStatus TimezoneRedirectionFeatureStatus { get; set; }
        TransportType TransportType { get; }
    }

    internal sealed class InformationComponent : ObservableComponent, IInformationComponent
    {
        private DateTime? _closureTimeIdleWarningUtc;
        private TimezoneRedirectionFeatureStatus _timezoneRedirectionFeatureStatus = TimezoneRedirectionFeatureStatus.Disabled;

        internal InformationComponent(string host, TransportType transportType)
        {
            // Only HostName is filled; OS, Architecture and DcvVersion stay null, and the license
            // status holds no products.
            ServerInformation = new ServerInformation { HostName = host };
            TransportType = transportType;
        }

        public ServerInformation ServerInformation { get; }
        public LicenseStatus LicenseStatus { get; } = new LicenseStatus(LicensingMode.NONE, Array.Empty<LicenseStatus.Product>());
        public TransportType TransportType { get; }

        public DateTime? ClosureTimeIdleWarningUTC { get => _closureTimeIdleWarningUtc; private set => Set(ref _closureTimeIdleWarningUtc, value); }

        public TimezoneRedirectionFeatureStatus TimezoneRedirectionFeatureStatus
        {
            get => _timezoneRedirectionFeatureStatus;
            set => Set(ref _timezoneRedirectionFeatureStatus, value);
        }

        internal void ClearIdleWarning() => ClosureTimeIdleWarningUTC = null;
    }

    public enum FileSystemRedirectionStatus { Unavailable, Available }

    public enum RedirectedDriveStatus { Unshared, Sharing, Shared, Unsharing, Share = Shared, Unshare = Unshared }

    public interface IRedirectedDrive : INotifyPropertyChanged
    {
        string Folder { get; }
        string Label { get; }
        RedirectedDriveStatus Status { get; }

        Task MountAsync();
        Task UnmountAsync();
    }

    public interface IFileSystemRedirectionComponent : INotifyPropertyChanged
    {
        FileSystemRedirectionStatus CurrentStatus { get; }

        IRedirectedDrive CreateRedirectedDrive(string folder, string label);
    }

    internal sealed class FileSystemRedirectionComponent : ObservableComponent, IFileSystemRedirectionComponent
    {
        private readonly List<RedirectedDrive> _drives = new List<RedirectedDrive>();
        private FileSystemRedirectionStatus _currentStatus;

        public FileSystemRedirectionStatus CurrentStatus { get => _currentStatus; private set => Set(ref _currentStatus, value); }

        public IRedirectedDrive CreateRedirectedDrive(string folder, string label)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("A folder is required", nameof(folder));
            }
            var drive = new RedirectedDrive(this, folder, label);
            lock (_drives)
            {
                _drives.Add(drive);
            }
            return drive;
        }

        internal void SetConnected(bool connected)
        {
            CurrentStatus = connected ? FileSystemRedirectionStatus.Available : FileSystemRedirectionStatus.Unavailable;
            if (!connected)
            {
                lock (_drives)
                {
                    _drives.ForEach(d => d.Reset());
                }
            }
        }
    }

    internal sealed class RedirectedDrive : ObservableComponent, IRedirectedDrive
    {
        private readonly FileSystemRedirectionComponent _owner;
        private RedirectedDriveStatus _status = RedirectedDriveStatus.Unshared;

        internal RedirectedDrive(FileSystemRedirectionComponent owner, string folder, string label)
        {
            _owner = owner;
            Folder = folder;
            Label = label;
        }

        public string Folder { get; }
        public string Label { get; }

        public RedirectedDriveStatus Status { get => _status; private set => Set(ref _status, value); }

        public Task MountAsync()
        {
            lock (this)
            {
                Exception refused = Status switch
                {
                    RedirectedDriveStatus.Shared => new AlreadyMountedException(),
                    RedirectedDriveStatus.Sharing => new MountingInProgressException(),
                    RedirectedDriveStatus.Unsharing => new UnmountingInProgressException(),
                    _ when _owner.CurrentStatus != FileSystemRedirectionStatus.Available => new FeatureUnavailableException("Drive redirection is not available"),
                    _ => null
                };
                if (refused != null)
                {
                    return Task.FromException(refused);
                }
                Status = RedirectedDriveStatus.Sharing;
            }
            // The only work is a check that the local folder exists; Status changes on a pool
            // thread, so PropertyChanged handlers run there, not on the caller's thread.
            return Task.Run(() =>
            {
                if (!Directory.Exists(Folder))
                {
                    Status = RedirectedDriveStatus.Unshared;
                    throw new DirectoryNotFoundException($"Folder not found: {Folder}");
                }
                Status = RedirectedDriveStatus.Shared;
            });
        }

        public Task UnmountAsync()
        {
            lock (this)
            {
                Exception refused = Status switch
                {
                    RedirectedDriveStatus.Unshared => new NotMountedException(),
                    RedirectedDriveStatus.Sharing => new MountingInProgressException(),
                    RedirectedDriveStatus.Unsharing => new UnmountingInProgressException(),
                    _ => null
                };
                if (refused != null)
                {
                    return Task.FromException(refused);
                }
                Status = RedirectedDriveStatus.Unsharing;
            }
            return Task.Run(() => { Status = RedirectedDriveStatus.Unshared; });
        }

        internal void Reset() => Status = RedirectedDriveStatus.Unshared;
    }

    public class FeatureUnavailableException : Exception
    {
        public FeatureUnavailableException(string message) : base(message) { }
    }

    public class AlreadyMountedException : Exception { }

    public class MountingInProgressException : Exception { }

    public class UnmountingInProgressException : Exception { }

    public class NotMountedException : Exception { }

    public class DrivesLimitReachedException : Exception { }
}
