using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

/// <content>The <see cref="MINIDUMP_CALLBACK_ROUTINE"/> delegate declaration.</content>
[UnmanagedFunctionPointer(CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe delegate Windows.Win32.Foundation.BOOL MINIDUMP_CALLBACK_ROUTINE(
    void* CallbackParam,
    MINIDUMP_CALLBACK_INPUT* CallbackInput,
    MINIDUMP_CALLBACK_OUTPUT* CallbackOutput);
