using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct MINIDUMP_MEMORY_INFO
{
    public ulong BaseAddress;

    public ulong AllocationBase;

    public uint AllocationProtect;

    public uint __alignment1;

    public ulong RegionSize;

    public Windows.Win32.System.Memory.VIRTUAL_ALLOCATION_TYPE State;

    public uint Protect;

    public uint Type;

    public uint __alignment2;
}
