using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct MINIDUMP_THREAD_EX_CALLBACK
{
    public uint ThreadId;

    public Windows.Win32.Foundation.HANDLE ThreadHandle;

    public CONTEXT Context;

    public uint SizeOfContext;

    public ulong StackBase;

    public ulong StackEnd;

    public ulong BackingStoreBase;

    public ulong BackingStoreEnd;
}
