using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe struct MINIDUMP_IO_CALLBACK
{
    public Windows.Win32.Foundation.HANDLE Handle;

    public ulong Offset;

    public void* Buffer;

    public uint BufferBytes;
}
