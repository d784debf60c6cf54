/*
 * A WPF dialog that lets the user pick a time zone, locale and input method for the streaming
 * instance and decide whether time zone redirection applies. Each combo box fills itself on its
 * Loaded event from the supported-settings message held by AppStreamClientMetadataFactory, and
 * preselects the persisted value or a default. Selection handlers record pending values apart from
 * the committed ones. Save commits them on a background task, sends their keys over the data
 * channel, passes the settings the instance reports as effective to the portal API, and then
 * closes. Closing is cancelled and becomes a hide that restores the committed values, so the same
 * window object can be shown again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppStream;
using AppStream.Api;
using AppStream.DataChannel;
using AppStream.Model;
using Photon.DataChannel.Messages;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace ViewerApp

{
    /// <summary>
    /// The different TimezoneRedirectionState indicates various timezone redirection states.
    /// TimezoneRedirectionState.AlwaysOn: Timezone Redirection is always On. The checkbox will be on and disabled.
    /// TimezoneRedirectionState.AlwaysOff: Timezone Redirection is always Off. The checkbox will be off and disabled.
    /// TimezoneRedirectionState.User: Respect user's preference for Timezone Redirection. The checkbox will be enabled and on/off based on the user's preference.
    /// </summary>
    public partial class RegionalSettingsWindow : DpiWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// The policy mode decides whether the checkbox follows the user's choice or is forced on
        /// or off and disabled.
        /// </summary>
        public enum TimezoneRedirectionState { AlwaysOn, AlwaysOff, User };
        /// <summary>
        /// These setting names are sent to the portal API and used to look up persisted values.
        /// They also select which list GetRegionalSettingsList fills.
        /// </summary>
        private const string TIME_ZONE = "TIME_ZONE";
        private const string LOCALE = "LOCALE";
        private const string LANGUAGE = "LANGUAGE";
        /// <summary>
        /// This display text is selected when no persisted value exists or when that value is not
        /// among the supported keys.
        /// </summary>
        private const string TIME_ZONE_DEFAULT_VALUE = "(UTC) Coordinated Universal Time";
        private const string LOCALE_DEFAULT_VALUE = "English (United States)";
        private const string LANGUAGE_DEFAULT_VALUE = "None";

        /// <summary>
        /// Committed display values. They are restored on Cancel or close and replaced only by
        /// Save.
        /// </summary>
        private string _timezoneValue = null;
        private string _localeValue = null;
        private string _inputMethodValue = null;
        /// <summary>
        /// Pending display values written by the SelectionChanged handlers. Save copies them into
        /// the committed fields.
        /// </summary>
        private string _updatedInputMethodValue = null;
        private string _updatedTimezoneValue = null;
        private string _updatedLocaleValue = null;
        /// <summary>
        /// Maps setting keys to display names. Each map is replaced by the dictionary from the
        /// supported-settings message when its combo box loads, and Save turns a chosen display
        /// name back into its key by reverse lookup.
        /// </summary>
        private Dictionary<string, string> _timezoneNameToTimezone = new Dictionary<string, string>();
        private Dictionary<string, string> _localeNameToLocale = new Dictionary<string, string>();
        private Dictionary<string, string> _inputMethodNameToInputMethod = new Dictionary<string, string>();
        /// <summary>
        /// The redirection choice as last saved or set from outside. In User mode, closing reverts
        /// the checkbox to this value.
        /// </summary>
        private bool _initialTimezoneRedirectionState = false;
        /// <summary>
        /// Live checkbox state in User mode. When it is true, Save sends an empty timezone key.
        /// </summary>
        private bool _isTimezoneRedirectionEnabled = false;
        private TimezoneRedirectionState _timezoneRedirectionSetting = TimezoneRedirectionState.User;

        private readonly Logger logger = new Logger(string.Empty);

        public GetSupportedRegionalSettingsMessage GetSupportedRegionalSettingsMessage { get; set; }

        private bool _savingRegionalSettings;
        /// <summary>
        /// Built during field initialization from the endpoint in the start-streaming request, so
        /// that request must already be set before the window is constructed.
        /// </summary>
        private IPhotonPortalApiClient apiClient = new PhotonPortalApiClient(AppStreamClientMetadataFactory.StartStreamingRequest.ApiEndpoint);
        public event PropertyChangedEventHandler PropertyChanged;

        public RegionalSettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the current redirection choice once the window handle exists, then removes the
        /// icon and the minimize and maximize buttons.
        /// </summary>
        private void window_SourceInitialized(object sender, EventArgs e)
        {
            if (TimezoneRedirectionSetting == TimezoneRedirectionState.User)
            {
                TimezoneRedirectionCheckBox.IsChecked = _isTimezoneRedirectionEnabled;
            }

            IconHelper.RemoveIcon(this);
            IconHelper.HideMinimizeAndMaximizeButtons(this);
        }

        /// <summary>
        /// Override the close event by hiding the window and reverting all unsaved settings.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Rolls back unsaved combo selections. The SelectionChanged handlers then reset the
            // pending values to match.
            TimezoneComboBox.SelectedItem = _timezoneValue;
            LocaleComboBox.SelectedItem = _localeValue;
            InputMethodComboBox.SelectedItem = _inputMethodValue;

            if (TimezoneRedirectionSetting == TimezoneRedirectionState.User)
            {
                TimezoneRedirectionCheckBox.IsChecked = _initialTimezoneRedirectionState;
                _isTimezoneRedirectionEnabled = _initialTimezoneRedirectionState;
            }
            // Cancelling the close keeps the window object alive for reuse. Clearing Owner
            // detaches it from its owner window before it hides.
            Owner = null;
            e.Cancel = true;
            Hide();
        }


        /// <summary>
        /// Raised with the new redirection state. If a handler throws,
        /// SetTimezoneRedirectionSetting turns redirection off.
        /// </summary>
        public event Action<bool> TimezoneRedirectionSettingChanged;

        /// <summary>
        /// Announced through PropertyChanged so bindings can reflect a save in progress. It is set
        /// from the save task's thread pool thread.
        /// </summary>
        public bool SavingRegionalSettings
        {
            get => _savingRegionalSettings;

            private set
            {
                _savingRegionalSettings = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SavingRegionalSettings)));
            }
        }

        /// <summary>
        ///  Timezone Redirection setting shows if timezone redirection is controlled by any policies that have been enabled.
        /// </summary>
        public TimezoneRedirectionState TimezoneRedirectionSetting
        {
            get => _timezoneRedirectionSetting;
            set
            {
                // The setter only reacts to a real change. The UI update is posted to the
                // dispatcher because the setter can be called off the UI thread. Only the User
                // case raises the redirection event again, using the user's stored value.
                if (_timezoneRedirectionSetting != value)
                {
                    _timezoneRedirectionSetting = value;
                    Dispatcher.InvokeAsync(() =>
                    {
                        switch (_timezoneRedirectionSetting)
                        {
                            case TimezoneRedirectionState.User:
                                TimezoneRedirectionCheckBox.IsChecked = _isTimezoneRedirectionEnabled;
                                SetTimezoneRedirectionSetting(_isTimezoneRedirectionEnabled);
                                TimezoneRedirectionCheckBox.IsEnabled = true;
                                break;
                            case TimezoneRedirectionState.AlwaysOn:
                                TimezoneRedirectionCheckBox.IsChecked = true;
                                TimezoneRedirectionCheckBox.IsEnabled = false;
                                break;
                            case TimezoneRedirectionState.AlwaysOff:
                                TimezoneRedirectionCheckBox.IsChecked = false;
                                TimezoneRedirectionCheckBox.IsEnabled = false;
                                break;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Records the starting redirection choice as both the live and the committed state. In
        /// User mode it updates the checkbox on the UI thread and raises the change event right
        /// away. Other modes store the value but leave the checkbox at its forced state.
        /// </summary>
        public void SetInitialTimezoneRedirectionCheck(bool enabled)
        {
            _isTimezoneRedirectionEnabled = enabled;
            _initialTimezoneRedirectionState = enabled;

            if (TimezoneRedirectionSetting == TimezoneRedirectionState.User)
            {
                Dispatcher.InvokeAsync(() =>
                {
                    TimezoneRedirectionCheckBox.IsChecked = enabled;
                });
                SetTimezoneRedirectionSetting(enabled);
            }
        }

        /// <summary>
        /// The list behind each combo box is loaded lazily, when that control's Loaded event fires.
        /// </summary>
        private void TimeZone_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                GetRegionalSettingsList(TIME_ZONE, comboBox);
            }

        }

        /// <summary>
        /// This only records a pending value. Nothing is sent until Save.
        /// </summary>
        private void TimeZone_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                _updatedTimezoneValue = comboBox.SelectedItem as string;
            }
        }

        private void TimezoneRedirection_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Forced modes are ignored here so that the policy-driven check state does not
            // overwrite the user's stored choice.
            if (TimezoneRedirectionSetting == TimezoneRedirectionState.User)
            {
                _isTimezoneRedirectionEnabled = TimezoneRedirectionCheckBox.IsChecked.GetValueOrDefault();
            }
        }

        private void Locale_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                GetRegionalSettingsList(LOCALE, comboBox);
            }
        }

        private void Locale_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                _updatedLocaleValue = comboBox.SelectedItem as string;
            }
        }

        private void InputMethod_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                GetRegionalSettingsList(LANGUAGE, comboBox);
            }
        }

        private void InputMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                _updatedInputMethodValue = comboBox.SelectedItem as string;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            TimezoneComboBox.SelectedItem = _timezoneValue;
            LocaleComboBox.SelectedItem = _localeValue;
            InputMethodComboBox.SelectedItem = _inputMethodValue;
            // Close goes through window_Closing, which also reverts the redirection checkbox and
            // hides the window instead of closing it.
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The work runs on a thread pool task so the awaited data-channel call does not block
            // the UI. Exceptions are caught inside the task, so the continuation always runs. It
            // closes through the dispatcher because Close must run on the UI thread.
            Task.Run(async () =>
            {
                SavingRegionalSettings = true;
                try
                {

                    // With redirection on, the timezone is sent as an empty key, and the empty
                    // value is committed. A later revert therefore selects no time zone.
                    _timezoneValue = _isTimezoneRedirectionEnabled ? string.Empty : _updatedTimezoneValue;
                    _localeValue = _updatedLocaleValue;
                    _inputMethodValue = _updatedInputMethodValue;
                    // GetKeyByValue returns empty for a null value and null when no entry matches.
                    string timezoneKey = _isTimezoneRedirectionEnabled ? string.Empty : GetKeyByValue(_timezoneNameToTimezone, _timezoneValue);
                    string localeKey = GetKeyByValue(_localeNameToLocale, _localeValue);
                    string inputMethodKey = GetKeyByValue(_inputMethodNameToInputMethod, _inputMethodValue);

                    logger.Info("Setting regional settings on instance");
                    await SetRegionalSettingsOnInstance(timezoneKey, localeKey, inputMethodKey);

                    // Only User mode saves the redirection choice to local user settings and
                    // raises the change event. Forced modes leave the saved preference untouched.
                    if (TimezoneRedirectionSetting == TimezoneRedirectionState.User)
                    {
                        _initialTimezoneRedirectionState = _isTimezoneRedirectionEnabled;
                        SetTimezoneRedirectionSetting(_isTimezoneRedirectionEnabled);
                        UserSettingsManager.Instance.SaveValue("EnableTimezoneRedirection", _isTimezoneRedirectionEnabled.ToString());
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Receiving exception when saving regional settings");
                }
            }).ContinueWith(t =>
            {
                // Close the window after save completion.
                SavingRegionalSettings = false;
                Dispatcher.Invoke(Close);
            });
        }

        /// <summary>
        /// Notifies listeners of the redirection state. If a listener throws, the failure is logged
        /// and the checkbox and live state are forced off on the UI thread. The committed initial
        /// state is left as it was.
        /// </summary>
        private void SetTimezoneRedirectionSetting(bool enabled)
        {
            logger.Info($"Setting timezone redirection to: {enabled}");
            try 
            {
                TimezoneRedirectionSettingChanged?.Invoke(enabled);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to update timezone redirection status", e);
                Dispatcher.InvokeAsync(() =>
                {
                    TimezoneRedirectionCheckBox.IsChecked = false;
                    _isTimezoneRedirectionEnabled = false;
                });
            } 
        }

        /// <summary>
        /// Sends the chosen keys to the instance over the data channel. A failed response is only
        /// logged. On success, the effective settings the instance reports, which may differ from
        /// the request, are persisted through the portal API.
        /// </summary>
        private async Task SetRegionalSettingsOnInstance(string timezoneKey, string localeKey, string inputMethodKey)
        {
            SetRegionalSettingsRequest request = new SetRegionalSettingsRequest(new RegionalSettings()
            {
                Timezone = timezoneKey,
                Locale = localeKey,
                InputMethod = inputMethodKey
            });

            SetRegionalSettingsMessage response = await PhotonDataChannel.GetInstance().SetRegionalSettings(request);

            if (!response.Success)
            {
                logger.Error(response.ErrorMessage, "Receiving error while sending SetRegionalSettingsRequest to instance");
            } else
            {
                var regionalSettings = response.EffectiveRegionalSettings;
                SetUserPersistedRegionalSettings(regionalSettings.Timezone, regionalSettings.Locale, regionalSettings.InputMethod);
            }
        }

        /// <summary>
        /// Wraps the three keys in a portal request under the same names used when reading
        /// persisted settings. Any exception from the API call is logged and not rethrown.
        /// </summary>
        private void SetUserPersistedRegionalSettings(string timezoneKey, string localeKey, string inputMethodKey)
        {
            AppStream.Api.Model.RegionalSettings.RegionalSetting timezoneRegionalSetting = new AppStream.Api.Model.RegionalSettings.RegionalSetting()
            {
                regionalSettingName = TIME_ZONE,
                regionalSettingValue = timezoneKey
            };

            AppStream.Api.Model.RegionalSettings.RegionalSetting localeRegionalSetting = new AppStream.Api.Model.RegionalSettings.RegionalSetting()
            {
                regionalSettingName = LOCALE,
                regionalSettingValue = localeKey
            };

            AppStream.Api.Model.RegionalSettings.RegionalSetting inputMethodRegionalSetting = new AppStream.Api.Model.RegionalSettings.RegionalSetting()
            {
                regionalSettingName = LANGUAGE,
                regionalSettingValue = inputMethodKey
            };

            AppStream.Api.Model.RegionalSettings.RegionalSettingsRequest regionalSettingsRequest = new AppStream.Api.Model.RegionalSettings.RegionalSettingsRequest()
            {
                regionalSettings = new List<AppStream.Api.Model.RegionalSettings.RegionalSetting>()
                {
                    timezoneRegionalSetting, localeRegionalSetting, inputMethodRegionalSetting
                }
            };

            try
            {
                apiClient.SetPersistedRegionalSettings(regionalSettingsRequest);
            } catch (Exception e) 
            {
                logger.Error("Receiving exception while making call to SetUserPersistedRegionalSettings", e);
            }
        }

        /// <summary>
        /// Performs a reverse lookup by display value with a linear scan that returns the first
        /// matching key. If no entry matches, FirstOrDefault yields a default pair whose Key is
        /// null.
        /// </summary>
        private string GetKeyByValue(Dictionary<string, string> dic, string value)
        {
            if (dic == null || value == null)
            {
                return string.Empty;
            }
            return dic.FirstOrDefault(x => x.Value == value).Key;
        }

        /// <summary>
        /// The settings name picks which dictionary to take and which committed field to set. When
        /// no supported-settings message is available, the combo box is left empty. Example: if the
        /// persisted list holds LOCALE with key K and Locales maps K to name N, the combo box shows
        /// the sorted names with N selected. If K is absent from the map, LOCALE_DEFAULT_VALUE is
        /// selected instead.
        /// </summary>
        private void GetRegionalSettingsList(string settings, ComboBox comboBox)
        {
            List<string> list = null;
            GetSupportedRegionalSettingsMessage supportedRegionalSettings = AppStreamClientMetadataFactory.GetSupportedRegionalSettingsMessage;
            List<RegionalSetting> persistedRegionalSettings = AppStreamClientMetadataFactory.StartStreamingRequest.RegionalSettings;

            if (supportedRegionalSettings != null)
            {
                switch (settings)
                {
                    case TIME_ZONE:
                        _timezoneNameToTimezone = supportedRegionalSettings.TimeZones;
                        list = _timezoneNameToTimezone.Values.ToList();
                        if (list.Count == 0)
                        {
                            // The whole timezone row is hidden when the instance offers no time
                            // zones.
                            TimezoneStackPanel.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            TimezoneStackPanel.Visibility = Visibility.Visible;
                        }

                        string timezoneValue = GetValueOrDefault(persistedRegionalSettings, TIME_ZONE, TIME_ZONE_DEFAULT_VALUE, _timezoneNameToTimezone);
                        comboBox.SelectedItem = timezoneValue;
                        _timezoneValue = timezoneValue;
                        break;
                    case LOCALE:
                        _localeNameToLocale = supportedRegionalSettings.Locales;
                        list = _localeNameToLocale.Values.ToList();
                        string localeValue = GetValueOrDefault(persistedRegionalSettings, LOCALE, LOCALE_DEFAULT_VALUE, _localeNameToLocale);
                        comboBox.SelectedItem = localeValue;
                        _localeValue = localeValue;
                        break;
                    case LANGUAGE:
                        _inputMethodNameToInputMethod = supportedRegionalSettings.InputMethods;

                        // Append "none" when the instance has not reported it.
                        if (!_inputMethodNameToInputMethod.ContainsKey("none"))
                        {
                            // The entry is added to the dictionary from the supported-settings
                            // message itself, so it stays there on later loads. The ContainsKey
                            // check prevents a duplicate-key exception.
                            _inputMethodNameToInputMethod.Add("none", LANGUAGE_DEFAULT_VALUE);
                        }

                        list = _inputMethodNameToInputMethod.Values.ToList();
                        string inputMethodValue = GetValueOrDefault(persistedRegionalSettings, LANGUAGE, LANGUAGE_DEFAULT_VALUE, _inputMethodNameToInputMethod);
                        comboBox.SelectedItem = inputMethodValue;
                        _inputMethodValue = inputMethodValue;
                        break;
                }
                // Display names are sorted. SelectedItem is set again after ItemsSource because
                // the earlier assignment happened before the combo box had any items.
                list?.Sort();
                comboBox.ItemsSource = list;
                comboBox.SelectedItem = settings == TIME_ZONE ? _timezoneValue : settings == LOCALE ? _localeValue : _inputMethodValue;
            }
        }

        /// <summary>
        /// Returns the value of the first entry with a matching name, or empty when the list is
        /// null or has no such entry.
        /// </summary>
        private string GetRegionalSettingValueByName(List<RegionalSetting> regionalSettings, string regionalSettingName)
        {
            if (regionalSettings != null)
            {
                foreach (var regionalSetting in regionalSettings)
                {
                    if (regionalSetting.regionalSettingName == regionalSettingName)
                    {
                        return regionalSetting.regionalSettingValue;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A null persisted list returns the default without logging. A missing or unknown
        /// persisted key is logged as an error and also falls back to the default.
        /// </summary>
        private string GetValueOrDefault(List<RegionalSetting> persistedRegionalSettings, string regionalSettingName, string defaultValue, Dictionary<string, string> dic)
        {
            if (persistedRegionalSettings == null)
            {
                return defaultValue;
            }

            string persistedRegionalSettingValue = GetRegionalSettingValueByName(persistedRegionalSettings, regionalSettingName);

            if (dic.ContainsKey(persistedRegionalSettingValue))
            {
                return dic[persistedRegionalSettingValue];
            }
            logger.Error("Regional settings key-value pair returned from instance does not contain this key" + persistedRegionalSettingValue);
            return defaultValue;
        }

        private void LocaleButton_GotKeyboardFocus(object sender, RoutedEventArgs e)
        {
            // Shows the locale guidance tooltip under the focused button for keyboard users. The
            // cast assumes the sender is a Button.
            Button control = (Button)sender;
            RSLocaleGuidanceTooltip.PlacementTarget = control;
            RSLocaleGuidanceTooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            RSLocaleGuidanceTooltip.IsOpen = true;
        }

        private void LocaleButton_LostKeyboardFocus(object sender, RoutedEventArgs e)
        {
            RSLocaleGuidanceTooltip.IsOpen = false;
        }

        private void InputButton_GotKeyboardFocus(object sender, RoutedEventArgs e)
        {
            // Shows the input-method guidance tooltip below the focused button, mirroring the
            // locale handler, with the same Button cast.
            Button control = (Button)sender;
            RSInputGuidanceTooltip.PlacementTarget = control;
            RSInputGuidanceTooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            RSInputGuidanceTooltip.IsOpen = true;
        }

        private void InputButton_LostKeyboardFocus(object sender, RoutedEventArgs e)
        {
            RSInputGuidanceTooltip.IsOpen = false;
        }
    }
}
