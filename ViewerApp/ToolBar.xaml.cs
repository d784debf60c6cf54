/*
 * Controls a toolbar whose grip can be dragged sideways and which, in fullscreen, slides away
 * through two storyboard resources. Entering fullscreen starts the closing animation, hovering the
 * tray removes it, and leaving the tray starts it again unless the audio slider popup is open.
 * Clicking the grip without dragging plays the opening animation; when that completes, the toolbar
 * closes again if the pointer is not over the tray. The shared fullScreen flag decides whether any
 * closing animation runs.
 */
using AppStream;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for ToolBar.xaml
    /// </summary>
    public partial class ToolBar : System.Windows.Controls.UserControl, INotifyPropertyChanged
	{
		#region MemberVariables
        private static readonly ILog Log = LogManager.GetLogger(typeof(ToolBar));

        bool fullScreen = false;
        private Point? dragStart = null;
        /// <summary>
        /// Set by any horizontal movement during a press, so the release handler can tell a drag
        /// from a click.
        /// </summary>
        private bool gripDragged = false;
        #endregion

        public ToolBar()
        {
            InitializeComponent();
            (this.FindResource("openingToolbarAnimation") as Storyboard).Completed += new EventHandler(OpeningToolbarAnimation_Completed);
        }

        public Window ParentWindow { get; set; }

        public ScaleTransform DpiScaleX
        {
            get { return _dpiScaleX; }
            set
            {
                _dpiScaleX = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DpiScaleX"));
            }
        }
        private ScaleTransform _dpiScaleX = new ScaleTransform(1, 1);

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            // In fullscreen the closing animation is removed and restarted from the beginning
            // after a DPI change; outside fullscreen nothing is animated.
            if (this.fullScreen)
            {
                (this.FindResource("closingToolbarAnimation") as Storyboard).Remove(this);
                (this.FindResource("closingToolbarAnimation") as Storyboard).Begin(this, true);
            }
            base.OnDpiChanged(oldDpi, newDpi);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Private Methods
        private void GripButton_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (dragStart != null && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{
				var p2 = e.GetPosition(this);
				var xDif = p2.X - dragStart.Value.X;
				if (xDif != 0)
				{
					this.gripDragged = true;
				}
				var newXValue = Canvas.GetLeft(gripGrid) + xDif;

				// The grip is clamped between 0 and the toolbar width minus the grip width. The
				// drag start only advances when no clamp applied, so at an edge later moves are
				// still measured from the old start. For example, a left of 10 and a move of -20
				// give -10, which becomes 0.
				if (newXValue < 0)
				{
					newXValue = 0;
				}
				else if (newXValue > parentToolBar.ActualWidth - this.gripButton.Width)
				{
					newXValue = parentToolBar.ActualWidth - this.gripButton.Width;
				}
				else
				{
					dragStart = p2;
				}
				Canvas.SetLeft(gripGrid, newXValue);
			}
		}

		private void GripButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			gripDragged = false;
			this.gripButton.Cursor = Cursors.Arrow;
			dragStart = e.GetPosition(this);
		}

		private void GripButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (dragStart != null)
			{
				dragStart = null;
			}

			// A press and release with no horizontal movement counts as a click: the closing
			// animation is removed and the opening one started.
			if (!gripDragged)
			{
				(this.FindResource("closingToolbarAnimation") as Storyboard).Remove(this);
				(this.FindResource("openingToolbarAnimation") as Storyboard).Begin(this, true);
			}
		}

		private void parentToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Recenters the grip, discarding any earlier drag: an 800 wide toolbar with a 40 wide
			// grip puts its left edge at 380.
			var newValue = e.NewSize.Width / 2 - this.gripButton.Width / 2;
			Canvas.SetLeft(gripGrid, newValue);
		}

		internal void GoToFullScreen()
		{
			// Begin with true makes the storyboard controllable, which Remove needs in order to
			// take it off later.
			this.fullScreen = true;
			(this.FindResource("closingToolbarAnimation") as Storyboard).Begin(this, true);
		}

		internal void ExitFullScreen()
		{
			// Removing the closing storyboard drops its animated values, so the toolbar returns to
			// the values it has without the animation.
			this.fullScreen = false;
			(this.FindResource("closingToolbarAnimation") as Storyboard).Remove(this);
		}
        #endregion

        #region Event Handlers
        private void OpeningToolbarAnimation_Completed(object sender, EventArgs e)
		{
			if (this.fullScreen && !this.toolbarTray.IsMouseOver)
			{
				(this.FindResource("closingToolbarAnimation") as Storyboard).Remove(this);
				(this.FindResource("closingToolbarAnimation") as Storyboard).Begin(this, true);
			}
		}

		private void ToolbarTray_MouseEnter(object sender, MouseEventArgs e)
		{
            if (fullScreen)
            {
                (this.FindResource("closingToolbarAnimation") as Storyboard).Remove(this);
            }
		}

		private void ToolbarTray_MouseLeave(object sender, MouseEventArgs e)
		{
			// The popup check keeps the toolbar open while the audio slider popup is in use.
			if (fullScreen && !(this.menuLeftPart.audioSliderPopup.IsOpen))
			{
				(this.FindResource("closingToolbarAnimation") as Storyboard).Begin(this, true);
			}
		}
		#endregion
	}
}
