using System;

namespace AppStream.Utils.VolumeMonitor
{
    /// <summary>
    /// A logical volume that arrived or was removed, by its drive letter and colon ("E:").
    /// </summary>
    public class LogicalVolumeChangeEventArgs : EventArgs
    {
        public string VolumeLetter { get; }

        /// <summary>
        /// The letter is stored as given. LogicalVolumeMonitor always passes one letter and a
        /// colon.
        /// </summary>
        public LogicalVolumeChangeEventArgs(string volumeLetter)
        {
            VolumeLetter = volumeLetter;
        }
    }
}
