/*
 * Window reporting a USB driver setup failure, with a title and message shown through dependency
 * properties. It closes on OK and has no icon or minimize and maximize buttons.
 */
using System.Windows;
using System.Windows.Controls;
using AppStream.Components.Utils;

namespace AppStream.Components
{
    public partial class UsbDriverSetupFailureWindow : Window
    {
        /// <summary>
        /// The resource text is only the registered default, and the constructor always replaces it
        /// with a local value.
        /// </summary>
        public static DependencyProperty TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(UsbDriverSetupFailureWindow),
            new UIPropertyMetadata(AppStream.Properties.Resources.UsbDriverSetupInstallTitle));
        string TitleText
        {
            get { return (string)this.GetValue(TitleTextProperty); }
            set { this.SetValue(TitleTextProperty, value); }
        }

        public static DependencyProperty FailureMessageTextProperty =
            DependencyProperty.Register("FailureMessageText", typeof(string), typeof(UsbDriverSetupFailureWindow),
                new UIPropertyMetadata(AppStream.Properties.Resources.UsbDriverSetupInstallFailureMessage));
        string FailureMessageText
        {
            get { return (string)this.GetValue(FailureMessageTextProperty); }
            set { this.SetValue(FailureMessageTextProperty, value); }
        }

        public UsbDriverSetupFailureWindow(string titleText, string failureMessageText) {
            // The values are set before InitializeComponent so they are already in place when the
            // XAML elements are created. Passing null stores null rather than falling back to the
            // resource default.
            this.TitleText = titleText;
            this.FailureMessageText = failureMessageText;
            this.InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        void window_SourceInitialized(object sender, System.EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
