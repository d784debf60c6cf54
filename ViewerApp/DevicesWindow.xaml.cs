/*
 * Keeps a window over the USB component's device collection and lets the user share, unshare or
 * mark devices for auto-share. The constructor registers a lock for the collection, subscribes to
 * its changes and loads the auto-share set from user preferences. When a device is added, it is
 * shared if it supports auto-share and its Info string is in that set. The two commands toggle
 * sharing and auto-share, and each auto-share toggle writes the set back to preferences as JSON.
 */
using DcvWpf;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace ViewerApp
{
    public partial class DevicesWindow : DpiWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DevicesWindow));
        /// <summary>
        /// Lock registered with WPF for usb.Devices; WPF takes it when it reads the collection for
        /// bindings.
        /// </summary>
        private object sync = new object();

        /// <summary>
        /// Keys are device Info strings, and an empty set means nothing is auto-shared.
        /// LoadAutoSharedUsbDevices replaces the whole set when a stored value exists.
        /// </summary>
        private HashSet<string> _autoSharedUsbDevices = new HashSet<string>();
        
        public DevicesWindow(IUsbComponent usb)
        {
            InitializeComponent();
            BindingOperations.EnableCollectionSynchronization(usb.Devices, sync);
            usb.Devices.CollectionChanged += DevicesWindow_CollectionChanged;
            Usb = usb;
            DataContext = this;
            LoadAutoSharedUsbDevices();
          }

        private void DevicesWindow_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only additions matter. A newly attached device whose Info string is in the set is
            // shared at once, and the ShareAsync task is not awaited, so its failures do not
            // surface here.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var d in e.NewItems.OfType<IUsbDevice>())
                {
                    if (d.SupportsAutoShare)
                    {
                        if (_autoSharedUsbDevices.Contains(d.Info.ToString()))
                        {
                            d.ShareAsync(CancellationToken.None);
                        }
                    }
                }
            }
        }

        public IUsbComponent Usb { get; private set; }

        public ICommand ToggleShareUsbCommand
        {
            // A new relay is built on each get, and its parameter is the device bound in the view.
            get { return new CommandRelay<IUsbDevice>(ToggleShareUsb, "ToggleShareUsbCommand"); }
        }

        public ICommand ToggleAutoShareUsbCommand
        {
            get { return new CommandRelay<IUsbDevice>(ToggleAutoShareUsb, "ToggleAutoShareUsbCommand"); }
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            IconHelper.RemoveIcon(this);
            IconHelper.HideMinimizeAndMaximizeButtons(this);
        }

        private void ToggleShareUsb(IUsbDevice obj)
        {
            // Statuses other than NotShared and Shared fall through, so a toggle while a device is
            // in any other state does nothing.
            if (obj.Status == UsbShareStatus.NotShared)
            {
                obj.ShareAsync(CancellationToken.None);
            }
            else if (obj.Status == UsbShareStatus.Shared)
            {
                obj.UnshareAsync();
            }
        }

        private void ToggleAutoShareUsb(IUsbDevice obj)
        {
            if (_autoSharedUsbDevices.Contains(obj.Info.ToString())) {
                _autoSharedUsbDevices.Remove(obj.Info.ToString());
            }
            else
            {
                _autoSharedUsbDevices.Add(obj.Info.ToString());
            }
            // Persisted after every toggle so that UsbDeviceAutoSharedToBoolConverter, which reads
            // the stored JSON rather than this set, sees the change.
            SaveAutoSharedUsbDevices();
        }

        private void LoadAutoSharedUsbDevices()
        {
            try
            {
                var autoShareUsbDevicesJson = AppStream.UserPreferenceStore.Instance.Get(AppStream.Constants.UserPreferenceAutoSharedUsbDevices);
                if (!String.IsNullOrEmpty(autoShareUsbDevicesJson))
                {
                    // A failed read or parse is logged below and leaves the previous set, empty at
                    // first, in place.
                    _autoSharedUsbDevices = Newtonsoft.Json.JsonConvert.DeserializeObject<HashSet<string>>(autoShareUsbDevicesJson);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while loading AutoSharedUsbDevices from UserPreferenceStore", e);
            }
        }

        private void SaveAutoSharedUsbDevices()
        {
            try
            {
                AppStream.UserPreferenceStore.Instance.Put(
                    AppStream.Constants.UserPreferenceAutoSharedUsbDevices,
                    Newtonsoft.Json.JsonConvert.SerializeObject(_autoSharedUsbDevices)
                    );
            }
            catch (Exception e)
            {
                Log.Error("Error while saving AutoSharedUsbDevices into UserPreferenceStore", e);
            }
        }
    }
}
