/*
 * WPF binding converters that turn volume, streaming status, resize mode and display sizes into
 * icon templates, visibility or a checked state. Icons are looked up by key in the application's
 * resources, and FindResource throws if a key is missing. The multi-value converters rely on the
 * order of their bound values: values[0] holds the resize mode or an incoming visibility, and
 * values[1] holds a size or an item to compare. Every converter is one-way, so each ConvertBack
 * throws.
 */
using AppStreamViewerApp.Common;
using DcvWpf;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ViewerApp
{
    public class AudioVolumeToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing needs a boxed double, or an InvalidCastException is thrown. For example, 0
            // maps to off, 10 to low, 50 to medium, and 80 or more to on. Negative values fall
            // into low.
            var volume = (double)value;

            if (volume == 0)
            {
                return Application.Current.FindResource("photon-icon-audio-off") as DataTemplate;
            }
            if (volume < 20)
            {
                return Application.Current.FindResource("photon-icon-audio-low") as DataTemplate;
            }
            if (volume < 80)
            {
                return Application.Current.FindResource("photon-icon-audio-medium") as DataTemplate;
            }
            return Application.Current.FindResource("photon-icon-audio-on") as DataTemplate;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class StreamingStatusToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other type collapses the element instead of throwing.
            if (!(value is StreamingStatus))
            {
                return Visibility.Collapsed;
            }
            // The parameter is read as a mode name. Unknown names, and IgnoreBusy or HideStreaming
            // when their state doesn't match, fall through to the default rule below.
            if (parameter != null)
            {
                if (((string)parameter == "IgnoreBusy") &&
                    ((StreamingStatus)value == StreamingStatus.Busy))
                {
                    return Visibility.Visible;
                }
                if ((string)parameter == "BusyOnly")
                {
                    if ((StreamingStatus)value == StreamingStatus.Busy)
                    {
                        return Visibility.Visible;
                    }
                    return Visibility.Collapsed;
                }
                if ((string)parameter == "StreamingOnly")
                {
                    if ((StreamingStatus)value == StreamingStatus.Streaming)
                    {
                        return Visibility.Visible;
                    }
                    return Visibility.Collapsed;
                }
                if (((string)parameter == "HideStreaming") &&
                    ((StreamingStatus)value == StreamingStatus.Streaming))
                {
                    return Visibility.Collapsed;
                }
            }
            // Under the default rule, Offline and Busy collapse and every other state is visible.
            // This is why IgnoreBusy has to return early to show Busy.
            if (((StreamingStatus)value == StreamingStatus.Offline) ||
                ((StreamingStatus)value == StreamingStatus.Busy))
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class WebcamToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unlike the visibility converter, a value of the wrong type throws here rather than
            // falling back.
            if (!(value is StreamingStatus))
            {
                throw new NotImplementedException("The Value is not casted correctly");
            }
            switch ((StreamingStatus)value)
            {
                case StreamingStatus.Connected:
                    return Application.Current.FindResource("photon-icon-video") as DataTemplate;
                case StreamingStatus.Streaming:
                    return Application.Current.FindResource("photon-icon-video-red") as DataTemplate;
                // Busy, Offline and any state not listed all share the stop icon.
                case StreamingStatus.Busy:
                case StreamingStatus.Offline:
                default:
                    return Application.Current.FindResource("photon-icon-video-stop") as DataTemplate;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class DisplayItemCheckedMultiConverter : IMultiValueConverter
    {
        private readonly Logger log = new Logger("");
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Check if the parameter is provided
            if (parameter == null)
                return false;
            // If values[0] is not a ResizeMode, nothing is checked, which also covers a binding
            // that hasn't resolved yet.
            if (!(values[0] is ResizeMode))
                return false;

            string paramString = (string)parameter;

            try
            {
                // Handle the "Adaptive" case
                if (paramString == "Adaptive")
                {
                    return ((ResizeMode)values[0] == ResizeMode.Adaptive) ? true : false;
                }
                // Handle the "NonAdaptive" case
                if (paramString == "NonAdaptive")
                {
                    return ((ResizeMode)values[0] == ResizeMode.NonAdaptive) ? true : false;
                }
                // Handle other cases
                return (ResizeMode)values[0] == ResizeMode.Adaptive ? false : values[1].ToString() == paramString;
            }
            catch
            {
                log.Debug("Unable to convert the input");
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class DisplayResolutionStaticProfilesVisibilityConverter : IMultiValueConverter
    {
        private readonly Logger log = new Logger("");
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // UnsetValue arrives while either binding is still unresolved, so the item stays
                // collapsed until both have values.
                if (parameter == null || values[0] == DependencyProperty.UnsetValue || values[1] == DependencyProperty.UnsetValue)
                    return Visibility.Collapsed;

                Size maxSize;
                Visibility visibility = (Visibility)values[0];
                // The parameter must be a DisplayResolution. A wrong type throws, gets logged
                // below, and ends up Collapsed.
                DisplayResolution resolution = (DisplayResolution)parameter;

                // A null size falls back to the Constants default maximum.
                if (values[1] == null)
                    maxSize = Constants.MaxServerMonitorSize2K;  // Use the default maxSize
                else
                    maxSize = (Size)values[1];

                // Both dimensions must fit within the maximum, and the incoming visibility must be
                // Visible. For example, 1920 by 1080 against a maximum of 2560 by 1440 is shown
                // only when values[0] is Visible.
                if (resolution.Width <= maxSize.Width && resolution.Height <= maxSize.Height && visibility == Visibility.Visible)
                {
                    return Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                log.Error("Error while converting display resolution visibility ", e);
            }

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class ResolutionToVisibilityConverter : IMultiValueConverter
    {
        private readonly Logger log = new Logger("");
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // if resize mode is not accessible, collapse everything
            if (!(values[0] is ResizeMode))
            {
                return Visibility.Collapsed;
            }

            // if primary display size is not accessible, collapse everything
            if (!(values[1] is Size))
            {
                return Visibility.Collapsed;
            }

            try
            {
                // if resize mode is adaptive, we are showing everything, no need to do any computation
                if ((ResizeMode)values[0] == ResizeMode.Adaptive)
                {
                    return Visibility.Visible;
                }

                Size displaySize = (Size)values[1];

                // if resize mode is non adaptive and primary display size matches one of the static profiles, we can hide everything
                if (DisplayResolution.StaticProfiles.Any(x => x.Width == displaySize.Width && x.Height == displaySize.Height))
                {
                    return Visibility.Collapsed;
                }
            }
            catch
            {
                // On failure the element is left visible, because the method falls through to the
                // final return.
                log.Debug("Unable to convert the input");
            }

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
