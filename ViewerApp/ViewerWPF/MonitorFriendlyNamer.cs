using System;
using System.Runtime.CompilerServices;
using Windows.Win32;
using Windows.Win32.Devices.Display;
using Windows.Win32.Foundation;
using Screen = System.Windows.Forms.Screen;

namespace ViewerWPF
{
    /// <summary>
    /// Finds the name a monitor reports about itself (EDID), e.g. "DELL U2720Q", for a screen.
    /// </summary>
    public static class MonitorFriendlyNamer
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(MonitorFriendlyNamer));

        /// <summary>
        /// Returns the friendly name of the monitor showing the screen, or the screen's device name when it has none.
        /// </summary>
        public static string DeviceFriendlyName(Screen screen)
        {
            // Any failure below, including exceptions from the native calls, is logged and
            // answered with the screen's device name.
            try
            {
                if (PInvoke.GetDisplayConfigBufferSizes(QUERY_DISPLAY_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount) != WIN32_ERROR.ERROR_SUCCESS)
                {
                    return screen.DeviceName;
                }

                var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
                var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
                // QueryDisplayConfig lowers pathCount and modeCount to the entries it actually
                // filled, so the loop below walks only valid paths.
                if (PInvoke.QueryDisplayConfig(QUERY_DISPLAY_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes) != WIN32_ERROR.ERROR_SUCCESS)
                {
                    return screen.DeviceName;
                }

                for (int i = 0; i < pathCount; i++)
                {
                    var sourceName = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
                    sourceName.header.type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
                    // The header size must equal the size of the struct being filled, or the call
                    // fails.
                    sourceName.header.size = (uint)Unsafe.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>();
                    sourceName.header.adapterId = paths[i].sourceInfo.adapterId;
                    sourceName.header.id = paths[i].sourceInfo.id;
                    // Only the path whose source carries the screen's GDI device name is used; the
                    // target of that path is the monitor asked for.
                    if (PInvoke.DisplayConfigGetDeviceInfo(ref sourceName) != 0
                        || !string.Equals(sourceName.viewGdiDeviceName.ToString(), screen.DeviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var targetName = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
                    targetName.header.type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                    targetName.header.size = (uint)Unsafe.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>();
                    targetName.header.adapterId = paths[i].targetInfo.adapterId;
                    targetName.header.id = paths[i].targetInfo.id;
                    if (PInvoke.DisplayConfigGetDeviceInfo(ref targetName) == 0)
                    {
                        string friendlyName = targetName.monitorFriendlyDeviceName.ToString();
                        // An empty friendly name lets the loop try the remaining paths before
                        // falling back to the device name.
                        if (!string.IsNullOrEmpty(friendlyName))
                        {
                            return friendlyName;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Unable to get the friendly name of monitor {screen.DeviceName}", e);
            }
            return screen.DeviceName;
        }
    }
}
