using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct MINIDUMP_INCLUDE_THREAD_CALLBACK
{
    public uint ThreadId;
}
