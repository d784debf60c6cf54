using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct MINIDUMP_READ_MEMORY_FAILURE_CALLBACK
{
    public ulong Offset;

    public uint Bytes;

    public Windows.Win32.Foundation.HRESULT FailureStatus;
}
