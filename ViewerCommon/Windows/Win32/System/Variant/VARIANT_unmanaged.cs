/*
 * Mirrors the native VARIANT layout: the type tag vt and three reserved 16-bit words take the
 * first 8 bytes, then comes a union in which every value member starts at offset 0. Writing one
 * member overwrites the others, so a reader must use vt to tell which member holds the value.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Variant;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct VARIANT_unmanaged
{
    public _Anonymous_e__Union Anonymous;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public _Anonymous_e__Struct Anonymous;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _Anonymous_e__Struct
        {
            public ushort vt;

            public ushort wReserved1;

            public ushort wReserved2;

            public ushort wReserved3;

            public _Anonymous_e__Union Anonymous;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
            [StructLayout(LayoutKind.Explicit)]
            public unsafe struct _Anonymous_e__Union
            {
                /// <summary>
                /// Every member shares offset 0; for example, writing lVal = 1 sets the first four
                /// bytes, and on a little-endian machine bVal then reads 1.
                /// </summary>
                [FieldOffset(0)]
                public long llVal;

                [FieldOffset(0)]
                public int lVal;

                [FieldOffset(0)]
                public byte bVal;

                [FieldOffset(0)]
                public short iVal;

                [FieldOffset(0)]
                public float fltVal;

                [FieldOffset(0)]
                public double dblVal;

                [FieldOffset(0)]
                public void* byref;

                [FieldOffset(0)]
                public _Anonymous_e__Struct Anonymous;

                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
                public struct _Anonymous_e__Struct
                {
                    /// <summary>
                    /// This pair of pointers makes the union at least as wide as its widest scalar
                    /// member, two pointers in all.
                    /// </summary>
                    public void* pvRecord;

                    public void* pRecInfo;
                }
            }
        }
    }
}
