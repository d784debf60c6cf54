using System.Runtime.InteropServices;

namespace Windows.Win32;

/// <content>Contains extern methods from "PDH.dll".</content>
public static partial class PInvoke
{
    [DllImport("PDH.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint PdhCloseQuery(Windows.Win32.System.Performance.PDH_HQUERY hQuery);
}
