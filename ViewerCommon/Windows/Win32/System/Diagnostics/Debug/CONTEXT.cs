using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

/// <summary>The x64 thread context; the floating-point and vector save areas after <see cref="Rip"/> are covered by the declared size.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1232)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct CONTEXT
{
    public ulong P1Home;

    public ulong P2Home;

    public ulong P3Home;

    public ulong P4Home;

    public ulong P5Home;

    public ulong P6Home;

    public uint ContextFlags;

    public uint MxCsr;

    public ushort SegCs;

    public ushort SegDs;

    public ushort SegEs;

    public ushort SegFs;

    public ushort SegGs;

    public ushort SegSs;

    public uint EFlags;

    public ulong Dr0;

    public ulong Dr1;

    public ulong Dr2;

    public ulong Dr3;

    public ulong Dr6;

    public ulong Dr7;

    public ulong Rax;

    public ulong Rcx;

    public ulong Rdx;

    public ulong Rbx;

    public ulong Rsp;

    public ulong Rbp;

    public ulong Rsi;

    public ulong Rdi;

    public ulong R8;

    public ulong R9;

    public ulong R10;

    public ulong R11;

    public ulong R12;

    public ulong R13;

    public ulong R14;

    public ulong R15;

    public ulong Rip;
}
