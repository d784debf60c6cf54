/*
 * Implements a WPF window that browses a remote file store one directory at a time. From it the
 * user uploads, downloads, renames and creates folders, and links cloud-drive storage connectors
 * through OAuth. Every navigation goes through GotoDir, which lists a path asynchronously, sets
 * CurrentDirPath, rebuilds the breadcrumb bar and passes the listing to CreateCurrentItems, which
 * fills CurrentItems in batches on the dispatcher. The Refreshing flag serializes listings, so a
 * GotoDir call made while one is in flight is dropped. Root listings are checked against connector
 * statuses fetched at construction to update StorageConnectorsToBeAssociated and start a polling
 * timer.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using DcvWpf;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using log4net;
using log4net.Appender;
using System.Linq;
using System.Threading;
using AppStream.Api;
using AppStream.Api.Model.Storage;
using AppStream.OAuth;
using System.Diagnostics;
using AppStream.OAuth.Model;
using PerformOAuthRequest = AppStream.OAuth.Model.PerformOAuthRequest;
using AppStream.Model;

namespace ViewerApp
{
    public partial class FileStorageWindow : DpiWindow, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The getter returns the live backing collection. The constructor may replace that field
        /// without raising PropertyChanged; later changes are reported through
        /// StorageConnectorsCollectionChanged.
        /// </summary>
        public ObservableCollection<StorageConnector> StorageConnectorsToBeAssociated
        {
            get { return _storageConnectorsToBeAssociated; }
        }

        private IFileStorageComponent fileStorage;
        private FileTransferOperator fileTransferOperator;
        private IOAuthClient _oAuthClient;
        /// <summary>
        /// Created on first use by StartPollingTimerForStorageConnectors and reused afterwards; it
        /// stays null if no root listing ever needed polling.
        /// </summary>
        private DispatcherTimer _pollingTimer;
        private readonly Logger logger = new Logger("");
        private const int POLLING_INTERVAL_SECONDS = 30;
        /// <summary>
        /// Decremented by each timer tick, which stops the timer once it reaches zero. It is reset
        /// to 2 by every root listing in CheckAndUpdateStorageConnectors and by ShutDown.
        /// </summary>
        private int _pollingAttemptsRemaining = 2;
        /// <summary>
        /// These values must equal the Name of the provider buttons, because
        /// StorageProviderButton_Click uses the clicked button's Name as the key into both maps
        /// below.
        /// </summary>
        public const string GoogleDriveButtonName = "GOOGLE_DRIVE";
        public const string OneDriveButtonName = "ONE_DRIVE";
        /// <summary>
        /// Compared exactly against the DisplayName of folders in the root listing to decide
        /// whether a drive is already mounted.
        /// </summary>
        private const string GoogleDriveFolderName = "Google Drive";
        private const string OneDriveFolderName = "OneDrive";
        private bool _isUserDownloadAllowed;
        /// <summary>
        /// Holds every connector the portal returned, including ones not offered for association.
        /// TryCreateAndAddStorageConnector takes domains from it. The list stays empty when the
        /// portal call fails or returns null.
        /// </summary>
        private List<StorageConnector> _allStorageConnectors;

        /// <summary>
        /// Indexing with a name that is not one of the two button constants throws
        /// KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, StorageConnectorType> StorageProviderNameToStorageConnectorTypeMap =
            new Dictionary<string, StorageConnectorType>
            {
                { GoogleDriveButtonName, StorageConnectorType.GOOGLE_DRIVE },
                { OneDriveButtonName, StorageConnectorType.ONE_DRIVE }
            };

        /// <summary>
        /// Gives the data-channel storage type placed in the OAuth credential request sent to the
        /// instance.
        /// </summary>
        public static readonly Dictionary<string, Photon.DataChannel.Messages.StorageType> StorageProviderNameToStorageTypeMap =
            new Dictionary<string, Photon.DataChannel.Messages.StorageType>
            {
                { GoogleDriveButtonName, Photon.DataChannel.Messages.StorageType.GOOGLE_DRIVE },
                { OneDriveButtonName, Photon.DataChannel.Messages.StorageType.ONEDRIVE }
            };

        /// <summary>
        /// Holds the root in both spellings, "" and "/", plus the two drive mount folders. Matching
        /// is exact, so "/Google Drive/Reports" is not read-only.
        /// </summary>
        private static readonly string[] ReadOnlyFSPathArray = { "/", "", "/Google Drive", "/OneDrive" };

        /// <summary>
        /// Keyed by connector type. If the portal lists the same type twice, the later entry
        /// overwrites the earlier one.
        /// </summary>
        private Dictionary<StorageConnectorType, AssociationStatus> _connectorStatuses =
            new Dictionary<StorageConnectorType, AssociationStatus>();
        private ObservableCollection<StorageConnector> _storageConnectorsToBeAssociated =
            new ObservableCollection<StorageConnector>();

        private bool _refreshing;
        
        /// <summary>
        /// Has no notification of its own; the CurrentDirPath setter raises a change for it because
        /// the value is derived from that path.
        /// </summary>
        public bool IsCurrentDirReadOnlyFSPath
        {
            get { return IsReadOnlyFSPath(CurrentDirPath); }
        }

        /// <summary>
        /// Array.IndexOf uses string equality, which is ordinal and case-sensitive. For example,
        /// "/OneDrive" matches, while "/onedrive" and "/OneDrive/Docs" return false.
        /// </summary>
        public bool IsReadOnlyFSPath(string dir)
        {
            return Array.IndexOf(ReadOnlyFSPathArray, dir) > -1;
        }

        /// <summary>
        /// Acts as the re-entry guard for GotoDir. It is set from listing continuations and from
        /// dispatcher callbacks, so PropertyChanged fires on whichever thread sets it.
        /// </summary>
        public bool Refreshing
        {
            get { return _refreshing; }
            private set
            {
                this._refreshing = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Refreshing"));
            }
        }


        private bool _isUserUploadAllowed;
        private string _currentDirPath = "";
        private ObservableCollection<FileStorageItem> _currentItems;
        private bool _isUserUploadOrDownloadAllowed = true;
        /// <summary>
        /// Lets a newer CreateCurrentItems call cancel the batch loop of an older one, so two
        /// listings do not keep filling collections together.
        /// </summary>
        private CancellationTokenSource _createItemsCts = null;

        /// <summary>
        /// Holds "" for the root and paths such as "/A/B" below it. The setter is only called after
        /// a successful listing. It also raises changes for CurrentDirName, IsUploadAllowed and
        /// IsCurrentDirReadOnlyFSPath, which are all computed from this path.
        /// </summary>
        public string CurrentDirPath
        {
            get { return _currentDirPath; }
            private set
            {
                _currentDirPath = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentDirPath"));
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentDirName"));
                    PropertyChanged(this, new PropertyChangedEventArgs("IsUploadAllowed"));
                    PropertyChanged(this, new PropertyChangedEventArgs("IsCurrentDirReadOnlyFSPath"));
                }
            }
        }

        /// <summary>
        /// Set only by the constructor from its isUserUploadAllowed argument.
        /// </summary>
        public bool IsUserUploadAllowed
        {
            get { return _isUserUploadAllowed; }
            private set
            {
                _isUserUploadAllowed = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsUserUploadAllowed"));
            }
        }

        /// <summary>
        /// Becomes false only when both upload and download are denied. In that case the
        /// constructor never hooks listing on load or on transfer refresh.
        /// </summary>
        public bool IsUserUploadOrDownloadAllowed
        {
            get { return _isUserUploadOrDownloadAllowed; }
            private set
            {
                _isUserUploadOrDownloadAllowed = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsUserUploadOrDownloadAllowed"));
            }
        }

        /// <summary>
        /// Combines the user permission with the path check. For example, with uploads permitted
        /// but the view at "/Google Drive", this returns false.
        /// </summary>
        public bool IsUploadAllowed
        {
            get { return IsUserUploadAllowed && !IsCurrentDirReadOnlyFSPath; }
        }

        public FileStorageWindow(
            IFileStorageComponent fileStorage,
            NotificationManager notificationManager,
            List<StorageConnector> storageConnectorsToBeAssociated,
            bool isUserUploadAllowed,
            bool isUserDownloadAllowed
        )
        {
            logger.Info("Initializing FileStorageWindow");
            this.fileStorage = fileStorage;
            // The operator performs uploads and downloads and raises RefreshNeeded with a path
            // when that folder's contents should be re-listed.
            fileTransferOperator = new FileTransferOperator(fileStorage, notificationManager);
            IsUserUploadAllowed = isUserUploadAllowed;
            _isUserDownloadAllowed = isUserDownloadAllowed;

            // Without a connector list, no OAuth client is created and no statuses are fetched, so
            // _oAuthClient stays null. That is why ShutDown and the closing handler dispose it
            // with ?..
            if (storageConnectorsToBeAssociated != null)
            {
                _storageConnectorsToBeAssociated = new ObservableCollection<StorageConnector>(storageConnectorsToBeAssociated);
                _storageConnectorsToBeAssociated.CollectionChanged += StorageConnectorsCollectionChanged;
                _oAuthClient = new CefOAuthClient();
                _oAuthClient.OnOAuthComplete += PassOauthCredsToInstance;
                
                // Makes a synchronous portal call, so the constructor blocks until the connector
                // list returns or the call fails.
                InitializeConnectorStatuses();
            }

            if (!_isUserDownloadAllowed && !IsUserUploadAllowed)
            {
                IsUserUploadOrDownloadAllowed = false;
            }
            
            // Runs after the permission flags are set and before the newNotification element is
            // used. The handlers below touch controls that only exist once InitializeComponent has
            // run.
            InitializeComponent();
            // NotificationManager.NewNotification is a static event, so this window reacts to
            // notifications from any source.
            NotificationManager.NewNotification += NotificationCountIncrease;
            
            if (IsUserUploadOrDownloadAllowed)
            {
                fileTransferOperator.RefreshNeeded += path =>
                {
                    // Re-lists only when the transfer touched the folder being shown; changes in
                    // other folders are picked up on the next navigation.
                    if (path == CurrentDirPath)
                        GotoDir(CurrentDirPath);
                };
                Loaded += (s, e) => GotoDir(CurrentDirPath);
            }
            // detect the close file storage notification
            fileStorage.PropertyChanged += (s, e) =>
                                           {
                                               // Dispatcher.Invoke runs Close on the window's
                                               // thread, whichever thread raised the property
                                               // change.
                                               if (e.PropertyName == "IsFileStorageAvailable" && !fileStorage.IsFileStorageAvailable)
                                                   Dispatcher.Invoke(() => Close());
                                           };
            Closing += (s, e) =>
            {
                // Sets the upload rate back to 1024 kbps. OpenRefresh raises it to 10240 while the
                // window is open.
                fileStorage.UploadBandwidthKbps = 1024;
            };
        }

        public void StorageConnectorsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Move and Replace actions are ignored; only actions that change membership
            // re-announce the property.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("StorageConnectorsToBeAssociated"));
            }
        }

        public void NotificationCountIncrease(object sender, MainWindow.NewNotificationArgs args)
        {
            // Raises LiveRegionChanged on the newNotification element so assistive technology
            // announces it. FromElement returns null when no peer exists yet, in which case one is
            // created. Invoke blocks the caller until the UI thread has run this.
            Dispatcher.Invoke(() => {
                try
                {
                    (UIElementAutomationPeer.FromElement(newNotification) ?? UIElementAutomationPeer.CreatePeerForElement(newNotification))
                        .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
                }
                catch (Exception e)
                {
                    logger.Warn("Unable to raise automation event on live region", e);
                }
            }
            );
        }

        private void AddStorageButton_Click(object sender, RoutedEventArgs e)
        {
            // A MenuItem sender opens the provider menu under AddStorageButton, shifted left by
            // half the item's width and down by its height. For example, a 120-wide, 30-high item
            // gives offsets of -60 and 30. Any other sender closes the menu.
            if (sender is MenuItem)
            {
                contextMenu.IsOpen = true;
                StorageProviders.Visibility = Visibility.Visible;
                contextMenu.PlacementTarget = AddStorageButton;
                contextMenu.Placement = PlacementMode.Bottom;
                contextMenu.HorizontalOffset = -(((MenuItem)sender).Width) / 2;
                contextMenu.VerticalOffset = ((MenuItem)sender).Height;
                contextMenuPointer.Visibility = Visibility.Visible;
            }
            else
            {
                contextMenu.IsOpen = false;
                StorageProviders.Visibility = Visibility.Collapsed;
            }
        }

        private void ContextMenu_Closed(object sender, EventArgs e)
        {
            // FindResource throws if no "White" resource is defined.
            if (!IsMouseOver)
                Background = (SolidColorBrush)FindResource("White");
            // Resets the panels so the next opening starts at the provider choice rather than a
            // stale account list.
            StorageProviders.Visibility = Visibility.Visible;
            LoadingAccounts.Visibility = Visibility.Collapsed;
        }

        private void StorageProviderButton_Click(object sender, RoutedEventArgs e)
        {
            AccountList.Children.Clear();
            StorageProviders.Visibility = Visibility.Collapsed;
            LoadingAccounts.Visibility = Visibility.Visible;
            // Depends on the button Name matching a key of
            // StorageProviderNameToStorageConnectorTypeMap; an unknown name makes the indexer
            // below throw.
            string selectedStorageProviderName = ((Button)sender).Name;

            var selectedStorageProviderType = StorageProviderNameToStorageConnectorTypeMap[selectedStorageProviderName];

            // Takes the domain names of the first connector of the chosen type. The result is null
            // when no such connector exists or its Domains is null.
            List<String> availableDomains = (from storageConnector in StorageConnectorsToBeAssociated
                                              where storageConnector.StorageConnectorType == selectedStorageProviderType
                                              select storageConnector.Domains?.Select(domain => domain.Name).ToList()).FirstOrDefault();
            // On this early return, the account panel stays visible with no buttons.
            if (availableDomains == null) {
                logger.Error("Storage connector domains cannot be null");
                return;
            }
            
            foreach (string domain in availableDomains)
            {
                var buttonLeft = new Button { Content = $"@{domain}", HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 0, 0, 0) };
                // A C# foreach variable is fresh on each iteration, so each button's lambda keeps
                // its own domain.
                buttonLeft.Click += (s, eventArgs) => OnStorageDomainSelected(s, eventArgs, domain, selectedStorageProviderName);
                AccountList.Children.Add(buttonLeft);
            }
        }

        private void OnStorageDomainSelected(object sender, RoutedEventArgs e, string selectedDomainName, string selectedStorageProviderName)
        {
            // Looks the connector and domain up again by type and name. If either is missing, the
            // request is still sent with null URLs. The result arrives through OnOAuthComplete in
            // PassOauthCredsToInstance.
            var storageConnector = StorageConnectorsToBeAssociated.FirstOrDefault((StorageConnector connector) => connector.StorageConnectorType.Equals(StorageProviderNameToStorageConnectorTypeMap[selectedStorageProviderName]));
            var domain = storageConnector?.Domains.FirstOrDefault(
                (Domain candidate) => candidate.Name.Equals(selectedDomainName)
            );
            var performOAuthRequest = new AppStream.OAuth.Model.PerformOAuthRequest
            {
                StorageProvider = selectedStorageProviderName,
                OAuthInitiateUrl = domain?.OAuthInitiateUrl,
                OAuthCompleteUrl = domain?.OAuthCompleteUrl
            };

            _oAuthClient.PerformOAuth(performOAuthRequest);
        }

        private async void PassOauthCredsToInstance(object sender, AccessTokenArgs e)
        {
            // This is an async void event handler. Each check logs and returns without touching
            // the connector list or re-listing.
            if (e.AccessToken == null)
            {
                logger.Error("AccessToken cannot be null");
                return;
            }

            if (!String.IsNullOrEmpty(e.Error))
            {
                logger.Error(e.Error, "Error while getting access token");
                return;
            }

            if (e.ExpirationTimeInMillis == null)
            {
                logger.Error("The ExpirationTimeInMillis of AccessTokenArgs is null");
                return;
            }

            // Unwraps the nullable value checked just above.
            var accessTokenExpirationDate = (DateTime)e.ExpirationTimeInMillis;

            try
            {
                // Sits inside the try, so an unknown provider name here is logged rather than
                // thrown.
                var typeOfStorage = StorageProviderNameToStorageTypeMap[e.StorageProviderName];

                // The timestamp counts whole seconds since 1970-01-01, with the fraction dropped
                // by the cast. For example, 1970-01-01 01:00:00.9 gives 3600. DateTime subtraction
                // ignores Kind, so the clock of the expiration value carries through unchanged.
                Photon.DataChannel.Messages.SetStorageOAuthCredentialsRequest request =
                    new Photon.DataChannel.Messages.SetStorageOAuthCredentialsRequest
                    {
                        AccessToken = e.AccessToken,
                        ExpirationTimestamp = (long)(accessTokenExpirationDate - new DateTime(1970, 1, 1)).TotalSeconds,
                        Type = typeOfStorage
                    };
                await AppStream.DataChannel.PhotonDataChannel.GetInstance().SetStorageOAuthCredentials(request);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Receiving exception while sending OAuthCredentials request to instance");
            }

            // Runs after the try and catch, so the connector leaves the menu and the view is
            // re-listed whether or not the send succeeded.
            UpdateAssociatedStorageConnectors(StorageProviderNameToStorageConnectorTypeMap[e.StorageProviderName]);
            if (IsUserUploadOrDownloadAllowed)
                GotoDir(CurrentDirPath);
        }

        private void UpdateAssociatedStorageConnectors(StorageConnectorType storageProviderType)
        {
            // Each Remove raises CollectionChanged, which StorageConnectorsCollectionChanged turns
            // into a StorageConnectorsToBeAssociated change.
            for (int i = 0; i < StorageConnectorsToBeAssociated.Count; ++i)
            {
                if (StorageConnectorsToBeAssociated[i].StorageConnectorType.Equals(storageProviderType))
                {
                    StorageConnectorsToBeAssociated.Remove(StorageConnectorsToBeAssociated[i]);
                }
            }
        }

        private void GoBackToStorageProvidersButton_Click(object sender, EventArgs e)
        {
            // Returns from the account list to the provider list while the menu stays open.
            StorageProviders.Visibility = Visibility.Visible;
            LoadingAccounts.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Return last path component of CurrentDir, or the root folder display name if CurrentDir=""
        /// </summary>
        public string CurrentDirName
        {
            // Returns the text after the last '/'. For example, "/A/B" gives "B". Both "" and "/"
            // end in an empty segment and give the root display name.
            get
            {
                string name = CurrentDirPath.Split('/').Last();
                name = String.IsNullOrEmpty(name) ? Properties.Resources.FileStorageRootFolderDisplayName : name;
                return name;
            }

        }

        /// <summary>
        /// This collection will contain the items of the current directory. It will be lazily updated.
        /// </summary>
        public ObservableCollection<FileStorageItem> CurrentItems
        {
            // Each listing replaces this collection with a new one instead of clearing it, so a
            // cancelled older fill never writes into the collection being shown.
            get
            {
                return _currentItems;
            }
            private set
            {
                this._currentItems = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentItems"));
            }
        }

        /// <summary>
        /// May be called off the UI thread from a listing continuation, which is why every access
        /// to CurrentItems and items goes through the dispatcher. As async void, it keeps its own
        /// errors: cancellation is swallowed and other failures are logged.
        /// </summary>
        private async void CreateCurrentItems(IStorageObject[] content, string dir)
        {
            try
            {
                _createItemsCts?.Cancel();
                _createItemsCts = new CancellationTokenSource();
                CancellationToken cancellationToken = _createItemsCts.Token;

                bool isReadOnly = IsReadOnlyFSPath(dir);
                //Update Items in chunks
                const int chunkSize = 40;
                //Create local var to ease referencing
                var items = new ObservableCollection<FileStorageItem>();

                //Update the CurrentItems to display the new collection, but do
                // not perform updates unless we are in the correct UI Thread
                await Dispatcher.InvokeAsync(() => CurrentItems = items);
                // With 100 entries, the batches are 0–39, 40–79 and 80–99. Awaiting each
                // InvokeAsync means the lambda runs before i advances, so the captured i is still
                // the batch start. A cancelled run stops before its next batch, but a batch
                // already in progress finishes.
                for (int i = 0; i < content.Length; i += chunkSize)
                {
                    //Check for cancellations
                    cancellationToken.ThrowIfCancellationRequested();
                    //End =( i + chunksize ) or length of content, whichever is smaller
                    int batchEnd = Math.Min(i + chunkSize, content.Length);

                    //Update the UI
                    await Dispatcher.InvokeAsync(() => {
                        //Update the new collection with items from the chunk
                        for (int o = i; o < batchEnd; o++)
                        {
                            // isReadOnly is computed once per listing, because every item shares
                            // the same directory.
                            var itm = new FileStorageItem(content[o], _isUserDownloadAllowed, dir, isReadOnly);
                            RegisterItemCommands(itm);
                            items.Add(itm);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch (OperationCanceledException) {
                //Cancel
            }
            catch (Exception e)
            {
                logger.Warn("Unexpected error while creating file storage items", e);
            }
        }

        private void RegisterItemCommands(FileStorageItem itm)
        {
            // Each item's commands call back into the window, so downloads, renames and folder
            // opens all go through its handlers.
            itm.DownloadCommand += Download;
            itm.RenameCommand += (Rename);
            itm.OpenFolderCommand += OpenFolder;
        }

        private void OpenFolder(object sender, IStorageObject obj)
        {
            // Joins with "/", so "" with "Docs" gives "/Docs", and "/Docs" with "x" gives
            // "/Docs/x". Paths under the root therefore always start with "/".
            GotoDir(CurrentDirPath + "/" + obj.DisplayName);
        }

        private void Rename(object sender, RenameEventArgs e)
        {
            // The name clash is checked only against the items shown now, using an exact,
            // case-sensitive match.
            if (CurrentItems.Any(x => x.DisplayName == e.newName))
            {
                (sender as FileStorageItem).SetRenameOperationResult(Properties.Resources.FileStorageErrorFolderExisting);
                return;
            }

            // Finds the parent directory of the item's remote path. For example, "/Docs/a.txt"
            // renamed to "b.txt" gives index 5, and the new path becomes "/Docs" + "/b.txt". A
            // path without '/' is refused.
            var newPath = e.item.PathOnRemote.LastIndexOf('/');
            if (newPath == -1)
            {
                logger.Warn("Cannot rename remote item '{0}' of path '{1}' to '{2}', cannot retrieve directory of existing item", e.item.DisplayName, e.item.PathOnRemote, e.newName);
                (sender as FileStorageItem).SetRenameOperationResult("Cannot retrieve directory of existing item");
                return;
            }

            var newFullPath = e.item.PathOnRemote.Remove(newPath) + '/' + e.newName;
            // The continuation re-lists however the move ended, so success and failure both
            // refresh the view.
            this.fileStorage.MoveItemAsync(e.item, newFullPath, CancellationToken.None).ContinueWith((t) => {
                GotoDir(CurrentDirPath);
            }
                );
        }

        private void Download(object sender, IStorageObject item)
        {
            fileTransferOperator.Download(item);
        }

        /// <summary>
        /// Allows only one pending new-folder row at a time. It is cleared by GotoDir, since a new
        /// listing replaces the row, and by the row's cancel handler.
        /// </summary>
        private bool creatingFolderGoing = false;

        internal void OpenRefresh()
        {
            // Raises the upload rate to 10240 kbps while the window is open; the Closing handler
            // in the constructor sets it back to 1024.
            fileStorage.UploadBandwidthKbps = 1024 * 10;
            GotoDir(CurrentDirPath);
        }

        public void ShutDown()
        {
            logger.Info("Shutting down FileStorageWindow");
            // Stops polling and resets the attempt counter and statuses so the window's connector
            // state starts fresh.
            StopPollingTimerForStorageConnectors();
            _pollingAttemptsRemaining = 2;
            _connectorStatuses.Clear();
            _oAuthClient?.Dispose();
        }

        /// <summary>
        /// Navigate to the directory identified by the path.
        /// </summary>
        private void GotoDir(string path)
        {
            // Drops the call if a listing is already running. On a null result, it clears
            // Refreshing and falls back to the root unless it was already there, so a failed root
            // listing is not retried. On success, it updates the path, connector state, items and
            // breadcrumbs. Refreshing is cleared only at the end of the dispatcher callback. The
            // catch only sees a FeatureUnavailableException thrown synchronously by
            // ListItemsAsync.
            try
            {
                if (Refreshing)
                    return;

                // A new listing replaces CurrentItems, which discards any unsubmitted new-folder
                // row, so the guard is released here.
                creatingFolderGoing = false;
                Refreshing = true;
                fileStorage.ListItemsAsync(path, CancellationToken.None).ContinueWith((t) =>
                {
                    if (t.Result == null)
                    {
                        logger.Warn("Folder listing failed on {0} ", path);
                        Refreshing = false;
                        if (path != "" && path != "/")
                        {
                            // Refreshing was cleared first so this recursive call is not dropped
                            // by the guard.
                            GotoDir("");
                        }
                    }
                    else
                    {
                        CurrentDirPath = path;
                        if (path == "" || path == "/")
                        {
                            // Drive mount folders only appear at the root, so connector checks run
                            // only for root listings.
                            CheckAndUpdateStorageConnectors(t.Result);
                        }
                        CreateCurrentItems(t.Result, CurrentDirPath);

                        //Update the UI wrapped with dispatcher
                        Dispatcher.InvokeAsync(() => {
                            {
                                if (this.folderPath.Visibility == Visibility.Visible)
                                {
                                    this.folderPath.Children.Clear();
                                    // The root button's Tag is "", and each later Tag is the
                                    // previous Tag plus "/" and the segment. For "/A/B", Skip(1)
                                    // leaves A and B, giving tags "/A" and "/A/B". After the loop,
                                    // firstFolderButton refers to the last button.
                                    var firstFolderButton = new Button() { Content = "My Storage", Cursor = Cursors.Hand, Tag = "" };
                                    firstFolderButton.Click += FolderJump_Click;
                                    this.folderPath.Children.Add(firstFolderButton);

                                    foreach (var d in CurrentDirPath.Split('/').Skip(1))
                                    {
                                        var b = new Button() { Content = d, Cursor = Cursors.Hand, Tag = (string)firstFolderButton.Tag + "/" + d };
                                        firstFolderButton = b;
                                        b.Click += FolderJump_Click;
                                        this.folderPath.Children.Add(b);
                                    }
                                    //Nasty workaround to allow folder path to get its ActualWidth measured
                                    this.UpdateLayout();
                                    var removed = false;
                                    // Trims the bar while it has more than three buttons and is
                                    // wider than the window minus the last button and a 20-unit
                                    // margin. Index 1 is removed each time, keeping the root and
                                    // the deepest folders. For example, with root, A, B, C, D,
                                    // removing A and then B stops at three buttons, and "..."
                                    // makes it root, ..., C, D.
                                    while (this.folderPath.Children.Count > 3 && this.folderPath.ActualWidth > this.ActualWidth - firstFolderButton.ActualWidth - 20)
                                    {
                                        removed = true;
                                        this.folderPath.Children.RemoveAt(1);
                                        this.UpdateLayout();
                                    }
                                    if (removed)
                                    {
                                        // The "..." button gets no Click handler, so it only marks
                                        // the hidden levels.
                                        this.folderPath.Children.Insert(1, new Button() { Content = "...", VerticalAlignment = VerticalAlignment.Center });
                                    }
                                }
                            }
                            // Clearing the flag here, after the breadcrumb work, keeps other
                            // GotoDir calls out until the UI has caught up.
                            Refreshing = false;
                        });
                    }
                }
                );
            }
            catch (FeatureUnavailableException e)
            {
                logger.Warn(e, "Received FeatureUnavailableException while performing List. Consuming exception.");
                Refreshing = false;
            }
        }

        private void FolderJump_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            // Buttons without a string Tag, such as the "..." marker, do nothing.
            var path = button.Tag as string;
            if (path != null)
                GotoDir(path);
        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            // The button's DataContext is expected to be the folder path; a non-string value makes
            // the cast throw.
            GotoDir((string)button.DataContext);
        }

        private void arrowBack_Click(object sender, RoutedEventArgs e)
        {
            // For example, "/A/B" goes to "/A" and "/A" goes to "", the root. At "" there is no
            // '/', so the click does nothing.
            int i = CurrentDirPath.LastIndexOf('/');
            if (i == -1)
            {
                return;
            }
            var newPath = CurrentDirPath.Remove(i);
            GotoDir(newPath);
        }

        private void rootFolderButton_Click(object sender, RoutedEventArgs e)
        {
            GotoDir("");
        }

        private void fileUploadButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Title = "Select a File To Upload";
            openFileDialog.Multiselect = true;

            // Every result other than Cancel continues, and each selected file is uploaded into
            // the folder shown now.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return;

            foreach (string fileName in openFileDialog.FileNames)
            {
                logger.Debug("Uploading file from {0}", fileName);
                fileTransferOperator.Upload(fileName, this.CurrentDirPath);
            }
        }

        private void createNewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (creatingFolderGoing)
                return;
            creatingFolderGoing = true;
            // Adds a placeholder row with no storage object, already in editing mode, where the
            // user types the new folder name.
            var itm = new FileStorageItem(null, _isUserDownloadAllowed, CurrentDirPath, IsReadOnlyFSPath(CurrentDirPath));
            itm.edit.IsEditingMode = true;
            itm.creatingFolder = true;
            itm.CreateFolderSubmitted += (s, name) => {
                // CurrentDirPath is read at submit time, so the folder is created where the view
                // is at that moment.
                fileStorage.CreateFolderAsync(CurrentDirPath + "/" + name, CancellationToken.None).ContinueWith(t =>
                {
                    if (t.Result.Success)
                    {
                        // The re-list also clears creatingFolderGoing and drops the placeholder
                        // row.
                        GotoDir(CurrentDirPath);
                    }
                    else
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // Any failure message containing "exists", in any case, shows the
                            // localized folder-exists text instead of the raw message.
                            if (t.Result.Message.ToLower().Contains("exists"))
                            {
                                itm.SetRenameOperationResult(Properties.Resources.FileStorageErrorFolderExisting);
                            }
                            else
                            {
                                itm.SetRenameOperationResult(t.Result.Message);
                            }

                            // Keeps the row editable so the user can enter another name.
                            itm.edit.IsEditingMode = true;
                        });
                    }

                }
                    );
            };
            itm.OnCreateFolderCancel += (() =>
            {
                // Removes the placeholder and releases the guard so another folder can be started.
                CurrentItems.Remove(itm);
                creatingFolderGoing = false;
            });
            CurrentItems.Add(itm);
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            // Runs at SourceInitialized because the window's native handle exists by then.
            IconHelper.RemoveIcon(this);
            IconHelper.HideMinimizeAndMaximizeButtons(this);
        }

        private void window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                foreach (var file in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    // File.Exists is false for directories, so dropped folders are skipped and
                    // only files are uploaded.
                    if (System.IO.File.Exists(file))
                    {
                        logger.Debug("Dropped in window {0}", file);
                        fileTransferOperator.Upload(file, this.CurrentDirPath);
                    }
                }
            }
        }

        private void ListBoxItem_KeyDown(object sender, KeyEventArgs e)
        {
            FileStorageItem itm = (sender as ListBoxItem)?.Content as FileStorageItem;
            switch (e.Key)
            {
                case Key.Enter:
                    // Enter acts like clicking the item; other keys pass through, and a row
                    // without a FileStorageItem is ignored.
                    itm?.OnFileStorageItemClicked();
                    break;
            }
        }

        private void RefreshFolderButton_Click(object sender, RoutedEventArgs e)
        {
            GotoDir(CurrentDirPath);
        }

        private void InitializeConnectorStatuses()
        {
            // Both stores start empty. A null connector list or a failed call leaves them empty,
            // so later root checks treat every drive as not ASSOCIATED.
            _connectorStatuses.Clear();
            _allStorageConnectors = new List<StorageConnector>();
            try
            {
                // Makes a synchronous request to the portal endpoint captured when streaming
                // started.
                var apiClient = new PhotonPortalApiClient(AppStreamClientMetadataFactory.StartStreamingRequest.ApiEndpoint);
                var response = apiClient.GetStorageConnectors();
                var allConnectors = response.StorageConnectors;

                if (allConnectors == null) return;

                _allStorageConnectors = new List<StorageConnector>(allConnectors);
                foreach (var connector in allConnectors)
                {
                    _connectorStatuses[connector.StorageConnectorType] = connector.AssociationStatus;
                    logger.Info($"Storage connector {connector.StorageConnectorType} has status {connector.AssociationStatus}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to initialize connector statuses");
            }
        }

        /// <summary>
        /// For each drive: if the folder exists and the drive is offered, the offer is removed. If
        /// the folder is missing and the drive is either not offered or ASSOCIATED on the portal,
        /// an offer is ensured and polling starts. For example, a missing OneDrive folder with
        /// ASSOCIATED status adds a READY_TO_BE_ASSOCIATED OneDrive entry. Every other combination
        /// is left unchanged.
        /// </summary>
        private void CheckAndUpdateStorageConnectors(IStorageObject[] folderContents)
        {
            // Reset polling attempts whenever the root folder contents are fetched
            _pollingAttemptsRemaining = 2;
            
            // Only folders count, and names repeated in the listing collapse into one.
            var folderNames = new HashSet<string>(
                (from item in folderContents
                 where item.IsFile == false
                 select item.DisplayName)
            );

            var associatedConnectors = new HashSet<StorageConnectorType>(
                (from connector in _storageConnectorsToBeAssociated
                 select connector.StorageConnectorType)
            );

            // Check if folders have already been associated to instance.
            var connectorsToCheck = new[]
            {
                new { Type = StorageConnectorType.GOOGLE_DRIVE, FolderName = GoogleDriveFolderName },
                new { Type = StorageConnectorType.ONE_DRIVE, FolderName = OneDriveFolderName }
            };

            bool shouldStartPolling = false;
            foreach (var connector in connectorsToCheck)
            {
                bool folderExists = folderNames.Contains(connector.FolderName);
                bool isInAssociationList = associatedConnectors.Contains(connector.Type);
                bool shouldBeInList = _connectorStatuses.TryGetValue(connector.Type, out var status) && status == AssociationStatus.ASSOCIATED;

                if (folderExists && isInAssociationList)
                {
                    logger.Info(connector.FolderName + " folder found - removing connector from UI to hide Add Storage button");
                    RemoveStorageConnectorFromUI(connector.Type);
                }
                else if (!folderExists && (!isInAssociationList || shouldBeInList))
                {
                    if (TryCreateAndAddStorageConnector(connector.Type, connector.FolderName))
                    {
                        shouldStartPolling = true;
                    }
                }
            }

            // Polling starts only when at least one drive needed an offer.
            if (shouldStartPolling && _pollingAttemptsRemaining > 0)
            {
                StartPollingTimerForStorageConnectors();
            }
        }

        private void RemoveStorageConnectorFromUI(StorageConnectorType connectorType)
        {
            // Uses Dispatcher.Invoke because this runs from a listing continuation, and the
            // collection is shown by the window.
            Dispatcher.Invoke(() =>
            {
                var connectorToRemove = _storageConnectorsToBeAssociated
                    .FirstOrDefault(c => c.StorageConnectorType == connectorType);

                if (connectorToRemove != null)
                {
                    _storageConnectorsToBeAssociated.Remove(connectorToRemove);
                    logger.Info($"Removed {connectorType} connector from UI - Add Storage button will be hidden if no more connectors remain");
                }
            });
        }

        /// <summary>
        /// Copies the domains of the portal's entry for this type, or null if there is none. Adds
        /// the entry only when no connector of that type is already offered, so repeated root
        /// listings do not duplicate it. Returns true even when nothing was added, and false only
        /// if an exception occurred.
        /// </summary>
        private bool TryCreateAndAddStorageConnector(StorageConnectorType connectorType, string folderName)
        {
            try
            {
                logger.Info(folderName + " folder not found but should be linked. Adding to connectors to associate.");

                var domains = _allStorageConnectors
                    ?.FirstOrDefault(c => c.StorageConnectorType == connectorType)?.Domains;

                var newConnector = new StorageConnector
                {
                    StorageConnectorType = connectorType,
                    AssociationStatus = AssociationStatus.READY_TO_BE_ASSOCIATED,
                    Domains = domains
                };

                Dispatcher.Invoke(() =>
                {
                    if (!_storageConnectorsToBeAssociated.Any(c => c.StorageConnectorType == connectorType))
                    {
                        _storageConnectorsToBeAssociated.Add(newConnector);
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to create storage connector for {folderName}");
                return false;
            }
        }

        private void StartPollingTimerForStorageConnectors()
        {
            if (_pollingTimer == null)
            {
                // Created once on the window's dispatcher, so ticks run on the UI thread at
                // Background priority.
                _pollingTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
                _pollingTimer.Interval = TimeSpan.FromSeconds(POLLING_INTERVAL_SECONDS);
                _pollingTimer.Tick += (sender, args) =>
                {
                    _pollingAttemptsRemaining--;
                    logger.Info($"Polling for storage folders. Attempts remaining: {_pollingAttemptsRemaining}");
                    
                    // For example, with the view at "/Docs", the counter goes from 2 to 1 and then
                    // to 0, and the timer stops on the second tick. A tick at the root re-lists,
                    // and that root listing resets the counter.
                    if (_pollingAttemptsRemaining <= 0)
                    {
                        StopPollingTimerForStorageConnectors();
                    }
                    
                    // Refresh the current directory to check for new folders
                    if (CurrentDirPath == "" || CurrentDirPath == "/")
                    {
                        GotoDir(CurrentDirPath);
                    }
                };
            }
            
            // Starts the timer only if it is not already running, so repeated root checks do not
            // restart the interval.
            if (!_pollingTimer.IsEnabled)
            {
                _pollingTimer.Start();
                logger.Info("Started polling timer for storage folders");
            }
        }

        private void StopPollingTimerForStorageConnectors()
        {
            // Safe to call before the timer exists or after it has stopped.
            if (_pollingTimer != null && _pollingTimer.IsEnabled)
            {
                _pollingTimer.Stop();
                logger.Info("Stopped polling timer for storage folders");
            }
        }

        private void FileStorageDialog_Closing(object sender, CancelEventArgs e)
        {
            // Stops polling and releases the OAuth client when the dialog closes; the client is
            // null if the window got no connector list.
            StopPollingTimerForStorageConnectors();
            _oAuthClient?.Dispose();
        }
    }
}
