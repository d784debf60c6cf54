/*
 * A DpiWindow whose constructor only loads its XAML layout, carrying an IsPrimary flag that
 * callers can set and read.
 */
using System.Net.Sockets;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;
using AppStream;
using AppStream.Log;
using Threading = System.Threading;
using DataMessages = Photon.DataChannel.Messages;
using Photon.DataChannel.Messages;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for VisualWindow.xaml
    /// </summary>
    public partial class VisualWindow : DpiWindow
    {
        public bool IsPrimary { get; set; }

        public VisualWindow()
        {
            InitializeComponent();
        }
    }
}
