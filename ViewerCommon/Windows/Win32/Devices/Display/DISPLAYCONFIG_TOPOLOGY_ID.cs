/*
 * Display topology choices; each value is a separate bit (1, 2, 4, 8), unlike the sequential enums
 * beside it.
 */
namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum DISPLAYCONFIG_TOPOLOGY_ID : int
{
    DISPLAYCONFIG_TOPOLOGY_INTERNAL = 1,

    DISPLAYCONFIG_TOPOLOGY_CLONE = 2,

    DISPLAYCONFIG_TOPOLOGY_EXTEND = 4,

    DISPLAYCONFIG_TOPOLOGY_EXTERNAL = 8,
}
