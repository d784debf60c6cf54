/*
 * Holds a formatted counter value as a status word plus a union. The PDH_FMT code used in the
 * request decides which union member carries the result.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Performance;

/// <content>The <see cref="PDH_FMT_COUNTERVALUE"/> struct declaration.</content>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct PDH_FMT_COUNTERVALUE
{
    public uint CStatus;

    public _Anonymous_e__Union Anonymous;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union
    {
        /// <summary>
        /// All members overlap at offset 0. Reading doubleValue after a PDH_FMT_LONG request
        /// reinterprets the 4-byte integer together with the bytes after it as a double.
        /// </summary>
        [FieldOffset(0)]
        public int longValue;

        [FieldOffset(0)]
        public double doubleValue;

        [FieldOffset(0)]
        public long largeValue;

        [FieldOffset(0)]
        public Windows.Win32.Foundation.PCSTR AnsiStringValue;

        [FieldOffset(0)]
        public Windows.Win32.Foundation.PCWSTR WideStringValue;
    }
}
