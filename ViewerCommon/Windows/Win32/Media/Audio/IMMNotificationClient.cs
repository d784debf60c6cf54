using System.Runtime.InteropServices;

namespace Windows.Win32.Media.Audio;

[Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport()]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public interface IMMNotificationClient
{
    void OnDeviceStateChanged(Windows.Win32.Foundation.PCWSTR pwstrDeviceId, DEVICE_STATE dwNewState);

    void OnDeviceAdded(Windows.Win32.Foundation.PCWSTR pwstrDeviceId);

    void OnDeviceRemoved(Windows.Win32.Foundation.PCWSTR pwstrDeviceId);

    void OnDefaultDeviceChanged(EDataFlow flow, ERole role, Windows.Win32.Foundation.PCWSTR pwstrDefaultDeviceId);

    void OnPropertyValueChanged(Windows.Win32.Foundation.PCWSTR pwstrDeviceId, Windows.Win32.Foundation.PROPERTYKEY key);
}
