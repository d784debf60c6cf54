/*
 * Circular spinner whose stroke width, diameter and two brushes are dependency properties,
 * defaulting to 6, 90, white and black. The spinnerButtonAnimation storyboard from the control's
 * resources starts as soon as the control is initialized.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AppStream.Components
{
    /// <summary>
    /// Interaction logic for SpinnerTransitionControl.xaml
    /// </summary>
    public partial class SpinnerTransitionControl
    {
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke),
            typeof(double), typeof(SpinnerTransitionControl), new PropertyMetadata(6.0));
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(nameof(Size),
            typeof(double), typeof(SpinnerTransitionControl), new PropertyMetadata(90.0));
        public static readonly DependencyProperty BackColorProperty = DependencyProperty.Register(nameof(BackColor),
            typeof(Brush), typeof(SpinnerTransitionControl), new PropertyMetadata(Brushes.White));
        /// <summary>
        /// Unlike the others, this one is registered as an attached property, though FrontColor
        /// reads and writes it on this instance like an ordinary one.
        /// </summary>
        public static readonly DependencyProperty FrontColorProperty = DependencyProperty.RegisterAttached(nameof(FrontColor),
            typeof(Brush), typeof(SpinnerTransitionControl), new PropertyMetadata(Brushes.Black));

        public double Stroke
        {
            get => (double)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public double Size
        {
            get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        /// <summary>
        /// Half of Size; the default 90 gives 45. It is a plain property with no change
        /// notification, so bindings to it do not update when Size changes.
        /// </summary>
        public double Center => (double)GetValue(SizeProperty) / 2;

        public Brush BackColor
        {
            get => (Brush)GetValue(BackColorProperty);
            set => SetValue(BackColorProperty, value);
        }

        public Brush FrontColor
        {
            get => (Brush)GetValue(FrontColorProperty);
            set => SetValue(FrontColorProperty, value);
        }

        public SpinnerTransitionControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// FindResource throws if the key is missing. Passing true to Begin makes the storyboard
        /// controllable, so it can later be paused or stopped through this control.
        /// </summary>
        private void UserControl_Initialized(object sender, System.EventArgs e)
        {
            ((System.Windows.Media.Animation.Storyboard)FindResource("spinnerButtonAnimation"))
                .Begin(this, true);
        }
    }
}
