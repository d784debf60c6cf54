using System.Runtime.InteropServices;

namespace Windows.Win32.System.Power;

/// <content>The <see cref="EFFECTIVE_POWER_MODE_CALLBACK"/> delegate declaration.</content>
[UnmanagedFunctionPointer(CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe delegate void EFFECTIVE_POWER_MODE_CALLBACK(EFFECTIVE_POWER_MODE Mode, [global::System.Runtime.InteropServices.Optional] void* Context);
