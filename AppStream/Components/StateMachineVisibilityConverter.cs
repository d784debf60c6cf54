using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AppStream.Components
{
    internal class StateMachineVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var da = value != null ? value.ToString() : string.Empty;
            var sm = parameter.ToString();
            return da == sm ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
