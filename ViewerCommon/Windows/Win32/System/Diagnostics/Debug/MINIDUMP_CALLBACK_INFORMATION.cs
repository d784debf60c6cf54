using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe struct MINIDUMP_CALLBACK_INFORMATION
{
    /// <summary>A <see cref="MINIDUMP_CALLBACK_ROUTINE"/>, as from <see cref="global::System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate{TDelegate}(TDelegate)"/>.</summary>
    public delegate* unmanaged[Stdcall]<void*, MINIDUMP_CALLBACK_INPUT*, MINIDUMP_CALLBACK_OUTPUT*, Windows.Win32.Foundation.BOOL> CallbackRoutine;

    public void* CallbackParam;
}
