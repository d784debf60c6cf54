/*
 * Switches the right toolbar menu between a signed-in state and its default state in response to
 * two static events. A user pool sign-in shows the username as the header and offers logout
 * instead of end session, while cleanup restores the help header and end session.
 */
using AppStream.Model;
using DcvWpf;
using log4net;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using BindingOperations = System.Windows.Data.BindingOperations;
using static AppStream.Userpool.UserpoolSessionAuth;

namespace ViewerApp
{
	public partial class RightPart : System.Windows.Controls.Menu
	{
        private static readonly ILog Log = LogManager.GetLogger(typeof(RightPart));
        public RightPart()
		{
			this.InitializeComponent();

			MainWindow.UserpoolEnabled += MainWindow_UserpoolEnabled;
			MainWindow.UxCleanup += MainWindow_UxCleanup;

		}
		
		private void MainWindow_UserpoolEnabled(object sender, UserpoolEnabledEventArgs args)
		{
			Log.Info("Setting toolbar header");
			// The header and both visibilities are updated together on the menu's UI thread via
			// Dispatcher.Invoke.
			this.Dispatcher.Invoke(() =>
			{
				menuRightFleet.Header = args.Username;
				ToolbarEndSession.Visibility = Visibility.Collapsed;
				ToolbarLogout.Visibility = Visibility.Visible;
			});
		}

		private void MainWindow_UxCleanup(object sender, MainWindow.UxCleanupEventArgs args)
		{
			this.Dispatcher.Invoke(() =>
			{
				menuRightFleet.Header = Properties.Resources.ToolbarMoreHelp;
				ToolbarEndSession.Visibility = Visibility.Visible;
				ToolbarLogout.Visibility = Visibility.Collapsed;
			});
		}
	}
}
