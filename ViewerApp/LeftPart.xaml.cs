/*
 * Builds and maintains the left toolbar menu. On construction it fills the fullscreen submenu
 * according to the number of attached screens. It also adds one menu item per static display
 * resolution profile, each wired to a click handler that persists the choice and to bindings for
 * its command, checked state and visibility. Later system display changes rebuild the fullscreen
 * submenu, and regional-settings messages from the data channel show or hide the regional settings
 * entry.
 */
using AppStream;
using AppStream.Model;
using DcvWpf;
using log4net;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using BindingOperations = System.Windows.Data.BindingOperations;

namespace ViewerApp
{
    public partial class LeftPart : System.Windows.Controls.Menu
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LeftPart));

        public LeftPart()
        {
            InitializeComponent();
            // InitializeComponent must run before these helpers, since both use named elements and
            // resources defined in the XAML.
            UpdateMultiScreenInfo();
            AddDisplayResolutionProfiles();
            // Upon future display setting changes, update the menu reflect the change
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (sender, args) =>
            {
                UpdateMultiScreenInfo();
            };
            AppStream.DataChannel.PhotonDataChannelExtension.RegionalSettingsReceived += PhotonDataChannelExtension_RegionalSettingsReceived;
        }

        private void PhotonDataChannelExtension_RegionalSettingsReceived(object sender, AppStream.DataChannel.RegionalSettingsEventArgs e)
        {
            // The entry is shown only when the server enables regional settings and the session is
            // neither an image builder nor an app block builder. Every other combination collapses
            // it, so a later message with the flag off hides it again.
            if(e.IsRegionalSettingsEnabled && !AppStreamClientMetadataFactory.StartStreamingRequest.IsImageBuilder && !AppStreamClientMetadataFactory.StartStreamingRequest.IsAppBlockBuilder)
            {
                ShowRegionalSettings(true);
            } else
            {
                ShowRegionalSettings(false);
            }
        }

        public void ShowRegionalSettings(bool visibility)
        {
            if(visibility)
            {
               // Dispatcher.Invoke runs the change synchronously on the menu's UI thread, so this
               // method can be called from other threads.
               this.Dispatcher.Invoke(() => { RegionalSettings.Visibility = Visibility.Visible; });
            } else
            {
                this.Dispatcher.Invoke(() => { RegionalSettings.Visibility = Visibility.Collapsed; });
            }
        }

        public void OnDisplayLayoutItemClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.MenuItem;
            if (btn != null)
            {
                // Special case for clicking the "Adaptive Display" square. This doesn't correspond to a particular resolution
                // profile, but will result in the server deciding a resolution.
                if (btn.Name == "displayLayout_Adaptive")
                {
                    // The adaptive item is matched by its XAML name and stores the literal
                    // "adaptive" under the same key used for the fixed profiles.
                    Log.Info("Saving display resolution to adaptive");
                    UserSettingsManager.Instance.SaveValue("DisplayResolution", "adaptive");
                } 
                else
                {
                    DisplayResolution resolution;
                    var tag = btn.Tag;
                    // Items built in AddDisplayResolutionProfiles carry their profile in Tag; an
                    // item with a missing or different Tag saves nothing.
                    if(null != tag && tag is DisplayResolution)
                    {
                        resolution = (DisplayResolution)tag;

                        Log.Info("Saving display resolution to " + resolution.ToString());
                        // The persisted value is the profile's ToString text, the same text used
                        // as the item header and as the checked-state converter parameter.
                        UserSettingsManager.Instance.SaveValue("DisplayResolution", resolution.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Appends one styled menu item per entry of DisplayResolution.StaticProfiles, in that
        /// order, to displayLayoutMenu. FindResource throws if the MenuSubItem or MenuControl
        /// resources cannot be found.
        /// </summary>
        private void AddDisplayResolutionProfiles()
        {
            foreach (var profile in DisplayResolution.StaticProfiles)
            {
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = profile.ToString(),
                    Tag = profile,
                    Height=50,
                    Template = (ControlTemplate)this.FindResource("MenuSubItem"),
                    Style = (Style)this.FindResource("MenuControl")
                };

                // The profile is both Tag and command parameter, so the bound command and the
                // click handler see the same value.
                item.CommandParameter = profile;
                item.Click += new RoutedEventHandler(OnDisplayLayoutItemClicked);

                // Bindings with only a path resolve against the item's inherited DataContext, so
                // the command and the bound properties below all come from that object.
                var commBinding = new Binding("ChangeResolutionCommand");
                BindingOperations.SetBinding(item, System.Windows.Controls.MenuItem.CommandProperty, commBinding);

                // Multi-bind items to check if selected. Need to update the item when the CurrentResizeMode changes,
                // as well as if the Display.CurrentLayout changes due to a display layout setting change sent from the
                // server.
                var isCheckedMultiBinding = new System.Windows.Data.MultiBinding
                {
                    Converter = new DisplayItemCheckedMultiConverter(),
                    ConverterParameter = profile.ToString()
                };
                // OneWay keeps the menu item from writing its checked state back to these sources.
                isCheckedMultiBinding.Bindings.Add(new Binding("CurrentResizeMode") { Mode = System.Windows.Data.BindingMode.OneWay });
                isCheckedMultiBinding.Bindings.Add(new Binding("currentConnection.Display.CurrentLayout") { Mode = System.Windows.Data.BindingMode.OneWay });
                BindingOperations.SetBinding(item, System.Windows.Controls.MenuItem.IsCheckedProperty, isCheckedMultiBinding);

                // Visibility based on whether or not this profile is less than the max monitor resolution
                var visibilityMultBinding = new System.Windows.Data.MultiBinding
                {
                    Converter = new DisplayResolutionStaticProfilesVisibilityConverter(),
                    ConverterParameter = profile
                };

                // The converter gets both values plus this profile as parameter, so visibility is
                // recomputed whenever either source changes.
                visibilityMultBinding.Bindings.Add(new Binding("StaticResolutionsVisibility"));
                visibilityMultBinding.Bindings.Add(new Binding("currentConnection.Display.MaxServerMonitorResolution") { Mode = System.Windows.Data.BindingMode.OneWay });
                BindingOperations.SetBinding(item, System.Windows.Controls.MenuItem.VisibilityProperty, visibilityMultBinding);

                displayLayoutMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// Rebuilds the fullscreen submenu from scratch: with two or more screens it holds the
        /// single, selected and all monitor items, and with one screen it is left empty. Clearing
        /// first stops repeated calls from adding the same items twice.
        /// </summary>
        private void UpdateMultiScreenInfo()
        {
            // Handle multiscreen fullscreen control (Single/Multiple/All Screens)
            fullscreenBtn.Items.Clear();
            if (System.Windows.Forms.Screen.AllScreens.Length > 1)
            {
                fullscreenBtn.Items.Add(fullscreenSingleMonitorBtn);
                fullscreenBtn.Items.Add(fullscreenSelectedMonitorsBtn);
                fullscreenBtn.Items.Add(fullscreenAllMonitorsBtn);
            }
        }

        private void audioSlider_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Slider)) return;
            // Delta is an int, so Delta/100 is integer division: a notch of 120 moves the value by
            // 1, and a delta below 100 in magnitude moves it by 0. For example, a value of 99 with
            // a delta of 240 gives 101, which is clamped to 100.
            double newValue = (sender as System.Windows.Controls.Slider).Value + e.Delta/100;
            if (newValue > 100) newValue= 100;
            if (newValue < 0) newValue = 0;
            (sender as System.Windows.Controls.Slider).Value = newValue;
        }
    }
}
