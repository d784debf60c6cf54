using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.Debug;

namespace Windows.Win32;

/// <content>Contains extern methods from "DbgHelp.dll".</content>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public static partial class PInvoke
{
    [DllImport("DbgHelp.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL MiniDumpWriteDump(HANDLE hProcess, uint ProcessId, HANDLE hFile, MINIDUMP_TYPE DumpType, [Optional] MINIDUMP_EXCEPTION_INFORMATION* ExceptionParam, [Optional] MINIDUMP_USER_STREAM_INFORMATION* UserStreamParam, [Optional] MINIDUMP_CALLBACK_INFORMATION* CallbackParam);

    /// <inheritdoc cref="MiniDumpWriteDump(HANDLE, uint, HANDLE, MINIDUMP_TYPE, MINIDUMP_EXCEPTION_INFORMATION*, MINIDUMP_USER_STREAM_INFORMATION*, MINIDUMP_CALLBACK_INFORMATION*)"/>
    public static unsafe BOOL MiniDumpWriteDump(SafeHandle hProcess, uint ProcessId, SafeHandle hFile, MINIDUMP_TYPE DumpType, MINIDUMP_EXCEPTION_INFORMATION? ExceptionParam, MINIDUMP_USER_STREAM_INFORMATION? UserStreamParam, MINIDUMP_CALLBACK_INFORMATION? CallbackParam)
    {
        bool hProcessAddRef = false;
        bool hFileAddRef = false;
        try
        {
            hProcess.DangerousAddRef(ref hProcessAddRef);
            HANDLE hProcessLocal = (HANDLE)hProcess.DangerousGetHandle();
            hFile.DangerousAddRef(ref hFileAddRef);
            HANDLE hFileLocal = (HANDLE)hFile.DangerousGetHandle();
            MINIDUMP_EXCEPTION_INFORMATION ExceptionParamLocal = ExceptionParam ?? default(MINIDUMP_EXCEPTION_INFORMATION);
            MINIDUMP_USER_STREAM_INFORMATION UserStreamParamLocal = UserStreamParam ?? default(MINIDUMP_USER_STREAM_INFORMATION);
            MINIDUMP_CALLBACK_INFORMATION CallbackParamLocal = CallbackParam ?? default(MINIDUMP_CALLBACK_INFORMATION);
            return MiniDumpWriteDump(hProcessLocal, ProcessId, hFileLocal, DumpType, ExceptionParam.HasValue ? &ExceptionParamLocal : null, UserStreamParam.HasValue ? &UserStreamParamLocal : null, CallbackParam.HasValue ? &CallbackParamLocal : null);
        }
        finally
        {
            if (hProcessAddRef)
                hProcess.DangerousRelease();
            if (hFileAddRef)
                hFile.DangerousRelease();
        }
    }
}
