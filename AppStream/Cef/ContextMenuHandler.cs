/*
 * Suppresses the browser's right-click menu by emptying the menu model before it is shown, while
 * the other callbacks return false so CEF keeps its default handling.
 */
using CefSharp;
using System.Windows;

namespace AppStream.Cef
{
    /// <summary>
    /// Handle context menu commands.
    /// </summary>
    public class ContextMenuHandler : IContextMenuHandler
    {
        // Clear the untouched context menu model
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            model.Clear();
            return;
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning false lets CEF show its own menu, which has no items after
            // OnBeforeContextMenu.
            return false;
        }
    }
}
