/*
 * An empty DpiWindow whose content and behaviour come only from its XAML and base class. The
 * constructor just loads the markup.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using AppStream.Components.TimerDialogs;
using AppStream.DataChannel;
using AppStream.Model;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for SecondaryWindow.xaml
    /// </summary>
    public partial class SecondaryWindow : DpiWindow
    {
        public SecondaryWindow()
        {
            InitializeComponent();
        }
    }
}
