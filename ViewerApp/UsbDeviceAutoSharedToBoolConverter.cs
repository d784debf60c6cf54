/*
 * Binding converter that tells whether a USB device is on the auto-share list. It reads and parses
 * the stored JSON set on every conversion instead of sharing DevicesWindow's in-memory set, so it
 * reflects the last saved state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using AppStream;
using log4net;
using Newtonsoft.Json;

namespace ViewerApp
{
    class UsbDeviceAutoSharedToBoolConverter : IValueConverter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DevicesWindow));
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var d = value as DcvWpf.IUsbDevice;
                // A value that is not a device, a missing stored list and any exception during
                // reading or parsing all yield false.
                if (d == null)
                {
                    return false;
                }
                var jsonString = UserPreferenceStore.Instance.Get(Constants.UserPreferenceAutoSharedUsbDevices);
                if (String.IsNullOrEmpty(jsonString))
                {
                    return false;
                }
                var _autoSharedUsbDevices = JsonConvert.DeserializeObject<HashSet<string>>(jsonString);
                return _autoSharedUsbDevices.Contains(d.Info.ToString());
            }
            catch (Exception e1) {
                Log.Error("Error while checking if UsbDeviceAutoShare enabled", e1);
            }
            return false;
        }

        /// <summary>
        /// ConvertBack throws, so the binding must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
