/*
 * Event payloads: one carries a redirected drive and any exception tied to it, the other an error
 * message for automatic sharing.
 */
using System;
using DcvWpf;

namespace AppStream.FileSystemRedirection
{
    public class RedirectedDriveEventArgs : EventArgs
    {
        public Exception exception { get; set; }

        public IRedirectedDrive redirectedDrive { get; set; }

        public RedirectedDriveEventArgs()
        {

        }
    }

    public class AutoShareEventArgs : EventArgs
    {
        public string ErrorMessage { get; set; }

        public AutoShareEventArgs() { }
    }

}
