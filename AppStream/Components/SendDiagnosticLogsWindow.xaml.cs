/*
 * Asks whether to send diagnostic logs and, on confirmation, switches to a confirmation view and
 * starts the upload. The window is its own DataContext, and
 * DisplayDiagnosticLogsConfirmationWindow raises PropertyChanged so that bindings on it update
 * when the view switches. The cancel button and the confirmation's confirm button both close the
 * window.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using log4net;

namespace AppStream.Components
{
    /// <summary>
    /// Interaction logic for SendDiagnosticLogsWindow.xaml
    /// </summary>
    public partial class SendDiagnosticLogsWindow : INotifyPropertyChanged
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SendDiagnosticLogsWindow));

        private bool _displayDiagnosticLogsConfirmationWindow;
        public bool DisplayDiagnosticLogsConfirmationWindow
        {
            get => _displayDiagnosticLogsConfirmationWindow;
            private set
            {
                _displayDiagnosticLogsConfirmationWindow = value;
                // Raised on every assignment, even when the value has not changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayDiagnosticLogsConfirmationWindow)));
            }
        }

        /// <summary>
        /// Created per window and handed to the upload.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public SendDiagnosticLogsWindow()
        {
            DataContext = this;
            InitializeComponent();
        }

        private void SendDiagnosticLogsDialog_OnConfirm(object sender, System.EventArgs e)
        {
            try
            {
                // Set before the upload starts, so the confirmation view shows even if starting
                // the upload throws.
                DisplayDiagnosticLogsConfirmationWindow = true;

                // The call is not awaited, so the catch below only sees exceptions thrown before
                // the call returns.
                AppStream.Log.AppStreamLogFileHandler.UploadDiagnosticLogsAsync(_cancellationTokenSource);
            }
            catch (System.Exception exception)
            {
                Log.Error("Error while sending diagnostic logs", exception);
            }
        }

        private void SendDiagnosticLogsDialog_OnCancel(object sender, System.EventArgs e)
        {
            Close();
        }

        private void DiagnosticLogsConfirmationDialog_OnConfirm(object sender, System.EventArgs e)
        {
            Close();
        }

        private void window_SourceInitialized(object sender, System.EventArgs e)
        {
            Utils.WindowUtils.RemoveIcon(this);
            Utils.WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }

        // Needed for updating the dialog title
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
