/*
 * Shows notifications in four tabs for uploads, downloads, print jobs and errors, each fed by a
 * CollectionViewSource filter that keeps only one notification type. SelectTab switches to the tab
 * matching a notification's type, but only while the window is hidden. The tab selection handlers
 * turn a tab's header name and value white when selected and gray when deselected. When the native
 * window is created, the icon and the minimize and maximize buttons are removed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ViewerApp
{
	public partial class NotificationWindow : DpiWindow
	{
		public NotificationWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Handles SourceInitialized, which WPF raises once the underlying Win32 window exists, so
		/// the chrome is changed before the window is first shown.
		/// </summary>
		private void window_SourceInitialized(object sender, EventArgs e)
		{
			IconHelper.RemoveIcon(this);
			IconHelper.HideMinimizeAndMaximizeButtons(this);
		}

		public void SelectTab(Notification notification)
		{
			// A visible window keeps whatever tab the user is viewing; only a hidden window is
			// pointed at the matching tab, so it opens on that category.
			if (IsVisible == true)
			{
				return;
			}

			// A notification of none of the four types leaves the current selection as it is.
			if (notification is UploadNotification)
			{
				UploadsTab.IsSelected = true;
			}
			else if (notification is DownloadNotification)
			{
				DownloadsTab.IsSelected = true;
			}
			else if (notification is PrintNotification)
			{
				PrintJobsTab.IsSelected = true;
			}
			else if (notification is ErrorNotification)
			{
				ErrorsTab.IsSelected = true;
			}

		}

		#region Filter Events

		// These custom filter events are needed to sort the notifications based on the type

		private void CollectionViewSource_ErrorNotification(object sender, System.Windows.Data.FilterEventArgs e)
		{
			// An item is accepted when it is of this type or derives from it.
			e.Accepted = e.Item is ErrorNotification;
		}

		private void CollectionViewSource_DownloadNotification(object sender, System.Windows.Data.FilterEventArgs e)
		{
			e.Accepted = e.Item is DownloadNotification;
		}

		private void CollectionViewSource_UploadNotification(object sender, System.Windows.Data.FilterEventArgs e)
		{
			e.Accepted = e.Item is UploadNotification;
		}

		private void CollectionViewSource_PrintNotification(object sender, System.Windows.Data.FilterEventArgs e)
		{
			e.Accepted = e.Item is PrintNotification;
		}

		#endregion Filter Events

		#region Tab Events

		// This logic is required to change the tab text color to faded gray

		private void OnTabSelected(object sender, RoutedEventArgs e)
		{
			TabItem sourceTab = sender as TabItem;
			// If the handler is raised by something other than a TabItem, it does nothing.
			if (sourceTab != null)
			{
				// Tabs are matched by Name, so each tab needs a distinct Name in the markup.
				if (sourceTab.Name == UploadsTab.Name)
				{
					UploadsTabName.Foreground = Brushes.White;
					UploadsTabValue.Foreground = Brushes.White;
				}
				else if (sourceTab.Name == DownloadsTab.Name)
				{
					DownloadsTabName.Foreground = Brushes.White;
					DownloadsTabValue.Foreground = Brushes.White;
				}
				else if (sourceTab.Name == PrintJobsTab.Name)
				{
					PrintJobsTabName.Foreground = Brushes.White;
					PrintJobsTabValue.Foreground = Brushes.White;
				}
				else if (sourceTab.Name == ErrorsTab.Name)
				{
					ErrorsTabName.Foreground = Brushes.White;
					ErrorsTabValue.Foreground = Brushes.White;
				}
			}
		}

		/// <summary>
		/// Mirrors OnTabSelected, fading the header text of the tab being left.
		/// </summary>
		private void OnTabUnSelected(object sender, RoutedEventArgs e)
		{
			TabItem sourceTab = sender as TabItem;
			if (sourceTab != null)
			{
				if (sourceTab.Name == UploadsTab.Name)
				{
					UploadsTabName.Foreground = Brushes.Gray;
					UploadsTabValue.Foreground = Brushes.Gray;
				}
				else if (sourceTab.Name == DownloadsTab.Name)
				{
					DownloadsTabName.Foreground = Brushes.Gray;
					DownloadsTabValue.Foreground = Brushes.Gray;
				}
				else if (sourceTab.Name == PrintJobsTab.Name)
				{
					PrintJobsTabName.Foreground = Brushes.Gray;
					PrintJobsTabValue.Foreground = Brushes.Gray;
				}
				else if (sourceTab.Name == ErrorsTab.Name)
				{
					ErrorsTabName.Foreground = Brushes.Gray;
					ErrorsTabValue.Foreground = Brushes.Gray;
				}
			}
		}

		#endregion Tab Events
	}
}
