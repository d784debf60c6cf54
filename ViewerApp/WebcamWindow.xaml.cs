/*
 * Lets the user pick a streaming device for the webcam in a combo box. When the window closes, a
 * selection that differs from the last recorded device is stored, and the component is detached
 * unless it is already detached.
 */
using DcvWpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ViewerApp
{
    public partial class WebcamWindow : DpiWindow
    {
        public IStreamingComponent Webcam { get; private set; }
        private readonly Logger logger = new Logger("");
        /// <summary>
        /// Starts null, so the first close with any selected device counts as a change.
        /// </summary>
        private IStreamingDevice CurrentSelectedDevice = null;

        public WebcamWindow(IStreamingComponent webcam, NotificationManager notificationManager)
        {
            this.InitializeComponent();
            this.Webcam = webcam;
            // Binds the XAML to the window itself, so controls can reach Webcam.
            this.DataContext = this;
        }

        private void window_SourceInitialized(object sender, System.EventArgs e)
        {
            IconHelper.RemoveIcon(this);
            IconHelper.HideMinimizeAndMaximizeButtons(this);
        }

        /// <summary>
        /// Invoked when the user tries to close the webcam window.
        /// </summary>
        private void WebcamWindow_Closing(object sender, CancelEventArgs e)
        {
            // An index of -1 means nothing is selected, and the close proceeds with no changes.
            if (ComboSelection.SelectedIndex > -1)
            {
                var newSelectedDevice = (IStreamingDevice)ComboSelection.SelectedItem;
                this.logger.Info("Selected camera from combo box {0}:{1}", new object[] { newSelectedDevice.DeviceID.ToString(), newSelectedDevice.DeviceName });

                // This compares references, so choosing the same device object again leaves the
                // stream attached.
                if (this.CurrentSelectedDevice != newSelectedDevice)
                {
                    this.CurrentSelectedDevice = newSelectedDevice;
                    if (this.Webcam.CurrentStatus != StreamingStatus.detached)
                    {
                        this.Webcam.Detach();
                    }
                }
            }
        }
    }
}
