/*
 * Window that warns of session expiry, binding its content to a TimerDialogViewModel. The only
 * action offered is a confirm button, which closes the window. Its icon and minimize and maximize
 * buttons are stripped once the native handle exists.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using AppStream.Components.Utils;

namespace AppStream.Components.TimerDialogs
{
    public partial class SessionExpiryWarningDialog : Window
    {
        TimerDialogViewModel _viewModel;

        public SessionExpiryWarningDialog(TimerDialogViewModel viewModel)
        {
            InitializeComponent();
            this._viewModel = viewModel;
            DataContext = _viewModel;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        void window_SourceInitialized(object sender, System.EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
