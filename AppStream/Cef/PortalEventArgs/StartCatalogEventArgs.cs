/*
 * Event data carrying one StartCatalogRequest to its handlers.
 */
using System;
using AppStream.Model;

namespace AppStream.Cef.PortalEventArgs
{
    public class StartCatalogEventArgs : EventArgs
    {
        public StartCatalogRequest StartCatalogRequest { get; set; }
    }
}
