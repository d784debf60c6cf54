/*
 * Shows a message beside a spinner that turns while its canvas is loaded. Loading attaches the
 * tick handler and starts the timer; unloading stops the timer and detaches the handler.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

namespace AppStream.Components
{
    /// <summary>
    /// Interaction logic for LoadingPanel.xaml
    /// </summary>
    public partial class LoadingPanel
    {
        public LoadingPanel()
        {
            InitializeComponent();

            // At render priority, 50 ms per tick gives 20 ticks a second.
            _animationTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
            {
                Interval = new TimeSpan(0, 0, 0, 0, 50)
            };
        }

        // start animated spinner and timer
        private void Start()
        {
            // The handler is attached here and detached in Stop, so repeated load and unload
            // cycles do not stack handlers.
            _animationTimer.Tick += OnAnimationTick;
            _animationTimer.Start();
        }

        // Stop and release resources
        private void Stop()
        {
            _animationTimer.Stop();
            _animationTimer.Tick -= OnAnimationTick;
        }

        private readonly DispatcherTimer _animationTimer;

        public string Message
        {
            get => (string) GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof (string), typeof (LoadingPanel), new UIPropertyMetadata(string.Empty));

        private void Canvas_Loaded(object sender, RoutedEventArgs e)
        {
            Start();
        }

        private void Canvas_Unloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            // Each tick adds 9 degrees and wraps at 360. For example, 351 becomes 0, so one full
            // turn takes 40 ticks, or 2 seconds.
            _spinnerRotate.Angle = (_spinnerRotate.Angle + 9) % 360;
        }
    }
}
