namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum MONITOR_FROM_FLAGS : uint
{
    MONITOR_DEFAULTTONEAREST = 0x00000002,

    MONITOR_DEFAULTTONULL = 0x00000000,

    MONITOR_DEFAULTTOPRIMARY = 0x00000001,
}
