/*
 * Allocation-type bits, combinable with bitwise OR because of [Flags]; for example, MEM_COMMIT |
 * MEM_RESERVE = 4096 + 8192 = 12288.
 */
using System;

namespace Windows.Win32.System.Memory;

/// <content>The <see cref="VIRTUAL_ALLOCATION_TYPE"/> enum declaration.</content>
[Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum VIRTUAL_ALLOCATION_TYPE : uint
{
    MEM_COMMIT = 4096u,
    MEM_RESERVE = 8192u,
    MEM_RESET = 524288u,
    MEM_RESET_UNDO = 16777216u,
    MEM_REPLACE_PLACEHOLDER = 16384u,
    MEM_LARGE_PAGES = 536870912u,
    MEM_RESERVE_PLACEHOLDER = 262144u,
    MEM_FREE = 65536u,
}
