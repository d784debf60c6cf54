using System;
using System.Runtime.InteropServices;
using Windows.Win32.Devices.Display;
using Windows.Win32.Foundation;

namespace Windows.Win32;

/// <content>Contains extern methods from "USER32.dll".</content>
public static partial class PInvoke
{
    [DllImport("USER32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe Windows.Win32.Graphics.Gdi.HMONITOR MonitorFromRect(RECT* lprc, Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS dwFlags);

    [DllImport("USER32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe WIN32_ERROR GetDisplayConfigBufferSizes(QUERY_DISPLAY_CONFIG_FLAGS flags, uint* numPathArrayElements, uint* numModeInfoArrayElements);

    /// <inheritdoc cref="GetDisplayConfigBufferSizes(QUERY_DISPLAY_CONFIG_FLAGS, uint*, uint*)"/>
    public static unsafe WIN32_ERROR GetDisplayConfigBufferSizes(QUERY_DISPLAY_CONFIG_FLAGS flags, out uint numPathArrayElements, out uint numModeInfoArrayElements)
    {
        fixed (uint* numModeInfoArrayElementsLocal = &numModeInfoArrayElements)
        {
            fixed (uint* numPathArrayElementsLocal = &numPathArrayElements)
            {
                return GetDisplayConfigBufferSizes(flags, numPathArrayElementsLocal, numModeInfoArrayElementsLocal);
            }
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe WIN32_ERROR QueryDisplayConfig(QUERY_DISPLAY_CONFIG_FLAGS flags, uint* numPathArrayElements, DISPLAYCONFIG_PATH_INFO* pathArray, uint* numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO* modeInfoArray, [Optional] DISPLAYCONFIG_TOPOLOGY_ID* currentTopologyId);

    /// <inheritdoc cref="QueryDisplayConfig(QUERY_DISPLAY_CONFIG_FLAGS, uint*, DISPLAYCONFIG_PATH_INFO*, uint*, DISPLAYCONFIG_MODE_INFO*, DISPLAYCONFIG_TOPOLOGY_ID*)"/>
    public static unsafe WIN32_ERROR QueryDisplayConfig(QUERY_DISPLAY_CONFIG_FLAGS flags, ref uint numPathArrayElements, Span<DISPLAYCONFIG_PATH_INFO> pathArray, ref uint numModeInfoArrayElements, Span<DISPLAYCONFIG_MODE_INFO> modeInfoArray)
    {
        fixed (DISPLAYCONFIG_MODE_INFO* modeInfoArrayLocal = modeInfoArray)
        {
            fixed (uint* numModeInfoArrayElementsLocal = &numModeInfoArrayElements)
            {
                fixed (DISPLAYCONFIG_PATH_INFO* pathArrayLocal = pathArray)
                {
                    fixed (uint* numPathArrayElementsLocal = &numPathArrayElements)
                    {
                        return QueryDisplayConfig(flags, numPathArrayElementsLocal, pathArrayLocal, numModeInfoArrayElementsLocal, modeInfoArrayLocal, null);
                    }
                }
            }
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe int DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER* requestPacket);

    /// <inheritdoc cref="DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER*)"/>
    public static unsafe int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket)
    {
        fixed (DISPLAYCONFIG_SOURCE_DEVICE_NAME* requestPacketLocal = &requestPacket)
        {
            return DisplayConfigGetDeviceInfo(&requestPacketLocal->header);
        }
    }

    /// <inheritdoc cref="DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER*)"/>
    public static unsafe int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket)
    {
        fixed (DISPLAYCONFIG_TARGET_DEVICE_NAME* requestPacketLocal = &requestPacket)
        {
            return DisplayConfigGetDeviceInfo(&requestPacketLocal->header);
        }
    }
}
