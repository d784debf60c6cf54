namespace Windows.Win32.Media.Audio;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum DEVICE_STATE : uint
{
    DEVICE_STATE_ACTIVE = 0x00000001,

    DEVICE_STATE_DISABLED = 0x00000002,

    DEVICE_STATE_NOTPRESENT = 0x00000004,

    DEVICE_STATE_UNPLUGGED = 0x00000008,

    DEVICE_STATEMASK_ALL = 0x0000000F,
}
