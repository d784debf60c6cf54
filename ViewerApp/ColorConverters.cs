/*
 * Two one-way WPF value converters that turn a bool binding value into a brush looked up from the
 * application's resources. HiddenToColorConverter gives "PaleBlue" for true and "Blue" for false;
 * ForegroundConverter gives "Blue" for true and "White" for false. Both cast the value straight to
 * bool, so a null or non-bool value throws. Both reject conversion back.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace ViewerApp
{
    internal class HiddenToColorConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // FindResource runs on every conversion, so a missing "PaleBlue" or "Blue" key throws
            // at bind time rather than at startup.
            return (bool)value ? (Brush)System.Windows.Application.Current.FindResource("PaleBlue") : (Brush)System.Windows.Application.Current.FindResource("Blue");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only source-to-target bindings are supported; a two-way binding fails here when the
            // target changes.
            throw new NotSupportedException();
        }
    }

    internal class ForegroundConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Same pattern as HiddenToColorConverter, but the true case maps to "Blue" and the
            // false case to "White".
            return (bool)value ? (Brush)System.Windows.Application.Current.FindResource("Blue") : (Brush)System.Windows.Application.Current.FindResource("White");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
