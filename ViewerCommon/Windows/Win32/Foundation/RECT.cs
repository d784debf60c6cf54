namespace Windows.Win32.Foundation;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct RECT
{
    public int left;

    public int top;

    /// <summary>
    /// right and bottom are exclusive: left 10 and right 30 make a width of 20.
    /// </summary>
    public int right;

    public int bottom;
}
