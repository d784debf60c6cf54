/*
 * Warning window for an idle disconnect, showing the time from a TimerDialogViewModel. In seamless
 * mode it offers Keep Me Active and End Session buttons, which raise static events and then close
 * the window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using log4net;
using AppStream.Components.Utils;

namespace AppStream.Components.TimerDialogs
{
    public partial class IdleDisconnectWarningDialog : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IdleDisconnectWarningDialog));

        TimerDialogViewModel _viewModel;

        /// <summary>
        /// The events are static, so one subscription receives clicks from every dialog instance,
        /// and the sender identifies the window.
        /// </summary>
        public static event EventHandler<EventArgs> KeepMeActive;
        public static event EventHandler<EventArgs> EndSession;

        public IdleDisconnectWarningDialog(TimerDialogViewModel viewModel, bool? isSeamless)
        {
            InitializeComponent();
            this._viewModel = viewModel;
            DataContext = _viewModel;

            // A null isSeamless counts as false, which collapses both buttons and leaves the
            // dialog with no action of its own.
            Visibility seamlessOptionsVisibility = (isSeamless ?? false) ? Visibility.Visible : Visibility.Collapsed;
            KeepMeActiveButton.Visibility = seamlessOptionsVisibility;
            EndSessionButton.Visibility = seamlessOptionsVisibility;
        }

        /// <summary>
        /// Runs when the native window handle exists, which is when its icon and title-bar buttons
        /// can be changed.
        /// </summary>
        void window_SourceInitialized(object sender, System.EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }

        private void KeepMeActiveButton_Click(object sender, EventArgs e)
        {
            Log.Info("KeepMeActiveButton_Click");
            // The event is raised before Close, so subscribers run while the dialog is still open.
            KeepMeActive?.Invoke(this, new EventArgs());
            this.Close();
        }
        private void EndSessionButton_Click(object sender, EventArgs e)
        {
            Log.Info("EndSessionButton_Click");
            EndSession?.Invoke(this, new EventArgs());
            this.Close();
        }
    }
}
