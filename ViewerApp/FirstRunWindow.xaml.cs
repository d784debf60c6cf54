/*
 * Runs a first-run wizard of up to three pages (EULA acceptance, diagnostic-data consent, optional
 * USB driver) and saves the answers when Finish is clicked. The constructor decides which pages
 * are needed and stores them in order in a linked list. The Back and Next handlers move
 * WindowControlState to the neighbouring node, and UpdateUi then works out button visibility from
 * that position. The window is opened through ShowDialogIfRequired, which skips it when no page is
 * needed. Finish closes the window first and only then saves the settings and runs the USB driver
 * setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Amazon.CloudWatch.Model;
using AppStream;
using AppStream.Components;
using AppStream.Components.FirstRun;
using AppStream.Components.Utils;
using AppStream.Log;
using AppStream.Usb;
using log4net;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for FirstRunWindow.xaml
    /// </summary>
    public partial class FirstRunWindow : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirstRunWindow));

        /// <summary>
        /// Holds the buttons each page shows before UpdateUi trims Back, Next or Finish by the
        /// page's position in _visibleStates; a state missing from this map ends up with every
        /// button hidden.
        /// </summary>
        private readonly Dictionary<State, List<Button>> _stateButtonMap;

        /// <summary>
        /// Registered without metadata, so until the constructor assigns a state the value is
        /// default(State), which is EulaAcceptance.
        /// </summary>
        public static readonly DependencyProperty WindowControlStateProperty = DependencyProperty.Register(nameof(WindowControlState), typeof(State), typeof(FirstRunWindow));

        /// <summary>
        /// Appending an empty string turns a null resource into an empty string, so the title is
        /// never null.
        /// </summary>
        public static readonly string TitleText = ViewerApp.Properties.Resources.ApplicationDialogTitle + "";

        private State WindowControlState
        {
            get { return (State)GetValue(WindowControlStateProperty); }
            set { SetValue(WindowControlStateProperty, value); }
        }

        /// <summary>
        /// This holds a list of window states in which we have anything to display to the user.
        /// Use it to determine which state to change to when the user engages with the Back/Next button
        /// </summary>
        private readonly LinkedList<State> _visibleStates = new LinkedList<State>();

        public FirstRunWindow()
        {
            InitializeComponent();

            // Back is listed for the diagnostics page, but UpdateUi removes it when that page
            // comes first, and Cancel is listed only for the EULA page, so a wizard starting at
            // DiagnosticConfirmation shows no Back and no Cancel.
            _stateButtonMap = new Dictionary<State, List<Button>>()
            {
                {State.EulaAcceptance, new List<Button>(){CancelButton, NextButton, FinishButton} },
                {State.DiagnosticConfirmation, new List<Button>(){BackButton, NextButton, FinishButton} },
                {State.OptionalComponentInstallation, new List<Button>(){BackButton, FinishButton} },
            };

            //Add the Eula window only if the Eula needs to be accepted
            if (!AppConfigurationManager.Instance.IsEulaAccepted("1.0"))
            {
                // The version string here is the same one ApplyUserConfiguration passes to
                // SaveEulaAcceptance, so the check and the save refer to the same EULA version.
                _visibleStates.AddLast(State.EulaAcceptance);
            }

            // Only per machine auto updater should show diagnostic confirmation. Note: Due to the
            // addition of 'Permanent install', per machine installations are no longer singular.
            // Users can install both for themselves as well as the machine.
            bool isPerMachine = File.Exists(Constants.PerMachineAutoUpdaterFullPath);

            //Add the Diagnostic window only if the confirmation is not given and the window is to be shown after a fresh software install/update
            if (!AppConfigurationManager.Instance.IsDiagnosticInfoCollectionConfigured())
            {
                // Per-machine installs see the consent page whenever consent is unconfigured;
                // other installs see it only on the first run after installation.
                if (isPerMachine || AppFirstRunManager.IsFirstRunAfterInstallation())
                {
                    _visibleStates.AddLast(State.DiagnosticConfirmation);
                }
            }

            //Add the OptionalComponents window only if it is to be shown after a fresh software install/update
            //OR if the user has NOT asked not to be prompted again.
            if (AppFirstRunManager.IsFirstRunAfterInstallation() &&
                !AppConfigurationManager.Instance.IsUsbDriverOptedInConfigured())
            {
                // Pages are appended in enum order, so Back and Next always move EULA, then
                // diagnostics, then optional components, passing over any page not added.
                _visibleStates.AddLast(State.OptionalComponentInstallation);
            }

            // With no pages the state is left unset and UpdateUi is skipped; ShowDialogIfRequired
            // then never opens the window.
            if (_visibleStates.Count > 0)
            {
                WindowControlState = _visibleStates.First.Value;
                UpdateUi();
            }
        }

        /// <summary>
        /// Opens the window modally only when the constructor added at least one page.
        /// </summary>
        public void ShowDialogIfRequired()
        {
            if (_visibleStates.Count > 0)
            {
                Log.Info("Displaying First Run window");
                ShowDialog();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Info($"User clicked Back button from {WindowControlState} window");
                // Closing here skips ApplyUserConfiguration, so none of the user's choices are
                // saved.
                Close();
            }
            catch (Exception ex)
            {
                Log.Error($"Error handling {WindowControlState} - Back action", ex);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Info($"User clicked Back button from {WindowControlState} window");
                // Back is visible only when the current node has a predecessor, so Previous is
                // normally non-null; a NullReferenceException would be caught below and the state
                // left unchanged.
                WindowControlState = _visibleStates.Find(WindowControlState).Previous.Value;
                UpdateUi();
            }
            catch (Exception ex)
            {
                Log.Error($"Error handling {WindowControlState} - Back action", ex);
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Next is visible only when a following node exists, which keeps Next.Value
                // reachable here.
                WindowControlState = _visibleStates.Find(WindowControlState).Next.Value;
                UpdateUi();
            }
            catch (Exception ex)
            {
                Log.Error($"Error while handling {WindowControlState} - Next action", ex);
            }

        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Close runs before ApplyUserConfiguration, so any USB failure dialog appears
                // after the wizard is gone; an exception from saving is logged here and does not
                // reach the caller.
                Close();
                ApplyUserConfiguration();
            }
            catch (Exception ex)
            {
                Log.Error($"Error handling {WindowControlState} - Finish action", ex);
            }
        }


        /// <summary>
        /// Example with pages EULA and OptionalComponentInstallation: on EULA the map gives Cancel,
        /// Next and Finish, and because a next node exists Finish is hidden, leaving Cancel and
        /// Next; on the last page Back and Finish stay and Next is hidden.
        /// </summary>
        private void UpdateUi()
        {
            CancelButton.Visibility = Visibility.Collapsed;
            BackButton.Visibility = Visibility.Collapsed;
            NextButton.Visibility = Visibility.Collapsed;
            FinishButton.Visibility = Visibility.Collapsed;

            // Every button was collapsed above, so an unmapped state leaves no button visible.
            if (!_stateButtonMap.TryGetValue(WindowControlState, out var buttonList))
            {
                return;
            }

            buttonList.ForEach(button => { button.Visibility = Visibility.Visible; });

            var node = _visibleStates.Find(WindowControlState);
            if (node.Previous == null)
            {
                BackButton.Visibility = Visibility.Collapsed;
            }
            if (node.Next == null)
            {
                NextButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                FinishButton.Visibility = Visibility.Collapsed;
            }
        }

        private void ApplyUserConfiguration()
        {
            // Runs under the metric name FirstRun.UserConfiguration; the lambda returns null only
            // to give the delegate a result.
            AppStreamMetricHandler.Instrument(() =>
            {
                Log.Info("Applying user configuration on App first run");
                // Only pages that were shown are saved, so settings configured before this run are
                // left untouched.
                if (_visibleStates.Contains(State.EulaAcceptance))
                {
                    AppConfigurationManager.Instance.SaveEulaAcceptance("1.0");
                }

                if (_visibleStates.Contains(State.DiagnosticConfirmation))
                {
                    // IsChecked is a nullable bool, and the cast needs it to hold a value.
                    AppConfigurationManager.Instance.SaveDiagnosticInfoCollectionConfiguration((bool)DiagnosticConfirmationControl.AcceptCheckBox.IsChecked);
                }

                if (_visibleStates.Contains(State.OptionalComponentInstallation))
                {
                    AppConfigurationManager.Instance.SaveUsbDriverOptedInConfiguration((bool)OptionalComponentsControl.AppStreamClientUsbDriverCheckBox.IsChecked);
                    try
                    {
                        // Driver setup is invoked after the opt-in choice is stored, whatever the
                        // checkbox says; failures are logged, counted as a ClientFault metric
                        // keyed by exception type, and reported in a dialog rather than rethrown.
                        new UsbDriverSetup().InstallOrUpdate();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception caught while invoking USB driver installer", e);
                        AppStreamMetricHandler.EmitCount($"{"ClientFault"}.{e.GetType()}", 1);
                        DisplayUsbDriverSetupFailureMessage();
                    }
                }

                Log.Info("User configuration applied successfully");
                return (object)null;
            }, "FirstRun.UserConfiguration");
        }

        private void DisplayUsbDriverSetupFailureMessage()
        {
            // NotInstalled is the fallback when the status lookup throws, so the install-failure
            // wording is shown then; any other status gets the update-failure wording.
            UsbDriverSetup.DriverStatus driverStatus = UsbDriverSetup.DriverStatus.NotInstalled;
            try
            {
                driverStatus = UsbDriverSetup.GetDriverStatus();
            }
            catch (Exception e)
            {
                Log.Warn("Error while detecting USB driver status", e);
            }

            if (driverStatus == UsbDriverSetup.DriverStatus.NotInstalled)
            {

                UsbDriverSetupFailureWindow window = new UsbDriverSetupFailureWindow(
                    AppStream.Properties.Resources.UsbDriverSetupInstallTitle,
                    AppStream.Properties.Resources.UsbDriverSetupInstallFailureMessage);
                window.ShowDialog();
            }
            else
            {
                UsbDriverSetupFailureWindow window = new UsbDriverSetupFailureWindow(
                    AppStream.Properties.Resources.UsbDriverSetupUpdateTitle,
                    AppStream.Properties.Resources.UsbDriverSetupUpdateFailureMessage);
                window.ShowDialog();
            }
        }

        private enum State
        {
            EulaAcceptance, DiagnosticConfirmation, OptionalComponentInstallation
        }

        /// <summary>
        /// SourceInitialized is raised once the window's native handle exists, which is when the
        /// title-bar buttons can be removed.
        /// </summary>
        private void window_SourceInitialized(object sender, EventArgs e)
        {
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
       }
    }
}
