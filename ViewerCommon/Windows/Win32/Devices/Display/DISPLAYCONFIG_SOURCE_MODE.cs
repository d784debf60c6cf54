/*
 * Source size, pixel format and signed desktop position, which can go negative left of or above
 * the origin.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_SOURCE_MODE
{
    public uint width;

    public uint height;

    public DISPLAYCONFIG_PIXELFORMAT pixelFormat;

    public POINTL position;
}
