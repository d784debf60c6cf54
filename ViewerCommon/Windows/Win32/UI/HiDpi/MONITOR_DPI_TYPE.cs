/*
 * Lists DPI kinds; MDT_DEFAULT and MDT_EFFECTIVE_DPI are both 0, so they compare equal.
 */
namespace Windows.Win32.UI.HiDpi;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum MONITOR_DPI_TYPE
{
    MDT_EFFECTIVE_DPI = 0,

    MDT_ANGULAR_DPI = 1,

    MDT_RAW_DPI = 2,

    MDT_DEFAULT = 0,
}
