/*
 * A WPF window that runs an optional callback once its native window source exists, then logs
 * that.
 */
namespace DcvWpf
{
	using System;
	using System.Windows;
	using ViewerCommon;

	public class EventWindow : Window
	{
		private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

		internal EventWindow()
		{
		}

		internal Action SourceReady;

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// Runs after the base call so the window handle exists; if no callback is set, nothing
			// runs.
			this.SourceReady?.Invoke();
			logger.Info("Event Window initialized");
		}
	}
}
