/*
 * A window that keeps itself on top. Activation sets Topmost, and deactivation sets Topmost again
 * and calls Activate so the window takes focus back.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ViewerApp
{
    public partial class HotArea : Window
    {
        public HotArea()
        {
            InitializeComponent();
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            return base.HitTestCore(hitTestParameters);
        }

        private void HotArea_Activated(object sender, EventArgs e)
        {
            Topmost = true;
        }

        private void HotArea_Deactivated(object sender, EventArgs e)
        {
            Topmost = true;
            Activate();
        }
    }
}
