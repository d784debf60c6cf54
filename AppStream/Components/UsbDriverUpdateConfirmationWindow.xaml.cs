/*
 * Confirmation window for a USB driver update that runs a supplied action only when the user
 * confirms. Cancel just logs and closes.
 */
namespace AppStream.Components
{
    using System;
    using System.Windows;
    using log4net;
    using AppStream.Components.Utils;

    public partial class UsbDriverUpdateConfirmationWindow : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UsbDriverUpdateConfirmationWindow));
        /// <summary>
        /// May be null, in which case confirming only closes the window.
        /// </summary>
        private readonly Action _actionOnConfirm;

        public UsbDriverUpdateConfirmationWindow(Action actionOnConfirm)
        {
            this._actionOnConfirm = actionOnConfirm;
            this.InitializeComponent();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Log.Info("User canceled USB driver update confirmation");
            this.Close();
        }

        private void ConfirmButton_Click(object sender, EventArgs e)
        {
            Log.Info("User has confirmed USB driver update");
            // The window closes before the action runs, so any window the action opens appears
            // after this one is gone.
            this.Close();
            this._actionOnConfirm?.Invoke();
        }


        void window_SourceInitialized(object sender, System.EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
