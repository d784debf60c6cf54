/*
 * Produces Visibility by comparing the bound value's string form with the converter parameter. For
 * example, an enum value ChromeCredits with parameter "ChromeCredits" gives Visible, and any other
 * value gives Collapsed.
 */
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
            var currentState = value != null ? value.ToString() : string.Empty;
            var visibleState = parameter.ToString();
            return currentState == visibleState ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: WPF calls this only for bindings that write back to the source.
            throw new NotSupportedException();
        }
    }
}
