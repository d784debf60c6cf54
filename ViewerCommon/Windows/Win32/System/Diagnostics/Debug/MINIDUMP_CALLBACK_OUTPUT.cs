/*
 * Mirrors the native output record that a minidump callback fills in through the pointer it
 * receives. The callback answers the writer by setting the union member that matches the callback
 * type in the paired MINIDUMP_CALLBACK_INPUT. Depending on the request, that member holds write
 * flags, a memory range, cancel flags, a handle, VM query or read results, or a status.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

/// <content>The <see cref="MINIDUMP_CALLBACK_OUTPUT"/> struct declaration.</content>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct MINIDUMP_CALLBACK_OUTPUT
{
    public _Anonymous_e__Union Anonymous;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union
    {
        /// <summary>
        /// All members share offset 0. Setting ModuleWriteFlags therefore also changes
        /// ThreadWriteFlags and SecondaryFlags, because all three occupy the same 4 bytes.
        /// </summary>
        [FieldOffset(0)]
        public uint ModuleWriteFlags;

        [FieldOffset(0)]
        public uint ThreadWriteFlags;

        [FieldOffset(0)]
        public uint SecondaryFlags;

        [FieldOffset(0)]
        public _Anonymous1_e__Struct Anonymous1;

        [FieldOffset(0)]
        public _Anonymous2_e__Struct Anonymous2;

        [FieldOffset(0)]
        public Windows.Win32.Foundation.HANDLE Handle;

        [FieldOffset(0)]
        public _Anonymous3_e__Struct Anonymous3;

        [FieldOffset(0)]
        public _Anonymous4_e__Struct Anonymous4;

        [FieldOffset(0)]
        public _Anonymous5_e__Struct Anonymous5;

        [FieldOffset(0)]
        public Windows.Win32.Foundation.HRESULT Status;

        /// <summary>
        /// Pack = 4 places MemorySize at offset 8 right after the 8-byte MemoryBase, so this struct
        /// is 12 bytes instead of 16.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct _Anonymous1_e__Struct
        {
            public ulong MemoryBase;

            public uint MemorySize;
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _Anonymous2_e__Struct
        {
            public Windows.Win32.Foundation.BOOL CheckCancel;

            public Windows.Win32.Foundation.BOOL Cancel;
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _Anonymous3_e__Struct
        {
            public MINIDUMP_MEMORY_INFO VmRegion;

            public Windows.Win32.Foundation.BOOL Continue;
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _Anonymous4_e__Struct
        {
            public Windows.Win32.Foundation.HRESULT VmQueryStatus;

            public MINIDUMP_MEMORY_INFO VmQueryResult;
        }

        /// <summary>
        /// Pairs the HRESULT of a memory read with the count of bytes actually read, so a partial
        /// read can be reported.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _Anonymous5_e__Struct
        {
            public Windows.Win32.Foundation.HRESULT VmReadStatus;

            public uint VmReadBytesCompleted;
        }
    }
}
