/*
 * A window that shows a connection error message and reports the user's choice through
 * DialogResult. It also records whether code, rather than a button, closed it. Setting
 * DialogResult is guarded, so the window can be shown modally or not.
 */
using System;
using System.Windows;
using AppStream.Components.Utils;
using log4net;

namespace AppStream.Components
{
    public partial class ConnectionErrorDialog : Window
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConnectionErrorDialog));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(ConnectionErrorDialog), new PropertyMetadata(""));

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Set only by CloseProgrammatically, so once the window has closed a caller can tell a
        /// code-initiated close from a button close.
        /// </summary>
        public bool ClosedProgrammatically { get; private set; }

        public ConnectionErrorDialog()
        {
            InitializeComponent();
        }

        public void CloseProgrammatically()
        {
            // The flag is set before Close, so it is already true while closing handlers run.
            ClosedProgrammatically = true;
            Close();
        }

        private void ConfirmationDialog_OnCancel(object sender, EventArgs e)
        {
            TrySetDialogResult(false);
            Close();
        }

        private void ConfirmationDialog_OnConfirm(object sender, EventArgs e)
        {
            TrySetDialogResult(true);
            Close();
        }

        /// <summary>
        /// WPF throws InvalidOperationException when DialogResult is set on a window not shown with
        /// ShowDialog. Catching it here lets the following Close still run, with only a warning
        /// logged.
        /// </summary>
        private void TrySetDialogResult(bool result)
        {
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException ex)
            {
                Logger.Warn("ConnectionErrorDialog no longer modal; skipping DialogResult.", ex);
            }
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
