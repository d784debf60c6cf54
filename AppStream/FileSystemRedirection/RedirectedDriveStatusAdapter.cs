using System;
using System.Globalization;
using System.Windows.Data;
using DcvWpf;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// The text of a drive's share button: the action it offers, or the operation in progress.
    /// </summary>
    public static class RedirectedDriveStatusAdapter
    {
        public static RedirectedDriveDisplayStatus ToDisplayStatus(this RedirectedDriveStatus status)
        {
            switch (status)
            {
                case RedirectedDriveStatus.Sharing:
                    return RedirectedDriveDisplayStatus.Sharing;
                case RedirectedDriveStatus.Shared:
                    // Shared offers the opposite action; the in-progress states show the operation
                    // instead.
                    return RedirectedDriveDisplayStatus.Unshare;
                case RedirectedDriveStatus.Unsharing:
                    return RedirectedDriveDisplayStatus.Unsharing;
                // Any other value, including an undefined one, offers Share.
                default:
                    return RedirectedDriveDisplayStatus.Share;
            }
        }
    }

    /// <summary>
    /// Binds a drive's status to the text of its share button.
    /// </summary>
    public class RedirectedDriveStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a RedirectedDriveStatus; null or another type throws. The result
            // is the enum member name.
            return ((RedirectedDriveStatus)value).ToDisplayStatus().ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }
}
