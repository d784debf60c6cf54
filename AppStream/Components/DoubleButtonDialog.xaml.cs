/*
 * A modal two-button window whose left and right labels default to localized cancel and confirm
 * resource strings. The left button's event sets DialogResult to false and the right button's
 * event sets it to true, then each closes the window.
 */
using System;
using System.Windows;
using AppStream.Components.Utils;
using AppStream.Properties;

namespace AppStream.Components
{
    public partial class DoubleButtonDialog : Window
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(DoubleButtonDialog), new PropertyMetadata(""));
        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty LeftButtonTextProperty = DependencyProperty.Register(
            nameof(LeftButtonText), typeof(string), typeof(DoubleButtonDialog), new PropertyMetadata(""));
        public string LeftButtonText
        {
            get => (string) GetValue(LeftButtonTextProperty);
            set => SetValue(LeftButtonTextProperty, value);
        }

        public static readonly DependencyProperty RightButtonTextProperty = DependencyProperty.Register(
            nameof(RightButtonText), typeof(string), typeof(DoubleButtonDialog), new PropertyMetadata(""));
        public string RightButtonText
        {
            get => (string) GetValue(RightButtonTextProperty);
            set => SetValue(RightButtonTextProperty, value);
        }

        public DoubleButtonDialog()
        {
            // Defaults are assigned before InitializeComponent, so any value set while components
            // initialize replaces them.
            LeftButtonText = Properties.Resources.ButtonTextCancel;
            RightButtonText = Properties.Resources.ButtonTextConfirm;
            InitializeComponent();
        }

        private void ConfirmationDialog_OnCancel(object sender, EventArgs e)
        {
            // DialogResult is set without a guard here, so the window must be shown with
            // ShowDialog; a window opened with Show would throw InvalidOperationException at this
            // line.
            DialogResult = false;
            Close();
        }
        
        private void ConfirmationDialog_OnConfirm(object sender, EventArgs e)
        {
            DialogResult = true;
            Close();
        }
        
        private void window_SourceInitialized(object sender, EventArgs e)
        {
            WindowUtils.RemoveIcon(this);
            WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
