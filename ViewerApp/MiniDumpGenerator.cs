/*
 * Writes a dump of the running process to the given file through the Windows MiniDumpWriteDump
 * call. The dump includes data segments, handle data, unloaded modules and thread information. The
 * file is created or overwritten. If the call returns false, an IOException is thrown with the
 * last Win32 error code. Success is logged only after the process and file handles are closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using log4net;
using Windows.Win32;
using Windows.Win32.System.Diagnostics.Debug;

namespace ViewerApp
{
    /// <summary>
    /// Writes a crash dump of the viewer's own process.
    /// </summary>
    public static class MiniDumpGenerator
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MiniDumpGenerator));

        private const MINIDUMP_TYPE DumpType =
            MINIDUMP_TYPE.MiniDumpWithDataSegs |
            MINIDUMP_TYPE.MiniDumpWithHandleData |
            MINIDUMP_TYPE.MiniDumpWithUnloadedModules |
            MINIDUMP_TYPE.MiniDumpWithThreadInfo;

        public static void MiniDumpToFile(string fileToDump)
        {
            using (var process = Process.GetCurrentProcess())
            using (var file = new FileStream(fileToDump, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
            {
                if (!PInvoke.MiniDumpWriteDump(process.SafeHandle, (uint)process.Id, file.SafeFileHandle, DumpType, null, null, null))
                {
                    throw new IOException($"MiniDumpWriteDump failed with error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
                }
            }
            Log.Info($"Crash dump written to {fileToDump}");
        }
    }
}
