/*
 * Pairs a window's position and size with its WindowState.
 */
using System.Windows;

namespace ViewerApp.Utils
{
    public class WindowBounds
    {
        public Rect Rect { get; set; }
        public WindowState State { get; set; }
    }
}
