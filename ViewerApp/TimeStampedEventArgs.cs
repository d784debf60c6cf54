using System;

namespace ViewerApp
{
    /// <summary>
    /// TimeStamp defaults to the UTC time at construction, so whoever raises the event need not set
    /// it.
    /// </summary>
    public class TimeStampedEventArgs : EventArgs
    {
        public DateTime TimeStamp { get; set; } = DateTime.UtcNow;
    }
}
