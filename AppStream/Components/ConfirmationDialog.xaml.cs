/*
 * A reusable control that shows a caption, a message and two buttons, and turns button clicks into
 * Confirm and Cancel events. It closes nothing itself: the hosting window subscribes to these
 * events and decides what each one does, as the windows below do. The button labels default to
 * "Confirm" and "Cancel", and the caption and text default to empty strings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using log4net;

namespace AppStream.Components
{
    public partial class ConfirmationDialog : UserControl
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConfirmationDialog));

        /// <summary>
        /// Raised with empty EventArgs, and the dialog itself is the sender; Cancel is raised the
        /// same way.
        /// </summary>
        public event EventHandler Confirm;
        public event EventHandler Cancel;

        /// <summary>
        /// The default is "", so an unset caption reads as an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            nameof(Caption), typeof(string), typeof(ConfirmationDialog), new PropertyMetadata(""));
        public string Caption
        {
            get => (string) GetValue(CaptionProperty);
            set => SetValue(CaptionProperty, value);
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(ConfirmationDialog), new PropertyMetadata(""));
        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty ConfirmButtonTextProperty =
            DependencyProperty.Register(
                nameof(ConfirmButtonText), typeof(string), typeof(ConfirmationDialog), new PropertyMetadata("Confirm"));
        public string ConfirmButtonText
        {
            get => (string) GetValue(ConfirmButtonTextProperty);
            set => SetValue(ConfirmButtonTextProperty, value);
        }

        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register(
                nameof(CancelButtonText), typeof(string), typeof(ConfirmationDialog), new PropertyMetadata("Cancel"));
        public string CancelButtonText
        {
            get => (string) GetValue(CancelButtonTextProperty);
            set => SetValue(CancelButtonTextProperty, value);
        }

        public ConfirmationDialog()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call means a click with no subscribers does nothing instead of
            // throwing.
            Cancel?.Invoke(this, new EventArgs());
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Confirm?.Invoke(this, new EventArgs());
        }
    }
}
