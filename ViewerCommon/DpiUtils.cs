using System.Windows;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.HiDpi;

namespace ViewerCommon;

/// <summary>Reads the effective DPI of the monitor showing a screen area.</summary>
public static class DpiUtils
{
    private const double DefaultDpi = 96.0;

    /// <summary>
    /// Returns the DPI scale of the monitor nearest to <paramref name="bounds"/> (screen coordinates, physical pixels),
    /// or a zero scale when the monitor's DPI cannot be read.
    /// </summary>
    public static unsafe DpiScale GetDpiFromMonitor(System.Drawing.Rectangle bounds)
    {
        // Rectangle.Right and Bottom are exclusive edges, the same convention RECT uses, so the
        // bounds copy across unchanged.
        RECT rect = new RECT { left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom };
        // The nearest-monitor flag makes a rectangle that lies off every screen still resolve to a
        // monitor instead of a null handle.
        HMONITOR monitor = PInvoke.MonitorFromRect(&rect, MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);
        uint dpiX;
        uint dpiY;
        if (PInvoke.GetDpiForMonitor(monitor, MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, &dpiX, &dpiY).Failed)
        {
            // default gives a zero scale on both axes; check for it before dividing by the scale.
            return default;
        }

        // Effective DPI over the 96 baseline: 144 DPI gives 1.5, so 300 pixels span 200 units.
        return new DpiScale(dpiX / DefaultDpi, dpiY / DefaultDpi);
    }
}
