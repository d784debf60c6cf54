namespace Windows.Win32.Storage.FileSystem;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct VS_FIXEDFILEINFO
{
    public uint dwSignature;

    public uint dwStrucVersion;

    public uint dwFileVersionMS;

    public uint dwFileVersionLS;

    public uint dwProductVersionMS;

    public uint dwProductVersionLS;

    public uint dwFileFlagsMask;

    public uint dwFileFlags;

    public uint dwFileOS;

    public uint dwFileType;

    public uint dwFileSubtype;

    public uint dwFileDateMS;

    public uint dwFileDateLS;
}
