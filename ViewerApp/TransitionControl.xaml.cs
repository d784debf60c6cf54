/*
 * Draws a spinner-style control whose look is set by bindable dependency properties for stroke
 * width, overall size, back and front brushes, caption text and text brush. The "spinnerAnimation"
 * storyboard from the control's resources starts when the control is initialized and each time it
 * becomes visible. It is removed when the control is hidden, so the animation runs only while the
 * control can be seen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for transitioncontrol.xaml
    /// </summary>
    public partial class TransitionControl : UserControl
    {
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
                 "Stroke",
                 typeof(double),
                 typeof(TransitionControl),
                 new PropertyMetadata(6.0));

        /// <summary>
        /// Stroke thickness, 6 unless set otherwise.
        /// </summary>
        public double Stroke
        {
            get { return (double)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
                 "Size",
                 typeof(double),
                 typeof(TransitionControl),
                 new PropertyMetadata(90.0));

        /// <summary>
        /// Overall size of the spinner, 90 by default, from which Center is derived.
        /// </summary>
        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Computed on every read rather than stored; for the default Size of 90 it is 45.
        /// </summary>
        public double Center => (double)GetValue(SizeProperty) / 2;

        public static readonly DependencyProperty BackColorProperty = DependencyProperty.Register(
                 "BackColor", typeof(Brush), typeof(TransitionControl),
                 new PropertyMetadata(System.Windows.Media.Brushes.White));

        public Brush BackColor
        {
            get { return (Brush)GetValue(BackColorProperty); }
            set { SetValue(BackColorProperty, value); }
        }

        public static readonly DependencyProperty FrontColorProperty = DependencyProperty.RegisterAttached(
                 "FrontColor", typeof(Brush), typeof(TransitionControl),
                 new PropertyMetadata(System.Windows.Media.Brushes.Black));

        public Brush FrontColor
        {
            get { return (Brush)GetValue(FrontColorProperty); }
            set { SetValue(FrontColorProperty, value); }
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
                 "Text", typeof(string), typeof(TransitionControl),
                 new PropertyMetadata(""));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty TextColorProperty = DependencyProperty.RegisterAttached(
                 "TextColor", typeof(Brush), typeof(TransitionControl),
                 new PropertyMetadata(System.Windows.Media.Brushes.Black));

        public Brush TextColor
        {
            get { return (Brush)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        public TransitionControl()
        {
            InitializeComponent();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Begin is called with this control as the containing object and with the storyboard
            // marked controllable, which is what lets the later Remove call on the same storyboard
            // and control stop it.
            if ((bool)e.NewValue) {
                ((Storyboard)this.FindResource("spinnerAnimation")).Begin(this, true);
            } else {
                ((Storyboard)this.FindResource("spinnerAnimation")).Remove(this);
            }
        }

        /// <summary>
        /// Starts the animation as soon as the control is initialized, separately from the
        /// visibility handler.
        /// </summary>
        private void UserControl_Initialized(object sender, EventArgs e)
        {
            ((Storyboard)this.FindResource("spinnerAnimation")).Begin(this, true);
        }
    }
}
