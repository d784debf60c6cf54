/*
 * Mirrors the native input record that a minidump writer passes to a MINIDUMP_CALLBACK_ROUTINE:
 * process id and handle, a callback type code, and a union. Sequential layout with Pack = 4
 * matches the native packing, so ProcessHandle starts at offset 4, right after ProcessId, rather
 * than at offset 8 on 64-bit.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

/// <content>The <see cref="MINIDUMP_CALLBACK_INPUT"/> struct declaration.</content>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct MINIDUMP_CALLBACK_INPUT
{
    public uint ProcessId;

    public Windows.Win32.Foundation.HANDLE ProcessHandle;

    /// <summary>
    /// Selects which union member holds meaningful data; reading any other member reinterprets the
    /// same bytes.
    /// </summary>
    public uint CallbackType;

    /// <summary>
    /// Every union member sits at offset 0, so the union is as large as its biggest member and
    /// overlaps all of them.
    /// </summary>
    public _Anonymous_e__Union Anonymous;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public Windows.Win32.Foundation.HRESULT Status;

        [FieldOffset(0)]
        public MINIDUMP_THREAD_CALLBACK Thread;

        [FieldOffset(0)]
        public MINIDUMP_THREAD_EX_CALLBACK ThreadEx;

        [FieldOffset(0)]
        public MINIDUMP_MODULE_CALLBACK Module;

        [FieldOffset(0)]
        public MINIDUMP_INCLUDE_THREAD_CALLBACK IncludeThread;

        [FieldOffset(0)]
        public MINIDUMP_INCLUDE_MODULE_CALLBACK IncludeModule;

        [FieldOffset(0)]
        public MINIDUMP_IO_CALLBACK Io;

        [FieldOffset(0)]
        public MINIDUMP_READ_MEMORY_FAILURE_CALLBACK ReadMemoryFailure;

        [FieldOffset(0)]
        public uint SecondaryFlags;

        [FieldOffset(0)]
        public MINIDUMP_VM_QUERY_CALLBACK VmQuery;

        [FieldOffset(0)]
        public MINIDUMP_VM_PRE_READ_CALLBACK VmPreRead;

        [FieldOffset(0)]
        public MINIDUMP_VM_POST_READ_CALLBACK VmPostRead;
    }
}
