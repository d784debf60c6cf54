using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;

namespace ViewerApp
{
	/// <summary>
	/// An entry of the notification window: a message and the links the user can act on.
	/// </summary>
	public abstract class Notification : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected readonly object actionsLock = new object();
		private string _message;
		private bool _hide;

		protected Notification()
		{
			Actions = new ObservableCollection<Inline>();
			BindingOperations.EnableCollectionSynchronization(Actions, actionsLock);
		}

		public string Message
		{
			get => _message;
			protected set { _message = value; OnPropertyChanged(nameof(Message)); }
		}

		public ObservableCollection<Inline> Actions { get; }

		public bool Hide
		{
			get => _hide;
			set { _hide = value; OnPropertyChanged(nameof(Hide)); }
		}

		/// <summary>
		/// Removes the notification from the list; set by the NotificationManager when it is shown.
		/// </summary>
		public Action Dismiss { get; set; } = () => { };

		protected Hyperlink CreateLink(string text, Action onClick)
		{
			var link = new Hyperlink() { Inlines = { text } };
			link.Style = Application.Current?.TryFindResource("NotificationHyperlinks") as Style;
			link.Click += (s, e) => onClick();
			return link;
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	public class ErrorNotification : Notification
	{
		public string Heading { get; }

		public ErrorNotification(string message, bool dismissable, string heading)
		{
			Heading = heading;
			Message = message;
			if (dismissable)
			{
				lock (actionsLock)
				{
					Actions.Add(CreateLink("Dismiss", () => Dismiss()));
				}
			}
		}
	}
}
