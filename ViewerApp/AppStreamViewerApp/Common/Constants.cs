using System.Windows;

namespace AppStreamViewerApp.Common
{
    /// <summary>
    /// Shared display constants. The 4k limits are 3840 by 2160 pixels, and MaxServerMonitorSize2K
    /// caps monitor size at 1920 by 1080.
    /// </summary>
    public static class Constants
    {
        // 4k metric name
        public const string StreamingResolution4kMetric = "Streaming.Resolution.4k";

        // 4k resolution limits
        public const uint MinimumWidth4k = 3840;
        public const uint MinimumHeight4k = 2160;


        /// <summary>
        /// Maximum monitor resolution when the client is using a local monitor resolution larger than 2K
        /// </summary>
        public static readonly Size MaxServerMonitorSize2K = new Size(1920, 1080);
    }
}
