/*
 * Like DisplayResolution, but keeps width and height as unconverted doubles, so fractional sizes
 * survive; ToString gives "W x H".
 */
namespace ViewerApp {
    public struct DisplayResolutionDip
    {
        public double Width { get; private set; }
        public double Height { get; private set; }

        public DisplayResolutionDip(double width, double height)
        {
            this.Width = width;
            this.Height = height;
        }

        public override string ToString()
        {
            return this.Width.ToString() + " x " + this.Height;
        }
    }
}
