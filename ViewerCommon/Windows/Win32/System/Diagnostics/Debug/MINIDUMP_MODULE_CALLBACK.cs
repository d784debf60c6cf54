using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Debug;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe struct MINIDUMP_MODULE_CALLBACK
{
    public Windows.Win32.Foundation.PWSTR FullPath;

    public ulong BaseOfImage;

    public uint SizeOfImage;

    public uint CheckSum;

    public uint TimeDateStamp;

    public Windows.Win32.Storage.FileSystem.VS_FIXEDFILEINFO VersionInfo;

    public void* CvRecord;

    public uint SizeOfCvRecord;

    public void* MiscRecord;

    public uint SizeOfMiscRecord;
}
