/*
 * Represents a finished print job as a notification with Preview, Print, Download and Discard
 * links. Preview is offered only when multiple downloads are supported. Each link raises an event
 * of the same name for a subscriber to act on. GetPrintFilePath fetches the job's file once per
 * format and caches the local path; later requests can copy that file to a chosen destination.
 * Disposal dismisses the notification, deletes generated temporary files and disposes the job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;

using log4net;
using DcvWpf;

namespace ViewerApp
{
	public class PrintNotification : Notification
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(PrintNotification));
		public event Action Preview;
		/// <summary>
		/// Holds one local path per format; after a copy to a chosen destination, the entry points
		/// at the copy.
		/// </summary>
		private readonly Dictionary<PrinterDocFormat, string> _downloadFilePaths = new();
		/// <summary>
		/// Only generated temporary paths are recorded here, so files saved to a destination the
		/// caller chose are left on disk at disposal.
		/// </summary>
		private readonly List<string> _temporaryPaths = new();
		private bool _disposed;
		public event Action Download;
		public event Action Print;
		public event Action Discard;
		public IPrinterJob Job { get; }

		private Hyperlink previewLink = new Hyperlink() { Inlines = { "Preview" } };
		private Hyperlink printLink = new Hyperlink() { Inlines = { "Print" } };
		private Hyperlink downloadLink = new Hyperlink() { Inlines = { "Download" } };
		private Hyperlink discardLink = new Hyperlink() { Inlines = { "Discard" } };

		public PrintNotification(IPrinterJob job, bool supportsMultipleDownloads)
		{
			previewLink.Style = Application.Current.FindResource("NotificationHyperlinks") as Style;
			printLink.Style = Application.Current.FindResource("NotificationHyperlinks") as Style;
			downloadLink.Style = Application.Current.FindResource("NotificationHyperlinks") as Style;
			discardLink.Style = Application.Current.FindResource("NotificationHyperlinks") as Style;

			Message = "A document is ready to print.";
			Job = job;
			// Actions is filled while holding actionsLock; when Preview is present, it comes
			// first.
			lock (actionsLock)
			{
				if (supportsMultipleDownloads)
				{
					Actions.Add(previewLink);
				}

				Actions.Add(printLink);
				Actions.Add(downloadLink);
				Actions.Add(discardLink);
			}
			previewLink.Click += (s, e) =>
			{
				Preview?.Invoke();
			};
			discardLink.Click += (s, e) =>
			{
				Discard?.Invoke();
			};
			printLink.Click += (s, e) =>
			{
				Print?.Invoke();
			};
			downloadLink.Click += (s, e) =>
			{
				Download?.Invoke();
			};
		}

		/// <summary>
		/// Example: the first call for Pdf with no destination downloads to a temporary name ending
		/// in ".pdf", caches it and records it for deletion. A later call with "report.pdf" copies
		/// the cached file there and re-points the cache. Any call after that with no destination
		/// returns "report.pdf".
		/// </summary>
		public string GetPrintFilePath(PrinterDocFormat printerDocFormat, string desiredFilePath = null)
		{
			if (_downloadFilePaths.TryGetValue(printerDocFormat, out string printFilePath))
			{
				if (string.IsNullOrEmpty(desiredFilePath))
				{
					return printFilePath;
				}
				// Overwrites an existing destination; Remove then Add replaces the cached entry.
				File.Copy(printFilePath, desiredFilePath, true);
				_downloadFilePaths.Remove(printerDocFormat);
				_downloadFilePaths.Add(printerDocFormat, desiredFilePath);
				return desiredFilePath;
			}
			printFilePath = desiredFilePath;
			if (string.IsNullOrEmpty(printFilePath))
			{
				// Xps gets ".xps"; every other format gets ".pdf".
				printFilePath = $"{Path.GetTempFileName()}{(printerDocFormat == PrinterDocFormat.Xps ? ".xps" : ".pdf")}";
			}
			if (!Job.GetFile(printerDocFormat, printFilePath))
			{
				// Nothing is cached on failure, so a later call tries the download again.
				throw new Exception("Unable to download printed document");
			}
			_downloadFilePaths.Add(printerDocFormat, printFilePath);
			if (string.IsNullOrEmpty(desiredFilePath))
			{
				_temporaryPaths.Add(printFilePath);
			}

			return printFilePath;
		}



		private void onMessageClicked(object s, RoutedEventArgs e)
		{
			Preview?.Invoke();
		}

		private void onDismissClicked(object s, RoutedEventArgs e)
		{
			Discard?.Invoke();
		}

		private void onPrintClicked(object s, RoutedEventArgs e)
		{
			Print?.Invoke();
		}

		private void onDownloadClicked(object s, RoutedEventArgs e)
		{
			Download?.Invoke();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose and the finalizer share this cleanup, and _disposed makes any repeat call do
		/// nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			Dismiss();

			foreach (var temporaryPath in _temporaryPaths)
			{
				try
				{
					File.Delete(temporaryPath);
				}
				catch (Exception ex)
				{
					// Delete failures are only logged, so the remaining files and the job are
					// still cleaned up.
					Log.Warn("Unable to delete temporary file", ex);
				}
			}
			Job?.Dispose();
			_disposed = true;
		}

		/// <summary>
		/// Runs the cleanup if Dispose was never called.
		/// </summary>
		~PrintNotification()
		{
			this.Dispose(false);
		}
	}
}
