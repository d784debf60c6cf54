using System.Windows;
using System.Windows.Interop;
using log4net;
using static AppStream.Log.AppStreamMetricHandler;

namespace AppStream.Components
{
    /// <summary>
    /// SingleButtonDialog supplies a simple messagebox with a single button.
    /// </summary>
    public partial class SingleButtonDialog
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SingleButtonDialog));
        /// <summary>
        /// Text and ButtonText default to empty strings, so an unset value renders blank rather
        /// than null.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string),
            typeof(SingleButtonDialog), new PropertyMetadata(""));
        public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register(nameof(ButtonText), typeof(string),
            typeof(SingleButtonDialog), new PropertyMetadata(""));

        /// <summary>
        /// The dialog body text.
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public SingleButtonDialog()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, System.EventArgs e)
        {
            /*
             * If 'DialogResult' is set and this scenario is isn't in a modal state then .Close() will throw an exception. 
             * Therefore, we check for the return value of IsThreadModal before setting DialogResult.
             */
            if (ComponentDispatcher.IsThreadModal)
            {
                // Setting DialogResult reports the press to a ShowDialog caller. It is skipped for
                // a window opened with Show.
                DialogResult = true;
            }
            Close();
        }

        /// <summary>
        /// SourceInitialized fires after the native window handle exists, which these window-style
        /// changes need.
        /// </summary>
        private void window_SourceInitialized(object sender, System.EventArgs e)
        {
            Utils.WindowUtils.RemoveIcon(this);
            Utils.WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
