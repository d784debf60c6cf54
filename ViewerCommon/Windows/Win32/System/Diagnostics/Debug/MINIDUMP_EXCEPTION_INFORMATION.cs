using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe struct MINIDUMP_EXCEPTION_INFORMATION
{
    public uint ThreadId;

    public EXCEPTION_POINTERS* ExceptionPointers;

    public Windows.Win32.Foundation.BOOL ClientPointers;
}
