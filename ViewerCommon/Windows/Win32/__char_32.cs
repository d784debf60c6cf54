using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

/// <summary>
/// Represents a fixed inline buffer of 32 char values (0 through 31).
/// </summary>
[InlineArray(SpanLength)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct __char_32
{
    private char _0;

    private const int SpanLength = 32;

    public readonly int Length => SpanLength;

    /// <summary>Get a readonly span over the data.</summary>
    [UnscopedRef]
    public readonly ReadOnlySpan<char> AsReadOnlySpan() => MemoryMarshal.CreateReadOnlySpan(in _0, SpanLength);

    /// <summary>Returns the characters up to the first null terminator.</summary>
    public override readonly string ToString()
    {
        ReadOnlySpan<char> value = AsReadOnlySpan();
        int terminator = value.IndexOf('\0');
        return new string(terminator < 0 ? value : value[..terminator]);
    }
}
