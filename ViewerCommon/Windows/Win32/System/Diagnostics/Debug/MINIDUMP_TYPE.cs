namespace Windows.Win32.System.Diagnostics.Debug;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum MINIDUMP_TYPE : uint
{
    MiniDumpNormal = 0x00000000,

    MiniDumpWithDataSegs = 0x00000001,

    MiniDumpWithFullMemory = 0x00000002,

    MiniDumpWithHandleData = 0x00000004,

    MiniDumpFilterMemory = 0x00000008,

    MiniDumpScanMemory = 0x00000010,

    MiniDumpWithUnloadedModules = 0x00000020,

    MiniDumpWithIndirectlyReferencedMemory = 0x00000040,

    MiniDumpFilterModulePaths = 0x00000080,

    MiniDumpWithProcessThreadData = 0x00000100,

    MiniDumpWithPrivateReadWriteMemory = 0x00000200,

    MiniDumpWithoutOptionalData = 0x00000400,

    MiniDumpWithFullMemoryInfo = 0x00000800,

    MiniDumpWithThreadInfo = 0x00001000,

    MiniDumpWithCodeSegs = 0x00002000,

    MiniDumpWithoutAuxiliaryState = 0x00004000,

    MiniDumpWithFullAuxiliaryState = 0x00008000,

    MiniDumpWithPrivateWriteCopyMemory = 0x00010000,

    MiniDumpIgnoreInaccessibleMemory = 0x00020000,

    MiniDumpWithTokenInformation = 0x00040000,

    MiniDumpWithModuleHeaders = 0x00080000,

    MiniDumpFilterTriage = 0x00100000,

    MiniDumpWithAvxXStateContext = 0x00200000,

    MiniDumpWithIptTrace = 0x00400000,

    MiniDumpScanInaccessiblePartialPages = 0x00800000,

    MiniDumpFilterWriteCombinedMemory = 0x01000000,

    MiniDumpValidTypeFlags = 0x01FFFFFF,
}
