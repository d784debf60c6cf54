/*
 * Shows the about, third-party notice and credits pages in one window. A private State held in a
 * dependency property tracks which page is current. Link events from the about page change that
 * state, and OK events from the about and notice pages close the window. Closing disposes the
 * credits page's embedded browser. Constructor errors are logged but not rethrown, so a partly
 * initialized window can still reach its caller.
 */
using System.Windows;
using log4net;
using System;
using System.Windows.Input;
using AppStream.Components.Utils;

namespace AppStream.Components
{
    public partial class AboutWindow
    {
        private enum State
        {
            AboutAppStream,
            ThirdPartyNotice,
            ChromeCredits
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(AboutWindow));

        /// <summary>
        /// No default metadata is given, so before the constructor assigns it the value is the enum
        /// default, which is also AboutAppStream.
        /// </summary>
        public static readonly DependencyProperty WindowControlStateProperty = DependencyProperty.Register(
            "WindowControlState", typeof(State), typeof(AboutWindow));

        private State WindowControlState
        {
            get => (State)GetValue(WindowControlStateProperty);
            set => SetValue(WindowControlStateProperty, value);
        }

        public AboutWindow()
        {
            try
            {
                InitializeComponent();
                // Subscribing to Closed runs the browser cleanup on every close path, including
                // the two OK handlers that call Close.
                Closed += AboutWindow_Closed;
                WindowControlState = State.AboutAppStream;
            }
            catch (Exception ex)
            {
                Log.Error("Error while initalizing AboutWindow", ex);
            }
        }

        private void AboutWindow_Closed(object sender, EventArgs e)
        {
            Log.Info("AboutWindow closed");
            try
            {
                // Failures are logged here because the window is already closed and nothing
                // further depends on the browser.
                chromeCreditsControl.DisposeBrowser();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to dispose Chrome browser for 'chrome://credits' page.", ex);
            }
        }

        private void AboutAppStreamControl_OnOkButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        private void AboutAppStreamControl_OnThirdPartyNoticeLinkClick(object sender, EventArgs e)
        {
            WindowControlState = State.ThirdPartyNotice;
        }

        private void AboutAppStreamControl_OnChromeCreditsLinkClick(object sender, EventArgs e)
        {
            // Moving to ChromeCredits only changes the state value. The credits browser itself is
            // created with ChromeCreditsControl.
            WindowControlState = State.ChromeCredits;
        }

        private void ThirdPartyNoticeControl_OnOkButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        private void Titlebar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be pressed, and this handler runs only on a
            // left-button-down event.
            DragMove();
        }

        private void window_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized is raised after the native window handle is created, so these
            // calls act on an existing window.
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
