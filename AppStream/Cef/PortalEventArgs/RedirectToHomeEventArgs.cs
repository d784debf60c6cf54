/*
 * Event data holding a redirect reason and error code.
 */
using System;

namespace AppStream.Cef.PortalEventArgs
{
    public class RedirectToHomeEventArgs : EventArgs
    {
        public string Reason { get; set; }
        public string ErrorCode { get; set; }
    }
}
