/*
 * Creates centered loading panels for resizing and for start-up. Only start-up panels are tracked:
 * each one is added to ActiveSpinners when created and removed when it raises Unloaded. The list
 * therefore holds panels that are in the visual tree or not yet shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using AppStream.Components;
using DcvWpf;

namespace ViewerApp
{
    public class SpinnersFactory : ISpinnerFactory
    {
        List<UserControl> ActiveSpinners = new List<UserControl>();
        public UserControl CreateResizeSpinner()
        {
            LoadingPanel loadingPanel = new LoadingPanel
            {
                Message = AppStream.Properties.Resources.ResizingSpinnerText,
            };
            loadingPanel.VerticalAlignment = VerticalAlignment.Center;
            loadingPanel.HorizontalAlignment = HorizontalAlignment.Center;
            return loadingPanel;
        }

        public UserControl CreateStartUpSpinner()
        {
            LoadingPanel loadingPanel = new LoadingPanel
            {
                Message = ViewerApp.Properties.Resources.ConnectionDialogStartingConnection,
            };
            loadingPanel.VerticalAlignment = VerticalAlignment.Center;
            loadingPanel.HorizontalAlignment = HorizontalAlignment.Center;
            loadingPanel.Unloaded += this.OnLoadingPanelUnload;
            this.ActiveSpinners.Add(loadingPanel);
            return loadingPanel;
        }

        private void OnLoadingPanelUnload(object sender, RoutedEventArgs e)
        {
            // e.Source is the panel whose Unloaded handler was attached in CreateStartUpSpinner.
            this.ActiveSpinners.Remove((UserControl)e.Source);
        }

        public List<UserControl> GetActiveSpinners()
        {
            // Returns the live list, not a copy, so callers see later additions and removals.
            return this.ActiveSpinners;
        }
    }
}
