using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace ViewerApp
{
    public partial class InfoPopupControl : UserControl
    {
        /// <summary>
        /// Fades in over 1 s when made visible, holds, fades out over 2 s starting at 5 s, then
        /// collapses itself, 7 s in all.
        /// </summary>
        public InfoPopupControl()
        {
            InitializeComponent();

            // Create the storyboard
            var sb = new Storyboard
            {
                Children = new TimelineCollection
                {
                     new DoubleAnimation
                     {
                         From = 0,
                         To = 1,
                         Duration = new Duration(TimeSpan.FromSeconds(1))
                     },
                     new DoubleAnimation
                     {
                         From = 1,
                         To = 0,
                         Duration = new Duration(TimeSpan.FromSeconds(2)),
                         BeginTime = TimeSpan.FromSeconds(5)
                     }
                }
            };
            // Completed fires only after both animations finish; collapsing then lets the next
            // change to Visible fire the trigger again.
            sb.Completed += Storyboard_Completed;

            // Set the target properties on the storyboard to the Opacity property on the popup control
            Storyboard.SetTargetProperty(sb.Children[0], new PropertyPath(OpacityProperty));
            Storyboard.SetTargetProperty(sb.Children[1], new PropertyPath(OpacityProperty));

            // Create the BeginStoryboard so that the style can begin it.
            var beginStoryboard = new BeginStoryboard
            {
                Storyboard = sb
            };
            // Add it to the visibility trigger so it can show the control appropriately
            var trigger = new Trigger()
            {
                Property = VisibilityProperty,
                Value = Visibility.Visible
            };

            // Begin the Story board.
            trigger.EnterActions.Add(beginStoryboard);

            // Add the trigger to the style
            var ctlStyle = new Style(typeof(InfoPopupControl));
            ctlStyle.Triggers.Add(trigger);
            Style = ctlStyle;
        }

        public void Show(String txt)
        {
            // Both are cleared so no text from the previous message remains.
            InfoText.Text = "";
            InfoText.Inlines.Clear();

            // Pieces alternate plain and bold, with plain first, so "a<b>b</b>c" gives plain "a",
            // bold "b", plain "c". Tags are not checked for pairing; every tag flips the style.
            string[] pieces = txt.Split(new string[] { "<b>", "</b>" }, System.StringSplitOptions.None);
            bool isBold = false;
            foreach (string s in pieces)
            {
                if (isBold)
                {
                    InfoText.Inlines.Add(new Bold(new Run(s)));
                }
                else
                {
                    InfoText.Inlines.Add(new Run(s));
                }
                isBold = !isBold;
            }
            this.Visibility = Visibility.Visible;
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            // After the completion of the storyboard animation, hide the control.
            this.Visibility = Visibility.Collapsed;
        }
    }
}
