/*
 * Code-behind for a catalog control whose two hyperlinks each open a fixed web page in the local
 * browser through AppStreamUtils; nothing else is handled here.
 */
using System.Windows;
using AppStream.Utils;

namespace ViewerApp
{
    public partial class DynamicAppCatalogControl
    {
        public DynamicAppCatalogControl()
        {
            this.InitializeComponent();
        }

        private void Hyperlink_OnLearnMoreClick(object sender, RoutedEventArgs e)
        {
            AppStreamUtils.OpenUrlInLocalBrowserConsumeException(
                "https://www.streaming-vendor.example/learn-more/");
        }

        private void Hyperlink_OnTermsClick(object sender, RoutedEventArgs e)
        {
            AppStreamUtils.OpenUrlInLocalBrowserConsumeException(
                "https://www.streaming-vendor.example/service-terms/");
        }
    }
}
