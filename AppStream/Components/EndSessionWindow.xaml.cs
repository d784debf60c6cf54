/*
 * An end-session confirmation window that survives between uses: cancelling or closing only hides
 * it. Confirming raises EndSession for a subscriber to act on.
 */
using System;
using System.ComponentModel;
using System.Windows;
using AppStream.Components.Utils;
using AppStream.Log;

namespace AppStream.Components
{
    public partial class EndSessionWindow : Window
    {
        public event EventHandler EndSession;

        public EndSessionWindow()
        {
            InitializeComponent();            
        }
        
        private void ConfirmationDialog_OnConfirm(object sender, EventArgs e)
        {
            // The confirm button stays disabled while the EndSession handlers run synchronously,
            // and is enabled again once they return.
            ConfirmationDialog.ConfirmButton.IsEnabled = false;
            EndSession?.Invoke(this, new EventArgs());
            ConfirmationDialog.ConfirmButton.IsEnabled = true;
        }
        
        private void ConfirmationDialog_OnCancel(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// The close is cancelled and the window hidden, so the same instance can be shown again.
        /// Owner is cleared first, so the hidden window is detached from its owner.
        /// </summary>
        private void window_Closing(object sender, CancelEventArgs e)
        {
            Owner = null;

            e.Cancel = true;
            Hide();
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
