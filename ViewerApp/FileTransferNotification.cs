/*
 * Models one file transfer as a notification whose Actions list shows a Cancel link while the
 * transfer runs and a Dismiss link after it ends. Cancel trips the token source whose token the
 * transfer code reads through CancellationToken. Progress arrives as a 0 to 1 fraction and is
 * stored as a clamped percentage. Complete and Fail both end through Finish, which sets the final
 * message, raises IsFinished and swaps the links under actionsLock. The subclasses only set the
 * starting message, and the upload one also keeps the remote directory.
 */
using System;
using System.Threading;
using System.Windows.Documents;

namespace ViewerApp
{
	/// <summary>
	/// A file upload or download in progress: its progress, a Cancel link while it runs
	/// and a Dismiss link once it has ended.
	/// </summary>
	public abstract class FileTransferNotification : Notification
	{
		private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
		private readonly Hyperlink _cancelLink;
		private readonly Hyperlink _dismissLink;
		private double _progress;
		private bool _isFinished;

		public string FileName { get; }

		public CancellationToken CancellationToken => _cancellation.Token;

		/// <summary>Percentage of the transfer done, 0 to 100.</summary>
		public double Progress
		{
			get => _progress;
			private set { _progress = value; OnPropertyChanged(nameof(Progress)); }
		}

		public bool IsFinished
		{
			get => _isFinished;
			private set { _isFinished = value; OnPropertyChanged(nameof(IsFinished)); }
		}

		protected FileTransferNotification(string fileName, string message)
		{
			FileName = fileName;
			Message = message;
			_cancelLink = CreateLink("Cancel", () => _cancellation.Cancel());
			_dismissLink = CreateLink("Dismiss", () => Dismiss());
			// Actions is changed only while holding actionsLock, here and in Finish.
			lock (actionsLock)
			{
				Actions.Add(_cancelLink);
			}
		}

		/// <param name="fraction">Part of the transfer done, 0 to 1.</param>
		public void ReportProgress(double fraction)
		{
			// For example, 0.425 becomes 42.5, while 1.2 and -0.1 are clamped to 100 and 0.
			Progress = Math.Max(0, Math.Min(100, fraction * 100));
		}

		public void Complete(string message)
		{
			Progress = 100;
			Finish(message);
		}

		public void Fail(string message)
		{
			Finish(message);
		}

		private void Finish(string message)
		{
			Message = message;
			IsFinished = true;
			lock (actionsLock)
			{
				Actions.Remove(_cancelLink);
				// The check keeps a second Finish call from adding Dismiss twice.
				if (!Actions.Contains(_dismissLink))
				{
					Actions.Add(_dismissLink);
				}
			}
		}
	}

	public class DownloadNotification : FileTransferNotification
	{
		public DownloadNotification(string fileName)
			: base(fileName, $"Downloading {fileName}")
		{
		}
	}

	public class UploadNotification : FileTransferNotification
	{
		public string DirOnRemote { get; }

		public UploadNotification(string dirOnRemote, string fileName)
			: base(fileName, $"Uploading {fileName}")
		{
			DirOnRemote = dirOnRemote;
		}
	}
}
