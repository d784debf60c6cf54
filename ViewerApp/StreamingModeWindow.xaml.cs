using System;
using System.Windows;
using DcvWpf;
using log4net;

namespace ViewerApp
{
    /// <summary>
    /// Lets the user choose between the sharp and the smooth (adaptive) streaming mode,
    /// and shows the protocol of the connection.
    /// </summary>
    public partial class StreamingModeWindow : DpiWindow
    {
        /// <summary>
        /// Logged with the reason from the disconnect arguments; a null argument logs an empty
        /// reason.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(StreamingModeWindow));

        private IDcvConnection _connection;

        /// <summary>
        /// The window is built once per connection and reused. Each time it becomes visible, the
        /// buttons are refreshed from the connection's current mode.
        /// </summary>
        public StreamingModeWindow(IDcvConnection connection)
        {
            InitializeComponent();
            _connection = connection;
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    ShowCurrentMode();
                }
            };
        }

        /// <summary>
        /// From here on the window holds no connection, so its handlers do nothing and the disabled
        /// window cannot change the mode.
        /// </summary>
        public void ConnectionDisconnected(DisconnectEventArgs e)
        {
            Log.Info($"Streaming mode window: connection closed ({e?.DisconnectionReason})");
            _connection = null;
            IsEnabled = false;
        }

        /// <summary>
        /// False once the connection is gone, because the null-conditional comparison then yields
        /// false.
        /// </summary>
        private bool IsWebSockets => _connection?.Info.TransportType == TransportType.WebSockets;

        private void ShowCurrentMode()
        {
            if (_connection == null)
            {
                return;
            }
            ProtocolText.Text = _connection.Info.TransportType.ToString();
            // Over WebSockets the session always streams in sharp mode.
            SmoothButton.IsEnabled = !IsWebSockets;
            if (_connection.Display.StreamingMode == StreamingMode.Sharp)
            {
                SharpButton.IsChecked = true;
            }
            else
            {
                SmoothButton.IsChecked = true;
            }
        }

        /// <summary>
        /// Setting IsChecked in ShowCurrentMode also raises this handler. The equality check below
        /// then returns early, so just showing the window neither logs nor saves anything.
        /// </summary>
        private void StreamingMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_connection == null)
            {
                return;
            }
            // Any sender other than SharpButton is taken as the smooth button.
            var mode = sender == SharpButton ? StreamingMode.Sharp : StreamingMode.Adaptive;
            if (_connection.Display.StreamingMode == mode)
            {
                return;
            }
            Log.Info($"User changed the streaming mode to {mode}");
            _connection.Display.StreamingMode = mode;
            // Over WebSockets the choice applies to this connection only and is not stored as the
            // profile.
            if (!IsWebSockets)
            {
                App.Configuration.StreamingProfile = mode == StreamingMode.Sharp ? "sharp" : "smooth";
                App.Configuration.SaveSetting("StreamingProfile");
            }
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            IconHelper.RemoveIcon(this);
            IconHelper.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
