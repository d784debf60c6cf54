namespace Windows.Win32.Graphics.Gdi;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HBRUSH : global::System.IEquatable<HBRUSH>
{
    public readonly global::System.IntPtr Value;

    public HBRUSH(global::System.IntPtr value) => this.Value = value;

    /// <summary>
    /// Null is the zero handle; IsNull checks only for zero.
    /// </summary>
    public static HBRUSH Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Converting copies the handle value only; nothing here deletes the brush, so whoever created
    /// it keeps ownership.
    /// </summary>
    public static implicit operator global::System.IntPtr(HBRUSH value) => value.Value;

    public static explicit operator HBRUSH(global::System.IntPtr value) => new HBRUSH(value);

    public static bool operator ==(HBRUSH left, HBRUSH right) => left.Value == right.Value;

    public static bool operator !=(HBRUSH left, HBRUSH right) => !(left == right);

    public bool Equals(HBRUSH other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HBRUSH other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
