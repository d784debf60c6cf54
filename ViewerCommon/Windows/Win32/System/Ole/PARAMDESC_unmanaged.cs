/*
 * Native-layout parameter description pairing PARAMFLAGS with a raw pointer to a
 * PARAMDESCEX_unmanaged.
 */
namespace Windows.Win32.System.Ole;

/// <content>The <see cref="PARAMDESC_unmanaged"/> struct declaration.</content>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct PARAMDESC_unmanaged
{
    /// <summary>
    /// A raw pointer, so reading it requires an unsafe context.
    /// </summary>
    public unsafe PARAMDESCEX_unmanaged* pparamdescex;

    public PARAMFLAGS wParamFlags;
}
