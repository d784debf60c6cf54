/*
 * Unsigned low and signed high halves of a 64-bit adapter identifier.
 */
namespace Windows.Win32.Foundation;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct LUID
{
    public uint LowPart;

    public int HighPart;
}
