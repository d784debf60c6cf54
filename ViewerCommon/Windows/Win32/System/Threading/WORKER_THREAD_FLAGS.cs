/*
 * Option bits that combine with bitwise OR; for example, WT_EXECUTEINWAITTHREAD |
 * WT_EXECUTEONLYONCE = 12.
 */
using System;

namespace Windows.Win32.System.Threading;

/// <content>The <see cref="WORKER_THREAD_FLAGS"/> enum declaration.</content>
[Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum WORKER_THREAD_FLAGS : uint
{
    /// <summary>
    /// Zero, so ORing it in changes nothing, and HasFlag(WT_EXECUTEDEFAULT) returns true for every
    /// value.
    /// </summary>
    WT_EXECUTEDEFAULT = 0u,
    WT_EXECUTEINIOTHREAD = 1u,
    WT_EXECUTEINPERSISTENTTHREAD = 128u,
    WT_EXECUTEINWAITTHREAD = 4u,
    WT_EXECUTELONGFUNCTION = 16u,
    WT_EXECUTEONLYONCE = 8u,
    WT_TRANSFER_IMPERSONATION = 256u,
    WT_EXECUTEINTIMERTHREAD = 32u,
}
