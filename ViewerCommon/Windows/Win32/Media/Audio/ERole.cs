namespace Windows.Win32.Media.Audio;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum ERole
{
    eConsole = 0,

    eMultimedia = 1,

    eCommunications = 2,

    ERole_enum_count = 3,
}
