using System.Runtime.InteropServices;

namespace Windows.Win32;

/// <content>Contains extern methods from "SHCore.dll".</content>
public static partial class PInvoke
{
    [DllImport("SHCore.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe Windows.Win32.Foundation.HRESULT GetDpiForMonitor(Windows.Win32.Graphics.Gdi.HMONITOR hmonitor, Windows.Win32.UI.HiDpi.MONITOR_DPI_TYPE dpiType, uint* dpiX, uint* dpiY);
}
