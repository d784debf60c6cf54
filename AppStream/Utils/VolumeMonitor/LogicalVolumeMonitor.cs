/*
 * Turns a window's WM_DEVICECHANGE messages into per-drive-letter events. The constructor hooks
 * WndProc into the window's message loop, so the events fire on that window's thread. WndProc
 * keeps only arrivals and complete removals of volume devices and splits the unit mask into one
 * event per drive letter. GetDriveDisplayLabel is a separate static helper that asks the shell for
 * a drive's display name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using log4net;

namespace AppStream.Utils.VolumeMonitor
{
    /// <summary>
    /// Raises an event for each logical volume that arrives or is removed, from the WM_DEVICECHANGE messages of a window.
    /// </summary>
    public class LogicalVolumeMonitor : ILogicalVolumeMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogicalVolumeMonitor));

        public event EventHandler<LogicalVolumeChangeEventArgs> LogicalVolumeAdded;
        public event EventHandler<LogicalVolumeChangeEventArgs> LogicalVolumeRemoved;

        public LogicalVolumeMonitor(HwndSource hwndSource)
        {
            hwndSource.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Device-change notifications without a broadcast structure (a zero lParam) carry no
            // device type and are skipped.
            if (msg != NativeMethods.WM_DEVICECHANGE || lParam == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            // Going through Int64 reads the event code the same way on 32-bit and 64-bit
            // processes.
            var eventType = (NativeMethods.DBTDEVICE)(uint)wParam.ToInt64();
            if (eventType != NativeMethods.DBTDEVICE.DBT_DEVICEARRIVAL &&
                eventType != NativeMethods.DBTDEVICE.DBT_DEVICEREMOVECOMPLETE)
            {
                return IntPtr.Zero;
            }

            // Only the common header is read first; the larger volume structure is read only after
            // the header shows a volume device.
            var header = Marshal.PtrToStructure<NativeMethods.DEV_BROADCAST_HDR>(lParam);
            if (header.dbcc_devicetype != (int)NativeMethods.DBTDEVTYP.DBT_DEVTYP_VOLUME)
            {
                return IntPtr.Zero;
            }

            var volume = Marshal.PtrToStructure<NativeMethods.DEV_BROADCAST_VOLUME>(lParam);
            // Bit 0 of the unit mask is A: and bit 25 is Z:. A mask of 0x14 has bits 2 and 4 set,
            // so it raises one event for "C:" and one for "E:".
            for (int i = 0; i < 26; i++)
            {
                if ((volume.dbcv_unitmask & (1 << i)) == 0)
                {
                    continue;
                }

                var args = new LogicalVolumeChangeEventArgs((char)('A' + i) + ":");
                Log.Info($"Logical volume {args.VolumeLetter} {(eventType == NativeMethods.DBTDEVICE.DBT_DEVICEARRIVAL ? "arrived" : "removed")}");
                if (eventType == NativeMethods.DBTDEVICE.DBT_DEVICEARRIVAL)
                {
                    LogicalVolumeAdded?.Invoke(this, args);
                }
                else
                {
                    LogicalVolumeRemoved?.Invoke(this, args);
                }
            }

            // Returning zero without setting handled leaves the message to other hooks and the
            // default window procedure.
            return IntPtr.Zero;
        }

        /// <summary>
        /// The name the shell shows for the drive (for example "Local Disk (C:)"), or null when it cannot be read.
        /// </summary>
        public static string GetDriveDisplayLabel(DriveInfo driveInfo)
        {
            IntPtr pidl = IntPtr.Zero;
            IntPtr name = IntPtr.Zero;
            try
            {
                // The name is asked for only if parsing the path (for example "C:\") succeeded;
                // any non-zero HRESULT from either call gives null.
                if (NativeMethods.SHParseDisplayName(driveInfo.Name, IntPtr.Zero, out pidl, 0, out _) != 0 ||
                    NativeMethods.SHGetNameFromIDList(pidl, NativeMethods.SIGDN.NORMALDISPLAY, out name) != 0)
                {
                    Log.Warn("Unable to read the display name of drive " + driveInfo.Name);
                    return null;
                }

                return Marshal.PtrToStringUni(name);
            }
            finally
            {
                // Both buffers come from the COM task allocator; freeing a zero pointer does
                // nothing, so this also holds on the early-return paths.
                Marshal.FreeCoTaskMem(name);
                Marshal.FreeCoTaskMem(pidl);
            }
        }
    }
}
