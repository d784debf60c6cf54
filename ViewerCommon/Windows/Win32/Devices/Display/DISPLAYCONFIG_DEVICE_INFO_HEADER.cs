using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
{
    public DISPLAYCONFIG_DEVICE_INFO_TYPE type;

    /// <summary>
    /// size holds the byte size of the whole enclosing request struct, not just this header.
    /// </summary>
    public uint size;

    public LUID adapterId;

    public uint id;
}
