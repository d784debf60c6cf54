/*
 * Format codes that each select one PDH_FMT_COUNTERVALUE union member: LONG, DOUBLE or LARGE.
 */
namespace Windows.Win32.System.Performance;

/// <content>The <see cref="PDH_FMT"/> enum declaration.</content>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum PDH_FMT : uint
{
    PDH_FMT_DOUBLE = 512u,
    PDH_FMT_LARGE = 1024u,
    PDH_FMT_LONG = 256u,
}
