using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_PATH_SOURCE_INFO
{
    public LUID adapterId;

    public uint id;

    /// <summary>
    /// modeInfoIdx and the bit-field struct share the same four bytes; which reading applies
    /// depends on how the path was queried.
    /// </summary>
    public _Anonymous_e__Union Anonymous;

    public uint statusFlags;

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public uint modeInfoIdx;

        [FieldOffset(0)]
        public _Anonymous_e__Struct Anonymous;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _Anonymous_e__Struct
        {
            /// <summary>
            /// Packed bit fields with no accessors here; extract them with shifts and masks.
            /// </summary>
            public uint _bitfield;
        }
    }
}
