/*
 * One row of the file storage list, showing an item's name, kind and size. Clicks, the download
 * button and the rename menu become events for the owning view, which does the actual work.
 * EditState switches the row between the name label and an edit box. Submit and Cancel leave edit
 * mode and either raise a rename or, for a new-folder row (creatingFolder), a create or cancel
 * event.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DcvWpf;
using ViewerApp.FileStorage;

namespace ViewerApp
{
    /// <summary>
    /// One file or folder of the file storage window: opens folders, downloads files,
    /// renames items and names a new folder.
    /// </summary>
    public partial class FileStorageItem : UserControl
    {
        /// <summary>
        /// PropertyChanged fires on every set, even when the value does not change, so
        /// ShowEditingMode re-runs each time.
        /// </summary>
        public class EditState : INotifyPropertyChanged
        {
            private bool _isEditingMode;

            public event PropertyChangedEventHandler PropertyChanged;

            public bool IsEditingMode
            {
                get => _isEditingMode;
                set
                {
                    _isEditingMode = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEditingMode)));
                }
            }
        }

        internal readonly EditState edit = new EditState();
        /// <summary>
        /// When true, this row is a new folder being named: Submit raises CreateFolderSubmitted,
        /// Cancel raises OnCreateFolderCancel, and losing focus does not cancel.
        /// </summary>
        internal bool creatingFolder;

        private readonly IStorageObject _item;
        private readonly DownloadButtonVisibilityControl _downloadButtonVisibility = new DownloadButtonVisibilityControl();

        public event EventHandler<IStorageObject> DownloadCommand;
        public event EventHandler<IStorageObject> OpenFolderCommand;
        public event EventHandler<RenameEventArgs> RenameCommand;
        public event EventHandler<string> CreateFolderSubmitted;
        public event Action OnCreateFolderCancel;

        /// <summary>
        /// A row without an item (a new folder) falls back to the text shown in its label.
        /// </summary>
        public string DisplayName => _item?.DisplayName ?? NameText.Text;

        /// <summary>
        /// A null item shows as a folder with an empty name and rename disabled. The download
        /// button appears only for files when downloads are allowed.
        /// </summary>
        public FileStorageItem(IStorageObject item, bool downloadAllowed, string dir, bool readOnly)
        {
            InitializeComponent();
            _item = item;
            _downloadButtonVisibility.IsFile = item?.IsFile == true;
            _downloadButtonVisibility.IsDownloadAllowed = downloadAllowed;

            NameText.Text = item?.DisplayName ?? string.Empty;
            KindText.Text = item == null || !item.IsFile ? "Folder" : "File";
            SizeText.Text = item?.IsFile == true ? SizeAndIsFileConverter.BytesToString(item.Size) : "-";
            DownloadButton.Visibility = _downloadButtonVisibility.IsFile && _downloadButtonVisibility.IsDownloadAllowed ? Visibility.Visible : Visibility.Collapsed;
            RenameMenuItem.IsEnabled = item != null && !readOnly;

            // Editing-mode changes are applied on the UI thread, whichever thread sets
            // IsEditingMode.
            edit.PropertyChanged += (s, e) => Dispatcher.Invoke(ShowEditingMode);
        }

        /// <summary>
        /// Ignored while editing or when there is no item. Folders always open; files are
        /// downloaded only when downloads are allowed.
        /// </summary>
        public void OnFileStorageItemClicked()
        {
            if (_item == null || edit.IsEditingMode)
            {
                return;
            }
            if (!_item.IsFile)
            {
                OpenFolderCommand?.Invoke(this, _item);
            }
            else if (_downloadButtonVisibility.IsDownloadAllowed)
            {
                DownloadCommand?.Invoke(this, _item);
            }
        }

        public void SetRenameOperationResult(string result)
        {
            ErrorText.Text = result;
            // Null or empty hides the error line.
            ErrorText.Visibility = string.IsNullOrEmpty(result) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowEditingMode()
        {
            if (edit.IsEditingMode)
            {
                // The box starts with the current name fully selected, so typing replaces it.
                NameBox.Text = DisplayName;
                NameText.Visibility = Visibility.Collapsed;
                NameBox.Visibility = Visibility.Visible;
                NameBox.Focus();
                NameBox.SelectAll();
            }
            else
            {
                NameBox.Visibility = Visibility.Collapsed;
                NameText.Visibility = Visibility.Visible;
            }
        }

        private void Submit()
        {
            // The name is trimmed, so "  Docs " becomes "Docs"; a blank name is treated as Cancel.
            string name = NameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                Cancel();
                return;
            }
            SetRenameOperationResult(null);
            // Edit mode ends before any event is raised, so handlers see the row back in display
            // mode.
            edit.IsEditingMode = false;
            if (creatingFolder)
            {
                // The label takes the new name, which DisplayName then returns since the row has
                // no item.
                NameText.Text = name;
                CreateFolderSubmitted?.Invoke(this, name);
            }
            else if (name != _item.DisplayName)
            {
                RenameCommand?.Invoke(this, new RenameEventArgs(_item, name));
            }
        }

        private void Cancel()
        {
            SetRenameOperationResult(null);
            edit.IsEditingMode = false;
            if (creatingFolder)
            {
                OnCreateFolderCancel?.Invoke();
            }
        }

        private void root_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnFileStorageItemClicked();
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // No permission check here; the button is visible only for files whose download is
            // allowed.
            DownloadCommand?.Invoke(this, _item);
        }

        private void RenameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            edit.IsEditingMode = true;
        }

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Submit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Cancel();
                e.Handled = true;
            }
        }

        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Losing focus cancels a rename, but a new folder stays in edit mode until Enter or
            // Escape.
            if (edit.IsEditingMode && !creatingFolder)
            {
                Cancel();
            }
        }
    }
}
