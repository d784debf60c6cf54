using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Forms;
using AppStream;
using AppStream.Utils.VolumeMonitor;
using AppStream.FileSystemRedirection;
using AppStream.Interfaces;
using AppStream.Components;
using DcvWpf;
using viewer;
using log4net;
using Button = System.Windows.Controls.Button;

namespace ViewerApp.FileSystemRedirection
{
    /// <summary>
    /// Interaction logic for LocalDrivesAndFolders.xaml
    /// </summary>
    public partial class LocalDrivesAndFoldersWindow : DpiWindow, INotifyPropertyChanged
    {
        private readonly ILog Log = LogManager.GetLogger(typeof(LocalDrivesAndFoldersWindow));
        /// <summary>
        /// This manager is also the DataContext, so the XAML bindings and this code work on the
        /// same drive and folder collections.
        /// </summary>
        private readonly IFileSystemRedirectionManager _fileSystemRedirectionManager;
        private readonly NotificationManager _notificationManager;
        private readonly DispatcherTimer _dispatcherTimer;
        private HashSet<string> _defaultFolders;
        private bool _isShown;
        private bool _isWindowRestored;

        public event PropertyChangedEventHandler PropertyChanged;

        public HashSet<string> DefaultFolders
        {
            get => _defaultFolders;
            private set
            {
                _defaultFolders = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultFolders)));
            }
        }

        public LocalDrivesAndFoldersWindow(IFileSystemRedirectionManager fileSystemRedirectionManager, NotificationManager notificationManager)
        {
            InitializeComponent();

            DataContext = fileSystemRedirectionManager;
            _fileSystemRedirectionManager = fileSystemRedirectionManager;
            _notificationManager = notificationManager;
            // The set is a copy of the default folders at construction, with duplicates collapsed.
            _defaultFolders = new HashSet<string>(fileSystemRedirectionManager.GetDefaultFolders());

            // Handlers are registered before the drives and folders are loaded, so items added by
            // loading are caught by CollectionChanged_Handler and get their PropertyChanged
            // handler.
            RegisterChangedEvents();
            _fileSystemRedirectionManager.LoadDrives();
            _fileSystemRedirectionManager.LoadDefaultFolders();
            // Disable/Enable shareAll/unShareAll button
            ControlShareUnshareAllButtonAvailability(fileSystemRedirectionManager.GetDrivesCollection(), fileSystemRedirectionManager.GetFoldersCollection());  // If drive/folder collections are empty when data is loaded, button state is not initialized correctly and menu is disabled
            InitLogicalVolumeMonitor();
            InitItemsControlSource();
            ForceRefreshWindow();

            _dispatcherTimer = new DispatcherTimer();
            // Hiding the messages also disables the timer, so each Start gives one tick about 2
            // seconds later.
            _dispatcherTimer.Tick += (a, b) => HideSaveConfigurationStatusMessage();
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(2);
        }

        private void InitItemsControlSource()
        {
            DrivesItemsControl.ItemsSource = _fileSystemRedirectionManager.GetDrivesCollection();
            FoldersItemsControl.ItemsSource = _fileSystemRedirectionManager.GetFoldersCollection();
        }

        private void ForceRefreshWindow()
        {
            // This is a bug caused by calling RefreshData() function in WPF binding class which
            // causes the menu component underneath the LocalDraisAndFolders window to be bolded. We force a window
            // refresh to ensure that the bolded items are not shown.
            WindowState = WindowState.Minimized;
            Show();
            Hide();
            // Set only after Show and Hide, so the visibility changes they raise are ignored by
            // VisibilityChanged.
            _isShown = true;
        }

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private void InitLogicalVolumeMonitor()
        {
            // EnsureHandle creates the native window handle even though the window has not been
            // shown yet, so the monitor can be bound to it during construction.
            HwndSource hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());

            _fileSystemRedirectionManager.SetLogicalVolumeMonitor(new LogicalVolumeMonitor(hwndSource));
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            // These calls need the native window handle, which exists once SourceInitialized
            // fires.
            IconHelper.RemoveIcon(this);
            IconHelper.HideMinimizeAndMaximizeButtons(this);
        }

        #region EventHandling
        private void SaveConfiguration_Click(object sender, RoutedEventArgs e)
        {
            // Hiding first also stops the timer. The following Start then counts a full 2 seconds,
            // and at most one of the two messages is visible.
            HideSaveConfigurationStatusMessage();
            try
            {
                _fileSystemRedirectionManager.SaveCurrentConfiguration();
                ShowSaveConfigurationStatusMessage(SaveConfigurationSuccessMessage);
            }
            catch (Exception exception)
            {
                Log.Error("Error occurred while saving user configuration", exception);
                ShowSaveConfigurationStatusMessage(SaveConfigurationErrorMessage);
            }
        }

        private void HideSaveConfigurationStatusMessage()
        {
            try
            {
                Dispatcher.Invoke(() => { 
                    SaveConfigurationSuccessMessage.Visibility = Visibility.Collapsed; }
                );
                Dispatcher.Invoke(() => { 
                    SaveConfigurationErrorMessage.Visibility = Visibility.Collapsed; }
                );
                _dispatcherTimer.IsEnabled = false;
            }
            catch (Exception exception)
            {
                Log.Error("Error while hiding Save Configuration status message", exception);
            }
        }

        private void ShowSaveConfigurationStatusMessage(UIElement saveConfigStatusMessage)
        {
            try
            {
                // Invoke runs synchronously on the UI thread, so the message is visible before the
                // timer starts.
                Dispatcher.Invoke(() => { saveConfigStatusMessage.Visibility = Visibility.Visible; });
                _dispatcherTimer.Start();
            }
            catch (Exception exception)
            {
                Log.Error("Error while showing Save Configuration status message", exception);
            }
        }

        private void ShareAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _fileSystemRedirectionManager.ShareAll();
            }
            catch (Exception exception)
            {
                Log.Error("Receiving exception while sharing all drives and folders", exception);
            }
        }

        private void UnshareAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _fileSystemRedirectionManager.UnshareAll();
            }
            catch (Exception exception)
            {
                Log.Error("Receiving exception while unsharing all drives and folders", exception);
            }
        }

        private void AddFolderButton_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog
            {
                ShowNewFolderButton = false,
            };
            // Declared outside the try so the general error message can include the chosen path.
            // It stays empty if the dialog itself fails.
            string path = string.Empty;
            try
            {
                // Any result other than OK, such as a cancel, adds nothing.
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    path = folderBrowserDialog.SelectedPath;
                    _fileSystemRedirectionManager.AddFolder(path);
                }
            }
            catch (DrivePathInUseException dve)
            {
                Log.Warn("Folder to add is already added.", dve);
                ShowPopupWindow(Properties.Resources.FileSystemRedirectionDuplicateFolderPathErrorMessageTitle,
                        Properties.Resources.FileSystemRedirectionDuplicateFolderPathErrorMessage);
            }
            catch (InvalidDriveLabelException idle)
            {
                Log.Warn("Folder to add contains invalid label name.", idle);
                ShowPopupWindow(Properties.Resources.FileSystemRedirectionInvalidDriveLabelExceptionErrorMessageTitle,
                        Properties.Resources.FileSystemRedirectionInvalidDriveLabelExceptionErrorMessage);
            }
            catch (DriveLabelLimitExceededException dlle)
            {
                Log.Warn("Label name for folder to add exceeds size limit.", dlle);
                ShowPopupWindow(Properties.Resources.FileSystemRedirectionInvalidDriveLabelExceptionErrorMessageTitle,
                        Properties.Resources.FileSystemRedirectionDriveLabelLimitExceededExceptionErrorMessage);
            }
            catch (Exception exception)
            {
                Log.Error($"Add folder failed due to: ", exception);
                ShowPopupWindow(Properties.Resources.FileSystemRedirectionGeneralExceptionErrorMessageTitle,
                        string.Format(Properties.Resources.FileSystemRedirectionGeneralExceptionErrorMessage, path));
            }
        }

        private void ShareOrUnshareDriveButton_Click(object sender, RoutedEventArgs e)
        {
            ShareOrUnshareRedirectedDrive(sender);
        }

        private void ShareOrUnshareFolderButton_Click(object sender, RoutedEventArgs e)
        {
            ShareOrUnshareRedirectedDrive(sender);
        }

        private void ShareOrUnshareRedirectedDrive(object sender)
        {
            try
            {
                Button shareOrUnshareDriveButton = (Button)sender;
                IRedirectedDrive drive = (IRedirectedDrive)shareOrUnshareDriveButton.Tag;
                string status = (string)shareOrUnshareDriveButton.Content;
                // The action follows the button's current text compared with the enum names.
                // Content matching neither name does nothing, and a bad cast of the sender, Tag or
                // Content is logged.
                if (status == RedirectedDriveDisplayStatus.Share.ToString())
                {
                    _fileSystemRedirectionManager.Share(drive);
                }
                else if (status == RedirectedDriveDisplayStatus.Unshare.ToString())
                {
                    _fileSystemRedirectionManager.Unshare(drive);
                }
            }
            catch (Exception exception)
            {
                Log.Error("Receiving error while share or unshare IRedirectedDrive", exception);
            }
        }

        private void DeleteFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // drive is null when the sender is not a Button or its Tag is not an IRedirectedDrive,
            // and it is passed on as is.
            IRedirectedDrive drive = (sender as Button)?.Tag as IRedirectedDrive;
            try
            {
                _fileSystemRedirectionManager.Delete(drive, RedirectedDriveType.Folder);
            }
            catch (Exception exception)
            {
                Log.Error("Receiving exception while deleting the folder", exception);
            }
        }
        #endregion

        private void fileSystemRedirectionManager_RedirectedDriveEvent(object sender, RedirectedDriveEventArgs e)
        {
            Log.Info("FileSystemRedirectionManager RedirectedDriveEvent triggered");

            // Both lists are searched because the event does not say whether the item is a drive
            // or a folder.
            Button displayDriveExceptionButton = FindButtonInItemsControl(DrivesItemsControl, e.redirectedDrive, "DisplayDriveExceptionButton");
            Button displayFolderExceptionButton = FindButtonInItemsControl(FoldersItemsControl, e.redirectedDrive, "DisplayFolderExceptionButton");

            Dispatcher.Invoke(() =>
            {
                // A folder match takes precedence, and only one button is updated. A null
                // exception clears an earlier warning and its tooltip.
                if (displayFolderExceptionButton != null && e.exception != null)
                {
                    displayFolderExceptionButton.Visibility = Visibility.Visible;
                    // GetErrorMessage also logs the exception.
                    displayFolderExceptionButton.ToolTip = GetErrorMessage(e.exception);
                }
                else if (displayFolderExceptionButton != null)
                {
                    displayFolderExceptionButton.Visibility = Visibility.Collapsed;
                    displayFolderExceptionButton.ToolTip = null;
                }
                else if (displayDriveExceptionButton != null && e.exception != null)
                {
                    displayDriveExceptionButton.Visibility = Visibility.Visible;
                    displayDriveExceptionButton.ToolTip = GetErrorMessage(e.exception);
                }
                else if (displayDriveExceptionButton != null)
                {
                    displayDriveExceptionButton.Visibility = Visibility.Collapsed;
                    displayDriveExceptionButton.ToolTip = null;
                }

                else
                {
                    Log.Info("Can't find the warning button for the RedirectedDrive that has exception");
                }
            });
        }

        private void PropertyChanged_Handler(object sender, PropertyChangedEventArgs e)
        {
            Log.Info("Calling LocalDrivesAndFoldersWindow PropertyChanged_Handler");
            // Any property change on an item, not only Status, causes the menu availability to be
            // recomputed.
            ControlShareUnshareAllButtonAvailability(_fileSystemRedirectionManager.GetDrivesCollection(), _fileSystemRedirectionManager.GetFoldersCollection());
        }

        private void CollectionChanged_Handler(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                Log.Info("Calling LocalDrivesAndFoldersWindow CollectionChanged_Handler");

                // Set changed event for newly added item
                if (e.NewItems != null)
                {
                    // Only new items are subscribed here. Items present before registration were
                    // subscribed in RegisterChangedEvents.
                    foreach (IRedirectedDrive newItem in e.NewItems)
                    {
                        newItem.PropertyChanged += PropertyChanged_Handler;
                    }
                }

                ControlShareUnshareAllButtonAvailability(_fileSystemRedirectionManager.GetDrivesCollection(), _fileSystemRedirectionManager.GetFoldersCollection());
            }
            catch (Exception exception)
            {
                Log.Error("Receiving exception while calling FileSystemRedirectionManager CollectionChanged event handler", exception);
            }
        }

        private void RegisterChangedEvents()
        {
            ObservableCollection<IRedirectedDrive> drives = _fileSystemRedirectionManager.GetDrivesCollection();
            ObservableCollection<IRedirectedDrive> folders = _fileSystemRedirectionManager.GetFoldersCollection();
            foreach (var drive in drives)
            {
                drive.PropertyChanged += PropertyChanged_Handler;
            }
            foreach (var folder in folders)
            {
                folder.PropertyChanged += PropertyChanged_Handler;
            }
            drives.CollectionChanged += CollectionChanged_Handler;
            folders.CollectionChanged += CollectionChanged_Handler;
            _fileSystemRedirectionManager.RedirectedDriveEvent += fileSystemRedirectionManager_RedirectedDriveEvent;
            _fileSystemRedirectionManager.AutoShareErrorEventHandler += HandleAutoShareErrorEvent;

            IsVisibleChanged += VisibilityChanged;
        }

        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // _isShown becomes true only after the Show/Hide pair in ForceRefreshWindow, so those
            // two toggles never trigger the restore.
            if (_isShown == true && _isWindowRestored == false)
            {
                // The value 9 is the Win32 SW_RESTORE command. It brings the window back from the
                // minimized state that ForceRefreshWindow left it in. This runs once, on the first
                // visibility change after construction.
                ShowWindow(new WindowInteropHelper(this).Handle, 9);
                _isWindowRestored = true;
            }
        }

        private void ControlShareUnshareAllButtonAvailability(ObservableCollection<IRedirectedDrive> drivesCollection, ObservableCollection<IRedirectedDrive> foldersCollection)
        {
            var redirectedDriveList = drivesCollection.Concat(foldersCollection);
            // Statuses are gathered before switching to the UI thread. Empty collections leave
            // both menu items disabled.
            var statusList = redirectedDriveList.Select(drive => drive.Status).Distinct().ToList();
            
            Dispatcher.Invoke(() =>
            {
                // Unshare All is enabled only if at least one item is shared. Share All is enabled
                // only if at least one is unshared. Statuses other than these two enable neither
                // item.
                if (statusList.Contains(RedirectedDriveStatus.Share))
                {
                    UnshareAllMenuItem.IsEnabled = true;
                }
                else
                {
                    UnshareAllMenuItem.IsEnabled = false;
                }

                if (statusList.Contains(RedirectedDriveStatus.Unshare))
                {
                    ShareAllMenuItem.IsEnabled = true;
                }
                else
                {
                    ShareAllMenuItem.IsEnabled = false;
                }
            });
        }

        private void HandleAutoShareErrorEvent(object sender, AutoShareEventArgs eventArgs)
        {
            try
            {
                Log.Info("Received auto share error notification event");
                _notificationManager.CreateError(eventArgs.ErrorMessage, true, "Error.");
            }
            catch (Exception e)
            {
                Log.Error("Error encountered while handling auto share error notification", e);
            }
        }

        private void ShowPopupWindow(string messageTitle, string message)
        {
            SingleButtonDialog singleButtonDialog = new SingleButtonDialog()
            {
                Text = message,
                Title = messageTitle,
                ButtonText = AppStream.Properties.Resources.ButtonTextOk,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Modal and centred on this window. The caller waits until the dialog is closed.
            singleButtonDialog.ShowDialog();
        }

        private Button FindButtonInItemsControl(ItemsControl itemsControl, IRedirectedDrive redirectedDriveWithException, string buttonName)
        {
            Button warningButton = null;

            // Invoke is synchronous, so warningButton is assigned before it is returned.
            Dispatcher.Invoke(() =>
            {
                // iterate through items in DrivesItemsControl or FoldersItemsControl
                foreach (var item in itemsControl.Items)
                {
                    // ContainerFromItem returns null for items whose container has not been
                    // generated, and those items are skipped.
                    ContentPresenter contentPresenter = (ContentPresenter)itemsControl.ItemContainerGenerator.ContainerFromItem(item);

                    if (contentPresenter == null)
                    {
                        continue;
                    }

                    // find warning Button in current iterated item
                    Button button = contentPresenter.ContentTemplate.FindName(buttonName, contentPresenter) as Button;
                    // A template without a button of this name gives null here, and the item is
                    // skipped.
                    IRedirectedDrive redirectedDriveFromCurrentItem = (IRedirectedDrive)button?.Tag;

                    // check if iterated item is a redirected drive has exception
                    if (redirectedDriveFromCurrentItem != null && redirectedDriveFromCurrentItem.Folder == redirectedDriveWithException.Folder)
                    {
                        warningButton = button;
                    }
                }
            });

            return warningButton;
        }

        private string GetErrorMessage(Exception exception)
        {
            if (exception is AggregateException)
            {
                // Flatten plus GetBaseException reduces nested aggregates to the innermost
                // exception, so the type switch sees the real cause.
                exception = ((AggregateException) exception).Flatten().GetBaseException();
            }
            Log.Error("Received exception while trying to share/unshare", exception);
            // Cases are tested in order. An exception whose type derives from an earlier case's
            // type gets that earlier message, and unmatched types get the general message.
            switch (exception)
            {
                case System.IO.DirectoryNotFoundException:
                    return Properties.Resources.FileSystemRedirectionDirectoryNotFoundExceptionErrorMessage;
                case InvalidOperationException:
                    return Properties.Resources.FileSystemRedirectionInvalidOperationExceptionErrorMessage;
                case FeatureUnavailableException:
                    return Properties.Resources.FileSystemRedirectionFeatureUnavailableExceptionErrorMessage;
                case AlreadyMountedException:
                    return Properties.Resources.FileSystemRedirectionAlreadyMountedExceptionErrorMessage;
                case MountingInProgressException:
                    return Properties.Resources.FileSystemRedirectionMountingInProgressExceptionErrorMessage;
                case UnmountingInProgressException:
                    return Properties.Resources.FileSystemRedirectionUnMountingInProgressExceptionErrorMessage;
                case NotMountedException:
                    return Properties.Resources.FileSystemRedirectionNotMountedExceptionErrorMessage;
                case DrivePathInUseException:
                    return Properties.Resources.FileSystemRedirectionDrivePathInUseExceptionErrorMessage;
                case InvalidDriveLabelException:
                    return Properties.Resources.FileSystemRedirectionInvalidDriveLabelExceptionErrorMessage;
                case DriveLabelLimitExceededException:
                    return Properties.Resources.FileSystemRedirectionDriveLabelLimitExceededExceptionErrorMessage;
                case DrivesLimitReachedException:
                    return Properties.Resources.FileSystemRedirectionDrivesLimitReachedExceptionErrorMessage;
                default:
                    return Properties.Resources.FileSystemRedirectionGeneralShareUnshareExceptionErrorMessage;
            }
        }
    }
}
