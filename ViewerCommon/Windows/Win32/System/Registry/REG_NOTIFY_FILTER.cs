/*
 * Notification filter bits combinable with bitwise OR; for example, REG_NOTIFY_CHANGE_NAME |
 * REG_NOTIFY_CHANGE_LAST_SET = 5.
 */
using System;

namespace Windows.Win32.System.Registry;

/// <content>The <see cref="REG_NOTIFY_FILTER"/> enum declaration.</content>
[Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum REG_NOTIFY_FILTER : uint
{
    REG_NOTIFY_CHANGE_NAME = 1u,
    REG_NOTIFY_CHANGE_ATTRIBUTES = 2u,
    REG_NOTIFY_CHANGE_LAST_SET = 4u,
    REG_NOTIFY_CHANGE_SECURITY = 8u,
    /// <summary>
    /// Lies far above the four change bits (1 to 8), so it can be added to any combination of them.
    /// </summary>
    REG_NOTIFY_THREAD_AGNOSTIC = 268435456u,
}
