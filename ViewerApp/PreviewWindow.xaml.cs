using System;
using System.Windows;
using DcvWpf;

namespace ViewerApp
{
	/// <summary>
	/// Shows the XPS document of a print job, with a button to print it.
	/// </summary>
	public partial class PreviewWindow : Window
	{
		private readonly PrintNotification _printNotification;
		private readonly XpsPrintable _printable;

		public PreviewWindow(PrintNotification printNotification)
		{
			InitializeComponent();
			_printNotification = printNotification;
			Title = $"Print Preview - {printNotification.Job.Name}";
			// Downloads the XPS file or reuses a cached copy. This throws if the job cannot
			// provide it.
			_printable = new XpsPrintable(printNotification.GetPrintFilePath(PrinterDocFormat.Xps));
			Viewer.Document = _printable.GetPaginatorSource();
			Closed += (s, e) => _printable.Dispose();
		}

		private void PrintButton_Click(object sender, RoutedEventArgs e)
		{
			var manager = DataContext as NotificationManager;
			// The DataContext is read before Close. Closing disposes _printable before the print
			// starts.
			Close();
			manager?.Print(_printNotification);
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
