/*
 * Native-layout record for a parameter's default value, a byte count plus a VARIANT, reached
 * through PARAMDESC_unmanaged.pparamdescex.
 */
namespace Windows.Win32.System.Ole;

/// <content>The <see cref="PARAMDESCEX_unmanaged"/> struct declaration.</content>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct PARAMDESCEX_unmanaged
{
    public uint cBytes;

    public Windows.Win32.System.Variant.VARIANT_unmanaged varDefaultValue;
}
