/*
 * Links one display source to one target in the display configuration; flags is kept as a raw uint
 * bit field.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_PATH_INFO
{
    public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;

    public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;

    public uint flags;
}
