/*
 * Declares Win32 constants, structs and imports for two jobs. The first is receiving
 * WM_DEVICECHANGE notifications when devices or volumes arrive or are removed. The second is
 * converting a path to a shell item ID list and back to a name. The header struct shares its three
 * leading fields with both the interface struct and the volume struct. A notification's payload
 * can therefore be read as the header first to learn its device type, and then as the full struct.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AppStream.Utils.VolumeMonitor {
  class NativeMethods {
    /// <summary>
    /// These values arrive as the wParam of a WM_DEVICECHANGE message.
    /// </summary>
    public enum DBTDEVICE : uint {
      DBT_DEVICEARRIVAL = 0x8000,
      DBT_DEVICEQUERYREMOVE = 0x8001,
      DBT_DEVICEQUERYREMOVEFAILED = 0x8002,
      DBT_DEVICEREMOVEPENDING = 0x8003,
      DBT_DEVICEREMOVECOMPLETE = 0x8004,
      DBT_DEVICETYPESPECIFIC = 0x8005,
      DBT_CUSTOMEVENT = 0x8006
    }

    public enum DBTDEVTYP : uint {
      DBT_DEVTYP_OEM = 0x00000000,  // oem-defined device type
      DBT_DEVTYP_DEVNODE = 0x00000001,  // devnode number
      DBT_DEVTYP_VOLUME = 0x00000002,  // logical volume
      DBT_DEVTYP_PORT = 0x00000003,  // serial, parallel
      DBT_DEVTYP_NET = 0x00000004,  // network resource
      DBT_DEVTYP_DEVICEINTERFACE = 0x00000005,  // device interface class
      DBT_DEVTYP_HANDLE = 0x00000006   // file system handle
    }

    [Flags]
    public enum DEVICE_NOTIFY : uint {
      DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000,  // the recipient parameter is a window handle for messages
      DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001,  // the recipient parameter is a service status handl
      DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004  // notify about all device interface classes
    }

    /// <summary>
    /// With CharSet.Auto on Windows, strings marshal as Unicode. dbcc_name is held inline as up to
    /// 255 characters, including the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DEV_BROADCAST_DEVICEINTERFACE {
      public int dbcc_size;
      public int dbcc_devicetype;
      public int dbcc_reserved;

      /// <summary>
      /// Interface class GUID.
      /// </summary>
      public Guid dbcc_classguid;

      /// <summary>
      /// Device name (for named class). Null terminated string.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
      public string dbcc_name;
    }

    public struct DEV_BROADCAST_HDR {
      public int dbcc_size;
      public int dbcc_devicetype;
      public int dbcc_reserved;
    }

    public struct DEV_BROADCAST_VOLUME {
      public int dbcv_size;
      public int dbcv_devicetype;
      public int dbcv_reserved;
      /// <summary>
      /// Bit n stands for drive letter A plus n. For example, 0x10 (bit 4) is drive E.
      /// </summary>
      public int dbcv_unitmask;
      public short dbcv_flags;
    }

    /// <summary>
    /// These select the name format that SHGetNameFromIDList returns.
    /// </summary>
    public enum SIGDN : uint {
      NORMALDISPLAY = 0,
      PARENTRELATIVEPARSING = 0x80018001,
      DESKTOPABSOLUTEPARSING = 0x80028000,
      PARENTRELATIVEEDITING = 0x80031001,
      DESKTOPABSOLUTEEDITING = 0x8004c000,
      FILESYSPATH = 0x80058000,
      URL = 0x80068000,
      PARENTRELATIVEFORADDRESSBAR = 0x8007c001,
      PARENTRELATIVE = 0x80080001
    }

    public const int WM_DEVICECHANGE = 0x0219; // device change event

    /// <summary>
    /// Flags takes DEVICE_NOTIFY values cast to int. On failure the call returns zero, and because
    /// SetLastError is set, the error code can be read afterwards.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterDeviceNotification(IntPtr hHandle);

    /// <summary>
    /// Returns an HRESULT, where 0 means success. The ID list it returns is shell-allocated memory,
    /// freed with CoTaskMemFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint SHParseDisplayName(string pszName, IntPtr zero, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

    /// <summary>
    /// The returned name string is shell-allocated and freed with CoTaskMemFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint SHGetNameFromIDList(IntPtr pidl, SIGDN sigdnName, out IntPtr ppszName);
  }
}
