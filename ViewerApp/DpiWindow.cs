/*
 * Base window that logs its DPI scale once loaded and turns an ordinary close into a hide, so the
 * same instance can be shown again. ShutDown is the way to really close it, and windows treated as
 * dialogs also close normally.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ViewerCommon;

namespace ViewerApp
{
    public class DpiWindow : Window
    {
        static readonly ViewerCommon.ILogger logger = ViewerCommon.LogManager.GetCurrentClassLogger();

        public DpiWindow()
            : base()
        {
            Loaded += delegate (object sender, RoutedEventArgs events)
            {
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                logger.Info("Current DPI setting of {0} is {1}% ({2} dpi)", this.GetType(), dpi.DpiScaleX * 100, dpi.PixelsPerInchX);
            };
            Closing += new System.ComponentModel.CancelEventHandler(window_Closing);
            CommandBindings.Add(new System.Windows.Input.CommandBinding(
                System.Windows.Input.ApplicationCommands.Close, delegate (object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
                {
                    this.Close();
                }
            ));
        }

        public void ShutDown()
        {
            this.Owner = null;
            // Unhooking the handler first is what lets Close go through instead of becoming a
            // hide.
            this.Closing -= window_Closing;
            this.Close();
        }
        /// <summary>
        /// Owner is cleared before hiding. If that assignment throws InvalidOperationException,
        /// which the log treats as the dialog case, the method returns without cancelling, so the
        /// window really closes.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                this.Owner = null;
            }
            catch (InvalidOperationException ex)
            {
                logger.Debug(ex, "Handling DpiWindow as Dialog, closing it");
                return;
            }
            if (e != null)
            {
                e.Cancel = true;
            }
            this.Hide();
        }
    }
}
