/*
 * Lets the user view and change whether diagnostic info collection is allowed, and shows a client
 * identifier. The constructor loads the saved preference and the client ID into two dependency
 * properties. If either load throws, the error is logged and that property keeps its type default:
 * false for the checkbox, null for the ID. Confirm writes the checkbox value back through the
 * configuration manager and closes, while Cancel closes without saving.
 */
using System;
using System.Windows;
using AppStream.Components.Utils;
using log4net;
using Microsoft.Win32;
using AppStream.Log;

namespace AppStream.Components
{
    public partial class ClientOptionsWindow : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ClientOptionsWindow));
        private static readonly AppConfigurationManager ApplicationConfigurationManager = AppConfigurationManager.Instance;

        /// <summary>
        /// Two-way by default, so a binding that targets it writes the user's toggle back here,
        /// where Confirm_Click reads it.
        /// </summary>
        public static DependencyProperty ClientOptionsCheckboxProperty = DependencyProperty.Register(
            name: "ClientOptionsCheckbox",
            propertyType: typeof(bool),
            ownerType: typeof(ClientOptionsWindow),
            typeMetadata: new FrameworkPropertyMetadata { BindsTwoWayByDefault = true }
        );

        /// <summary>
        /// Private wrapper over the dependency property store, so code and bindings read and write
        /// one shared value.
        /// </summary>
        private bool ClientOptionsCheckbox
        {
            get => (bool)GetValue(ClientOptionsCheckboxProperty);
            set => SetValue(ClientOptionsCheckboxProperty, value);
        }

        public static DependencyProperty ClientIdProperty = DependencyProperty.Register(
            name: "ClientId",
            propertyType: typeof(String),
            ownerType: typeof(ClientOptionsWindow),
            typeMetadata: new PropertyMetadata()
        );

        private String ClientId
        {
            get => (String)GetValue(ClientIdProperty);
            set => SetValue(ClientIdProperty, value);
        }

        public ClientOptionsWindow()
        {
            InitializeComponent();

            // Initialize Diagnostic Info Collection Preference
            try
            {
                ClientOptionsCheckbox = ApplicationConfigurationManager.IsDiagnosticInfoCollectionAllowed();
            }
            catch (Exception e)
            {
                Log.Error("Error while retrieving Diagnostic Collection Preference", e);
            }

            // Initializing Client ID
            try
            {
                ClientId = AppStreamClientIdFactory.GetClientId();
            }
            catch (Exception e)
            {
                Log.Error("Unable to retrieve client ID with the following exception: ", e);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saves whatever value the property holds now, including any change made since the
                // constructor ran.
                ApplicationConfigurationManager.SaveDiagnosticInfoCollectionConfiguration(ClientOptionsCheckbox);
            }
            catch (Exception exception)
            {
                Log.Error("Error while saving Diagnostic Collection Preference", exception);
            }
            
            // Close sits outside the try, so the window closes even when saving throws; the
            // failure is only logged.
            Close();
        }

        /// <summary>
        /// SourceInitialized fires once the window's native handle exists, and the window chrome is
        /// adjusted at that point.
        /// </summary>
        private void window_SourceInitialized(object sender, EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
