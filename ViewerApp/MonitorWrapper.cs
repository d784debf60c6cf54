/*
 * Holds one monitor's name, friendly name, size, position, primary flag and DPI, set once by a
 * constructor, along with a settable local screen. The second constructor copies these values from
 * a DcvWpf.Monitor and attaches the given screen. The first constructor leaves LocalScreen null
 * until it is set.
 */
using Screen = System.Windows.Forms.Screen;

namespace ViewerApp
{
    /// <summary>
    /// A monitor of the client's desktop layout: the DCV monitor values plus its
    /// friendly name and the local screen it stands for.
    /// </summary>
    public class MonitorWrapper
    {
        public string Name { get; }
        public string FriendlyName { get; }
        public uint Width { get; }
        public uint Height { get; }
        public uint X { get; }
        public uint Y { get; }
        public bool IsPrimary { get; }
        public uint Dpi { get; }
        public Screen LocalScreen { get; set; }

        public MonitorWrapper(string name, string friendlyName, uint width, uint height, uint x, uint y, bool isPrimary, uint dpi)
        {
            Name = name;
            FriendlyName = friendlyName;
            Width = width;
            Height = height;
            X = x;
            Y = y;
            IsPrimary = isPrimary;
            Dpi = dpi;
        }

        public MonitorWrapper(DcvWpf.Monitor monitor, string friendlyName, Screen localScreen)
            : this(monitor.Name, friendlyName, monitor.Width, monitor.Height, monitor.X, monitor.Y, monitor.IsPrimary, monitor.Dpi)
        {
            LocalScreen = localScreen;
        }

        public override string ToString()
        {
            // Puts every value on one line. For example, name M1 with friendly name Left, 1920 by
            // 1080 at 0,0, primary, DPI 96 gives "M1 (Left) 1920x1080 at 0,0 primary dpi 96". The
            // word primary is left out for other monitors.
            return $"{Name} ({FriendlyName}) {Width}x{Height} at {X},{Y}{(IsPrimary ? " primary" : "")} dpi {Dpi}";
        }
    }
}
