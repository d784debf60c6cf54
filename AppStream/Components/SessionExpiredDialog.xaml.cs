/*
 * Notice with a single button that closes it. When the source is initialized, its icon and its
 * minimize and maximize buttons are removed.
 */
using System.Windows;

namespace AppStream.Components
{
    /// <summary>
    /// Interaction logic for SessionExpiredDialog.xaml
    /// </summary>
    public partial class SessionExpiredDialog
    {
        public SessionExpiredDialog()
        {
            InitializeComponent();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void window_SourceInitialized(object sender, System.EventArgs e)
        {
            Utils.WindowUtils.RemoveIcon(this);
            Utils.WindowUtils.HideMinimizeAndMaximizeButtons(this);
        }
    }
}
