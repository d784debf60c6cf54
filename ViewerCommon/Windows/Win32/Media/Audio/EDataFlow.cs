namespace Windows.Win32.Media.Audio;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum EDataFlow
{
    eRender = 0,

    eCapture = 1,

    eAll = 2,

    EDataFlow_enum_count = 3,
}
