using System;

namespace AppStream.Utils.VolumeMonitor
{
    /// <summary>
    /// Interface for initializing Logical Volume monitor instance per platform
    /// </summary>
    internal interface ILogicalVolumeMonitor
    {
        /// <summary>
        /// Additions and removals arrive as separate events. Subscribers need both to keep a volume
        /// list current.
        /// </summary>
        event EventHandler<LogicalVolumeChangeEventArgs> LogicalVolumeAdded;
        event EventHandler<LogicalVolumeChangeEventArgs> LogicalVolumeRemoved;
    }
}
