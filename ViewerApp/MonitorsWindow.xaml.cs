using System.ComponentModel;
using System.Windows;

namespace ViewerApp
{
    /// <summary>
    /// The picker of the monitors a "fullscreen on selected monitors" session spans.
    /// </summary>
    public partial class MonitorsWindow : DpiWindow
    {
        private readonly MonitorsManager _manager;

        public MonitorsWindow(MonitorsManager manager)
        {
            InitializeComponent();
            _manager = manager;
            DataContext = manager;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            bool shown = IsVisible;
            base.OnClosing(e);
            // DpiWindow hides the picker rather than closing it; closed this way while shown, no monitors were chosen.
            if (e.Cancel && shown)
            {
                _manager.CancelSelection();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            if (!_manager.ApplySelection())
            {
                Show();
            }
        }
    }
}
