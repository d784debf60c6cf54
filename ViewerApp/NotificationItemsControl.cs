using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace ViewerApp
{
	/// <summary>
	/// Lists notifications: heading, message, progress of file transfers and the action links.
	/// The links are Inlines, so each item's TextBlock is filled from <see cref="Notification.Actions"/>.
	/// </summary>
	public class NotificationItemsControl : ItemsControl
	{
		protected override DependencyObject GetContainerForItemOverride()
		{
			return new ContentControl() { Margin = new Thickness(4) };
		}

		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			return item is ContentControl;
		}

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			if (element is ContentControl container && item is Notification notification)
			{
				container.Content = new NotificationView(container, notification);
			}
		}

		protected override void ClearContainerForItemOverride(DependencyObject element, object item)
		{
			if (element is ContentControl container && container.Content is NotificationView view)
			{
				view.Detach();
				container.Content = null;
			}
			base.ClearContainerForItemOverride(element, item);
		}

		private class NotificationView : StackPanel
		{
			private readonly ContentControl _container;
			private readonly Notification _notification;
			private readonly TextBlock _actions = new TextBlock() { TextWrapping = TextWrapping.Wrap };

			public NotificationView(ContentControl container, Notification notification)
			{
				_container = container;
				_notification = notification;

				if (notification is ErrorNotification error && !string.IsNullOrEmpty(error.Heading))
				{
					Children.Add(new TextBlock() { Text = error.Heading, FontWeight = FontWeights.Bold });
				}

				var message = new TextBlock() { TextWrapping = TextWrapping.Wrap };
				message.SetBinding(TextBlock.TextProperty, new Binding(nameof(Notification.Message)) { Source = notification, Mode = BindingMode.OneWay });
				Children.Add(message);

				if (notification is FileTransferNotification)
				{
					var progress = new ProgressBar() { Height = 4, Minimum = 0, Maximum = 100 };
					progress.SetBinding(ProgressBar.ValueProperty, new Binding(nameof(FileTransferNotification.Progress)) { Source = notification, Mode = BindingMode.OneWay });
					Children.Add(progress);
				}
				Children.Add(_actions);

				FillActions();
				SetVisibility();
				notification.Actions.CollectionChanged += Actions_CollectionChanged;
				notification.PropertyChanged += Notification_PropertyChanged;
			}

			public void Detach()
			{
				_notification.Actions.CollectionChanged -= Actions_CollectionChanged;
				_notification.PropertyChanged -= Notification_PropertyChanged;
				// Hyperlinks can only have one parent: release them for the next view.
				_actions.Inlines.Clear();
			}

			private void Actions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				Dispatcher.InvokeAsync(FillActions);
			}

			private void Notification_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(Notification.Hide))
				{
					Dispatcher.InvokeAsync(SetVisibility);
				}
			}

			private void FillActions()
			{
				Inline[] links = null;
				BindingOperations.AccessCollection(_notification.Actions, () => links = _notification.Actions.ToArray(), false);
				_actions.Inlines.Clear();
				foreach (var link in links)
				{
					if (_actions.Inlines.Count > 0)
					{
						_actions.Inlines.Add(new Run("  "));
					}
					_actions.Inlines.Add(link);
				}
			}

			private void SetVisibility()
			{
				_container.Visibility = _notification.Hide ? Visibility.Collapsed : Visibility.Visible;
			}
		}
	}
}
