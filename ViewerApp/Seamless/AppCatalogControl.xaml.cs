/*
 * Handles clicks on app catalog buttons: each button carries an ApplicationCatalog entry as its
 * CommandParameter, which is logged and handed to the launcher's LaunchApplicationCommand.
 */
using System.Windows;
using System.Windows.Controls;
using log4net;
using ViewerApp.Toolbar;

namespace ViewerApp.Seamless
{
    /// <summary>
    /// Interaction logic for AppCatalogControl.xaml
    /// </summary>
    public partial class AppCatalogControl : UserControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppCatalogControl));

        public AppCatalogControl()
        {
            InitializeComponent();
        }

        private void Application_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var parameterObject = button.CommandParameter;
            // The cast throws if the button's CommandParameter is not an ApplicationCatalog.
            var appCatalog = (ApplicationCatalog) parameterObject;
            Log.Info("AppCatalogControl Button click. appName: " + appCatalog.AppName);
            (AppLauncher.GetAppLauncher()).LaunchApplicationCommand.Execute(appCatalog);
        }
    }
}
