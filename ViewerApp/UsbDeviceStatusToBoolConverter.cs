/*
 * Turns a UsbShareStatus into a bool chosen by the string parameter: "enable" gives true for
 * Shared or NotShared, "check" gives true only for Shared, and any other parameter gives false.
 */
using DcvWpf;
using System;
using System.Windows.Data;

namespace ViewerApp
{
    class UsbDeviceStatusToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var mode = parameter as string;
            // This is an unboxing cast, so a value that is not a UsbShareStatus throws here.
            var status = (UsbShareStatus)value;
            if (mode == "enable")
            {
                if (status == UsbShareStatus.Shared || status == UsbShareStatus.NotShared)
                {
                    return true;
                }
                return false;
            }
            else if (mode == "check")
            {
                if (status == UsbShareStatus.Shared)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
