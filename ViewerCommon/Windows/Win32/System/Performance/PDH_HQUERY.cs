/*
 * Wraps a native handle pointer in its own type, so it can't stand in for an arbitrary IntPtr
 * without a cast; equality and hashing compare only the pointer value.
 */
namespace Windows.Win32.System.Performance;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct PDH_HQUERY : global::System.IEquatable<PDH_HQUERY>
{
    public readonly global::System.IntPtr Value;

    public PDH_HQUERY(global::System.IntPtr value) => this.Value = value;

    /// <summary>
    /// Null is the default, a zero pointer, which IsNull detects.
    /// </summary>
    public static PDH_HQUERY Null => default;

    public bool IsNull => Value == default;

    public static implicit operator global::System.IntPtr(PDH_HQUERY value) => value.Value;

    /// <summary>
    /// Converting from IntPtr needs an explicit cast, while the reverse is implicit.
    /// </summary>
    public static explicit operator PDH_HQUERY(global::System.IntPtr value) => new PDH_HQUERY(value);

    public static bool operator ==(PDH_HQUERY left, PDH_HQUERY right) => left.Value == right.Value;

    public static bool operator !=(PDH_HQUERY left, PDH_HQUERY right) => !(left == right);

    public bool Equals(PDH_HQUERY other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is PDH_HQUERY other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
