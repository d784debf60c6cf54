/*
 * Lets the user share a chosen local folder with the session as a redirected drive, and remove a
 * selected drive again, keeping the listed drives in Drives. The status text and the add button
 * follow the redirection's CurrentStatus. ShowStatus runs once at construction and again, through
 * the dispatcher, whenever that property changes. Adding creates the drive, lists it and then
 * mounts it. Removing unmounts first and drops the drive from the list only afterwards. A failure
 * of either is logged and shown in a message box owned by this window.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using DcvWpf;
using log4net;

namespace ViewerApp
{
    /// <summary>
    /// Debug window (enable-fs-redirection-ui): shares local folders with the session
    /// through the connection's file system redirection, and unshares them.
    /// </summary>
    public partial class FileSystemRedirectionWindow : DpiWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileSystemRedirectionWindow));

        private readonly IDcvConnection _connection;

        public ObservableCollection<IRedirectedDrive> Drives { get; } = new ObservableCollection<IRedirectedDrive>();

        public FileSystemRedirectionWindow(IDcvConnection connection)
        {
            InitializeComponent();
            _connection = connection;
            // The handler below only reacts to later changes, so this call shows the status the
            // redirection already has.
            ShowStatus();
            (connection.FileSystemRedirection as INotifyPropertyChanged).PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(connection.FileSystemRedirection.CurrentStatus))
                {
                    // ShowStatus sets controls, so it is queued on the window's dispatcher rather
                    // than run inside the property-change handler.
                    Dispatcher.InvokeAsync(ShowStatus);
                }
            };
        }

        private void ShowStatus()
        {
            var status = _connection.FileSystemRedirection.CurrentStatus;
            StatusText.Text = status.ToString();
            // Folders can be added only while the status is Available; any other status disables
            // the button.
            AddFolderButton.IsEnabled = status == FileSystemRedirectionStatus.Available;
        }

        private async void AddFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                string folder = dialog.SelectedPath;
                // Trailing separators are trimmed first, or GetFileName would return an empty
                // name. For example, "C:\Data\Reports\" becomes "C:\Data\Reports", which gives the
                // label "Reports".
                string label = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
                if (string.IsNullOrEmpty(label))
                {
                    // A drive root has no folder name. For "D:\", GetFileName("D:") is empty, so
                    // the label becomes "D" after trimming the separator and colon.
                    label = folder.TrimEnd(':', Path.DirectorySeparatorChar);
                }
                try
                {
                    var drive = _connection.FileSystemRedirection.CreateRedirectedDrive(folder, label);
                    // The drive is added to the list before MountAsync is awaited.
                    Drives.Add(drive);
                    await drive.MountAsync();
                    Log.Info($"Shared folder {folder} as {label}");
                }
                catch (Exception ex)
                {
                    Log.Warn($"Unable to share folder {folder}", ex);
                    MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // The button does nothing when no drive is selected.
            if (!(DrivesList.SelectedItem is IRedirectedDrive drive))
            {
                return;
            }
            try
            {
                await drive.UnmountAsync();
                // The drive leaves the list only after UnmountAsync completes without throwing; if
                // it throws, the drive stays listed.
                Drives.Remove(drive);
                Log.Info($"Unshared folder {drive.Folder}");
            }
            catch (Exception ex)
            {
                Log.Warn($"Unable to unshare folder {drive.Folder}", ex);
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            // Runs once the native window exists, because both helpers change its window chrome.
            IconHelper.RemoveIcon(this);
            IconHelper.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
