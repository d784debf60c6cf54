using System.Runtime.InteropServices;

namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS
{
    /// <summary>
    /// value overlays the bit-field struct in the same four bytes, so flags can be tested directly
    /// through value with a mask.
    /// </summary>
    public _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public _Anonymous_e__Struct Anonymous;

        [FieldOffset(0)]
        public uint value;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _Anonymous_e__Struct
        {
            /// <summary>
            /// No per-flag accessors; test single bits with masks on this raw value.
            /// </summary>
            public uint _bitfield;
        }
    }
}
