using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe struct EXCEPTION_RECORD
{
    public Windows.Win32.Foundation.NTSTATUS ExceptionCode;

    public uint ExceptionFlags;

    public EXCEPTION_RECORD* ExceptionRecord;

    public void* ExceptionAddress;

    public uint NumberParameters;

    public Windows.Win32.__nuint_15 ExceptionInformation;
}
