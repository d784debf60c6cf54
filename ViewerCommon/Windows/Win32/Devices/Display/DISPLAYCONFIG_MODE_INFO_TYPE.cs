/*
 * Tags DISPLAYCONFIG_MODE_INFO.infoType to pick its valid union member; no value is zero, so a
 * zeroed entry matches none.
 */
namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum DISPLAYCONFIG_MODE_INFO_TYPE : int
{
    DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1,

    DISPLAYCONFIG_MODE_INFO_TYPE_TARGET = 2,

    DISPLAYCONFIG_MODE_INFO_TYPE_DESKTOP_IMAGE = 3,
}
