using System.Windows;
using AppStream.Components.Utils;

namespace ViewerApp
{
    /// <summary>
    /// The viewer's name for the window chrome helpers of <see cref="WindowUtils"/>.
    /// </summary>
    public static class IconHelper
    {
        /// <summary>
        /// Both methods only forward to WindowUtils, so their behaviour is whatever WindowUtils
        /// does.
        /// </summary>
        public static void RemoveIcon(Window window)
        {
            WindowUtils.RemoveIcon(window);
        }

        public static void HideMinimizeAndMaximizeButtons(Window window)
        {
            WindowUtils.HideMinimizeAndMaximizeButtons(window);
        }
    }
}
