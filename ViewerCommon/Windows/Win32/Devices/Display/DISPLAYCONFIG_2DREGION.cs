namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_2DREGION
{
    /// <summary>
    /// Width and height in pixels, unsigned; used for the active and total sizes of a video signal.
    /// </summary>
    public uint cx;

    public uint cy;
}
