/*
 * Rotation in quarter turns: degrees are (value − 1) × 90, e.g. ROTATE270 = 4 gives 270.
 */
namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum DISPLAYCONFIG_ROTATION : int
{
    DISPLAYCONFIG_ROTATION_IDENTITY = 1,

    DISPLAYCONFIG_ROTATION_ROTATE90 = 2,

    DISPLAYCONFIG_ROTATION_ROTATE180 = 3,

    DISPLAYCONFIG_ROTATION_ROTATE270 = 4,
}
