/*
 * Turns a bool binding value into one of two resource strings: false gives the send-logs link
 * text, true gives the confirmation title, and null gives an empty string. Converting back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using AppStream.Properties;

namespace AppStream.Components
{
    class BoolToTitleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-null value that is not a bool makes the cast below throw InvalidCastException.
            if (value == null)
            {
                return string.Empty;
            }
            else if (!(bool)value)
            {
                return Resources.SendDiagnosticLogsLinkText;
            }
            else
            {
                return Resources.DiagnosticLogsConfirmationTitle;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
