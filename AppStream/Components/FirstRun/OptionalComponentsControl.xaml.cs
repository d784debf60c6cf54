using AppStream.Usb;
using System;
using System.Windows;
using System.Windows.Controls;

namespace AppStream.Components.FirstRun
{
    /// <summary>
    /// Interaction logic for OptionalComponentsControl.xaml
    /// </summary>
    public partial class OptionalComponentsControl : UserControl
    {
        /// <summary>
        ///  Logger instance for OptionalComponentsControl.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(OptionalComponentsControl));

        /// <summary>
        /// Dependency property for the UsbDriver CheckBox checked state
        /// </summary>
        public static DependencyProperty UsbDriverCheckboxCheckedProperty = DependencyProperty.Register("UsbDriverCheckboxChecked", typeof(bool), typeof(OptionalComponentsControl));

        /// <summary>
        /// Dependency property for the UsbDriver checkbox label
        /// </summary>
        public static DependencyProperty UsbDriverCheckBoxLabelProperty = DependencyProperty.Register("UsbDriverCheckBoxLabel", typeof(string), typeof(OptionalComponentsControl), new UIPropertyMetadata(Properties.Resources.OptionalComponentsControlUsbDriverCheckBoxText));

        /// <summary>
        /// Dependency property for the UsbDriverCheckbox enabled state 
        /// </summary>
        public static DependencyProperty UsbDriverCheckBoxEnabledProperty = DependencyProperty.Register("UsbDriverCheckBoxEnabled", typeof(bool), typeof(OptionalComponentsControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Dependency property to add additional messages to the UsbDriverCheckboxLabel. Used to show version information
        /// </summary>
        public static DependencyProperty UsbDriverCheckBoxAdditionalLabelProperty = DependencyProperty.Register("UsbDriverCheckBoxAdditionalLabel", typeof(string), typeof(OptionalComponentsControl), new UIPropertyMetadata(string.Empty));


        /// <summary>
        /// Indicator when UsbDriver Checkbox is checked
        /// </summary>
        private bool UsbDriverCheckboxChecked 
        {
            get => (bool)GetValue(UsbDriverCheckboxCheckedProperty);
            set => SetValue(UsbDriverCheckboxCheckedProperty, value);
        }

        /// <summary>
        /// UsbDriverCheckbox label
        /// </summary>
        private string UsbDriverCheckBoxLabel
        {
            get => (string)GetValue(UsbDriverCheckBoxLabelProperty);
            set => SetValue(UsbDriverCheckBoxLabelProperty, value);
        }

        /// <summary>
        /// UsbDriverCheckbox enabled state
        /// </summary>
        private bool UsbDriverCheckBoxEnabled
        {
            get => (bool)GetValue(UsbDriverCheckBoxEnabledProperty);
            set => SetValue(UsbDriverCheckBoxEnabledProperty, value);
        }

        /// <summary>
        /// UsbDriverCheckbox additional label. (E.g. version information)
        /// </summary>
        private string UsbDriverCheckBoxAdditionalLabel
        {
            get => (string)GetValue(UsbDriverCheckBoxAdditionalLabelProperty);
            set => SetValue(UsbDriverCheckBoxAdditionalLabelProperty, value);
        }

        /// <summary>
        /// ctor for OptionalComponentsControl
        /// </summary>
        public OptionalComponentsControl()
        {
            // Defaults before the checks: unchecked, enabled, with the standard label and an empty
            // additional label. Priority order: up-to-date install, outdated install, then opt-in.
            try
            {
                InitializeComponent();
                // Queried once at construction; later driver changes are not reflected.
                var UsbDriverStatus = UsbDriverSetup.GetDriverStatus();
                if (UsbDriverStatus == UsbDriverSetup.DriverStatus.InstalledAndUptoDate)
                {
                    // Is usb driver installed and upto date, check the checkbox and disable it to show usb driver has been installed and upto date.
                    this.UsbDriverCheckBoxAdditionalLabel = Properties.Resources.OptionalComponentsControlInstalledAlreadyText;
                    this.UsbDriverCheckboxChecked = true;
                    // Disabled so an installed, current driver cannot be unchecked from here.
                    this.UsbDriverCheckBoxEnabled = false;
                }
                else if (UsbDriverStatus == UsbDriverSetup.DriverStatus.InstalledButNotUptoDate)
                {
                    // Is usb driver installed but not upto date, add additional text and set checkbox checked and enabled.
                    this.UsbDriverCheckBoxAdditionalLabel = Properties.Resources.OptionalComponentsControlVersionOutDatedText;
                    this.UsbDriverCheckboxChecked = true;
                    // Left enabled so the user can decide whether to update the outdated driver.
                    this.UsbDriverCheckBoxEnabled = true;
                }
                else if (AppConfigurationManager.Instance.IsUsbDriverOptedIn())
                {
                    // Else if the usb driver is opted in, set the default state of UsbDriverCheckBox to true and it should be enabled.
                    this.UsbDriverCheckboxChecked = true;
                    this.UsbDriverCheckBoxEnabled = true;
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and swallowed, so construction still succeeds with whatever
                // state was set before the failure.
                Log.Error("Error in initializing OptionalComponentsDialog Box: ", ex);
            }
        }

    } 
}
