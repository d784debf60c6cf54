/*
 * Echoes custom-channel messages back to the sender, and supplies two WPF multi-value converters
 * for a storage view: one formats an item's size, the other decides whether an add-storage button
 * shows. The echo channel and the converters share no state. Each converter scans its bound values
 * by type rather than by position, and neither supports converting back.
 */
using AppStream.Api.Model.Storage;
using AppStream.Model;
using DcvWpf;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace ViewerApp
{
    public class EchoCustomChannel
    {
        public CustomComponent Component { get; }

        private readonly Logger logger = new Logger("");

        public EchoCustomChannel(string channelName)
        {
            // The same string is passed as both parts of the channel name.
            Component = new CustomComponent(new ChannelName(channelName, channelName), new CustomComponentConfiguration());
            // The handler is attached in the constructor, so every message the component receives
            // is sent back for the object's whole lifetime.
            Component.MessageReceived += OnDataReceived;
        }

        private void OnDataReceived(byte[] payload)
        {
            try
            {
                // The received bytes go back unchanged.
                Component.SendMessageAsync(payload, CancellationToken.None);
            }
            catch (Exception e)
            {
                logger.Warn(e, "Failed to echo message");
            }
        }
    }

    class SizeAndIsFileConverter : IMultiValueConverter
    {
        /// <summary>
        /// Values are matched by runtime type, so binding order does not matter. When two values
        /// share a type, the last one wins. A missing flag defaults to false, so {true, 2048UL}
        /// gives "2 kb", while {2048UL} alone gives "-".
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            UInt64 size = 0;
            Boolean isFile = false;
            foreach (Object value in values)
            {
                if (value is Boolean)
                {
                    isFile = (Boolean)value;
                }
                else if (value is UInt64)
                {
                    size = (UInt64)value;
                }
            }

            if (isFile)
            {
                return BytesToString(size);
            }
            return "-";
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
                object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The thresholds are 2^10, 2^20 and 2^30. The "0.##" pattern keeps up to two decimals and
        /// drops trailing zeros, so 1536 gives "1.5 kb". Rounding can reach the next unit's
        /// boundary: 1048575 gives "1024 kb". The decimal separator follows the current culture.
        /// </summary>
        public static string BytesToString(ulong size)
        {
            // For a ulong this only matches zero.
            if (size <= 0)
            {
                return "-";
            }

            if (size < 1024)
            {
                return size + " b";
            }
            else if (size < 1048576)
            {
                return ((double)size / 1024).ToString("0.## kb");
            }
            else if (size < 1073741824)
            {
                return ((double)size / 1024 / 1024).ToString("0.## Mb");
            }
            else
            {
                return ((double)size / 1024 / 1024 / 1024).ToString("0.## Gb");
            }
        }
    }

    class StorageConnectorToAddStorageButtonVisibilityConveter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            ObservableCollection<StorageConnector>? storageConnectors = null;
            // When no string is bound, the empty default counts as the root, where the button may
            // show.
            string path = "";
            foreach (Object value in values)
            {
                if (value is String)
                {
                    path = (String)value;
                }
                else if (value is ObservableCollection<StorageConnector>)
                {
                    storageConnectors = (ObservableCollection<StorageConnector>)value;
                }
            }

            // Hide in subfolders
            if (path != "" && path != "/")
            {
                return Visibility.Collapsed;
            }

            // Hide in ISB and in single app mode without storage connectors
            if (AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder ||
                AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder || storageConnectors == null || storageConnectors.Count == 0)
            {
                return Visibility.Collapsed;
            }
            else
            {
                return Visibility.Visible;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
                object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
