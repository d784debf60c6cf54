/*
 * Fraction read as Numerator / Denominator, e.g. 60000/1000 gives 60.
 */
namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_RATIONAL
{
    public uint Numerator;

    public uint Denominator;
}
