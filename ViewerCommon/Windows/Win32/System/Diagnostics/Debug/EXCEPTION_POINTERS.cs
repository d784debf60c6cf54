using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe struct EXCEPTION_POINTERS
{
    public EXCEPTION_RECORD* ExceptionRecord;

    public CONTEXT* ContextRecord;
}
