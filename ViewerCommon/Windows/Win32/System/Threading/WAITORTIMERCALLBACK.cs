using System.Runtime.InteropServices;

namespace Windows.Win32.System.Threading;

/// <content>The <see cref="WAITORTIMERCALLBACK"/> delegate declaration.</content>
[UnmanagedFunctionPointer(CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe delegate void WAITORTIMERCALLBACK(void* param0, Windows.Win32.Foundation.BOOLEAN param1);
