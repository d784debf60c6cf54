/*
 * Event data carrying one StartStreamingRequest to its handlers.
 */
using System;
using AppStream.Model;

namespace AppStream.Cef.PortalEventArgs
{
    public class StartStreamingEventArgs : EventArgs
    {
        public StartStreamingRequest StartStreamingRequest { get; set; }
    }
}
