/*
 * Holds a screen size in whole pixels. The constructor truncates its double arguments to uint
 * (1919.7 becomes 1919), and ToString renders "W x H". StaticProfiles lists seven fixed sizes from
 * largest to smallest.
 */
namespace ViewerApp {
    public struct DisplayResolution
    {
        public uint Width { get; private set; }
        public uint Height { get; private set; }

        public DisplayResolution(double width, double height)
        {
            this.Width = (uint)width;
            this.Height = (uint)height;
        }

        public override string ToString()
        {
            return this.Width.ToString() + " x " + this.Height;
        }

        public static readonly DisplayResolution[] StaticProfiles = new DisplayResolution[]
        {
            new DisplayResolution(width: 4096, height: 2160),
            new DisplayResolution(width: 3840, height: 2160),
            new DisplayResolution(width: 2560, height: 1600),
            new DisplayResolution(width: 1920, height: 1080),
            new DisplayResolution(width: 1280, height: 720),
            new DisplayResolution(width: 1024, height: 768),
            new DisplayResolution(width: 800, height: 600),
        };
    }
}
