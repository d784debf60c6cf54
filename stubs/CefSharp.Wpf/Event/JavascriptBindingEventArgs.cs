// Stand-in for the Chromium browser engine's JavaScript binding event (CefSharp.Event).
using System;

namespace CefSharp.Event
{
    public class JavascriptBindingEventArgs : EventArgs
    {
        public IJavascriptObjectRepository ObjectRepository { get; }
        public string ObjectName { get; }
    }
}
