/*
 * Lets the user pick a transport (auto, websocket or quic), its ports and a proxy, and writes the
 * choices to App.Configuration. SetInitials loads the current settings into the controls. Its
 * combo selections fire the SelectionChanged handlers, which track the chosen tags in fields and
 * raise PropertyChanged for the three transport flags. OK_Click copies the fields and text boxes
 * into the configuration, saves and validates it, and raises Closed; Cancel_Click only raises
 * Closed. The port boxes reject keystrokes and pastes that would not form a valid port number.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerCommon;

namespace ViewerApp
{
    public partial class ProxyControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event EventHandler Closed;
        /// <summary>
        /// The three flags are plain auto-properties, so each method that changes them raises
        /// PropertyChanged itself; at most one is true at a time.
        /// </summary>
        public bool IsAutoSelected { get; set; } = true;
        public bool IsWebsocketSelected { get; set; }

        public bool IsQuicSelected { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private readonly Logger logger = new Logger("");

        private const string autoTag = "auto";
        private const string websocketTag = "websocket";
        private const string quicTag = "quic";
        /// <summary>
        /// Holds the proxy combo's selected Tag, which OK_Click saves as ProxyType; it keeps this
        /// initial value until a selection fires.
        /// </summary>
        private string currentSelectedProxyType = "none";

        /// <summary>
        /// Holds the transport combo's selected Tag, which OK_Click saves as Transport.
        /// </summary>
        private string currentSelectedTransportType = autoTag;

        public ProxyControl()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void transportTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                // Assumes each item is a ComboBoxItem whose Tag is a string.
                currentSelectedTransportType = (string)((ComboBoxItem)comboBox.SelectedItem).Tag;
                IsAutoSelected = currentSelectedTransportType == autoTag;
                IsWebsocketSelected = currentSelectedTransportType == websocketTag;
                IsQuicSelected = currentSelectedTransportType == quicTag;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsAutoSelected"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsWebsocketSelected"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsQuicSelected"));
            }
        }

        private void proxyTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                currentSelectedProxyType = (string)((ComboBoxItem)comboBox.SelectedItem).Tag;

                var proxyType = ConfigurationManagerExtension.ProxyTypeFromString(currentSelectedProxyType);

                // None and System need no host or port, so the details grid is hidden and its
                // fields emptied; any type the switch does not list throws.
                switch (proxyType)
                {
                    case ProxyTypeEnum.None:
                    case ProxyTypeEnum.System:
                        proxyGrid.Visibility = Visibility.Collapsed;
                        hostnameBox.Text = portBox.Text = usernameBox.Text = passwordControl.Password = "";
                        break;
                    case ProxyTypeEnum.Http:
                    case ProxyTypeEnum.NTLM:
                    case ProxyTypeEnum.Socks5:
                        proxyGrid.Visibility = Visibility.Visible;
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        internal void SetInitials()
        {
            // Maps the saved transport to combo positions, which assumes the items are ordered
            // auto, websocket, quic; any other value, including empty, selects auto. A change of
            // SelectedIndex fires transportTypeCombo_SelectionChanged, which updates
            // currentSelectedTransportType.
            if (App.Configuration.Transport == quicTag)
            {
                transportTypeCombo.SelectedIndex = 2;
            }
            else if (App.Configuration.Transport == websocketTag)
            {
                transportTypeCombo.SelectedIndex = 1;
            }
            else
            {
                transportTypeCombo.SelectedIndex = 0;
            }
            // Recomputed and announced here as well, because the selection handler does not run
            // when the index already has the value being set.
            IsAutoSelected = transportTypeCombo.SelectedIndex == 0;
            IsWebsocketSelected = transportTypeCombo.SelectedIndex == 1;
            IsQuicSelected = transportTypeCombo.SelectedIndex == 2;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsAutoSelected"));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsWebsocketSelected"));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsQuicSelected"));

            // A stored port of 0 means unset and falls back to the general Port: WebPort 0 with
            // Port 443 shows 443. OK_Click writes 0 back when the box does not parse.
            webPortBox.Text = App.Configuration.WebPort == 0 ? App.Configuration.Port.ToString() : App.Configuration.WebPort.ToString();
            quicPortBox.Text = App.Configuration.QuicPort == 0 ? App.Configuration.Port.ToString() : App.Configuration.QuicPort.ToString();

            // Assumes the proxy items are ordered none, system, http, NTLM, socks5; unrecognized
            // values fall back to none.
            switch (ConfigurationManagerExtension.GetProxyEnum(App.Configuration))
            {
                case ProxyTypeEnum.None:
                default:
                    proxyTypeCombo.SelectedIndex = 0;
                    break;
                case ProxyTypeEnum.System:
                    proxyTypeCombo.SelectedIndex = 1;
                    break;
                case ProxyTypeEnum.Http:
                    proxyTypeCombo.SelectedIndex = 2;
                    break;
                case ProxyTypeEnum.NTLM:
                    proxyTypeCombo.SelectedIndex = 3;
                    break;
                case ProxyTypeEnum.Socks5:
                    proxyTypeCombo.SelectedIndex = 4;
                    break;
            }

            // Filled after the proxy selection, because selecting None or System runs the handler
            // that empties these boxes; in the other order the stored values would be wiped.
            hostnameBox.Text = App.Configuration.ProxyHost;
            portBox.Text = App.Configuration.ProxyPort.ToString();
            usernameBox.Text = App.Configuration.ProxyUser;
            passwordControl.Password = App.Configuration.ProxyPassword;
            // Authentication counts as required whenever a proxy user is stored.
            requireAuthentication.IsChecked = !String.IsNullOrEmpty(App.Configuration.ProxyUser);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            App.Configuration.Transport = currentSelectedTransportType;
            // Empty or unparsable port text is stored as 0, the unset value that SetInitials maps
            // back to Port.
            App.Configuration.WebPort = uint.TryParse(webPortBox.Text, out var webPort) ? webPort : 0;
            App.Configuration.QuicPort = uint.TryParse(quicPortBox.Text, out var quicPort) ? quicPort : 0;
            App.Configuration.ProxyType = currentSelectedProxyType;
            App.Configuration.ProxyHost = hostnameBox.Text;
            App.Configuration.ProxyPort = uint.TryParse(portBox.Text, out var port) ? port : 0;
            // IsChecked is a nullable bool, so .Value assumes the check box is never
            // indeterminate.
            if (requireAuthentication.IsChecked.Value)
            {
                App.Configuration.ProxyUser = usernameBox.Text;
                App.Configuration.ProxyPassword = passwordControl.Password;
            }
            else
            {
                App.Configuration.ProxyUser = App.Configuration.ProxyPassword = "";
            }
            App.Configuration.SaveSetting("Transport");
            App.Configuration.SaveSetting(new List<string>() { "ProxyType", "ProxyHost", "ProxyPort", "ProxyUser", "ProxyPassword" });
            App.Configuration.Validate();
            // Closed is raised last, after the configuration has been saved and validated.
            Closed?.Invoke(this, EventArgs.Empty);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }

        private void requireAuthentication_UnChecked(object sender, RoutedEventArgs e)
        {
            // Unticking clears the credentials, which matches OK_Click storing an empty user and
            // password in that case.
            usernameBox.Text = passwordControl.Password = "";
        }

        /// <summary>
        /// Check that text that user attempted to enter is a valid input
        /// Enforces non-empty port values and port value range of 1-65535
        /// </summary>
        /// <param name="value">Port textbox value with the new input</param>
        /// <returns>true means still valid, false means prevent default action</returns>
        private bool IsTextAllowed(string value)
        {

            // Accepts only 1 through 65535: "0", "65536", empty text and non-digit text either
            // fail to parse or fall outside the range.
            if (uint.TryParse(value, out var val) && val > 0 && val < 65536)
            {
                return true;
            }
            return false;
        }

        private void PortBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The typed text is tested as if appended at the end, whatever the caret position or
            // selection. With "6553" in the box, typing "6" checks 65536 and is blocked, while "5"
            // gives 65535 and passes; a first "0" into an empty box is also blocked.
            e.Handled = !IsTextAllowed(portBox.Text + e.Text);
        }

        private void WebPortBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

            e.Handled = !IsTextAllowed(webPortBox.Text + e.Text);
        }

        private void QuicPortBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(quicPortBox.Text + e.Text);
        }

        private void PortBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only the pasted text itself is checked, not the box content it joins, and non-text
            // data is always refused.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
    }
}
