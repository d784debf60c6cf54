namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
{
    /// <summary>
    /// The header's type and size select this request and must be set before the query.
    /// </summary>
    public DISPLAYCONFIG_DEVICE_INFO_HEADER header;

    public DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS flags;

    public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;

    public ushort edidManufactureId;

    public ushort edidProductCodeId;

    public uint connectorInstance;

    /// <summary>
    /// Fixed 64-character buffer, null-terminated when the name is shorter.
    /// </summary>
    public __char_64 monitorFriendlyDeviceName;

    public __char_128 monitorDevicePath;
}
