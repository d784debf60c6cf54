namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct WPARAM : global::System.IEquatable<WPARAM>
{
    /// <summary>
    /// Unsigned native width, unlike the signed LPARAM.
    /// </summary>
    public readonly nuint Value;

    public WPARAM(nuint value) => this.Value = value;

    public static WPARAM Null => default;

    /// <summary>
    /// IsNull checks only for zero.
    /// </summary>
    public bool IsNull => Value == default;

    public static implicit operator nuint(WPARAM value) => value.Value;

    public static explicit operator WPARAM(nuint value) => new WPARAM(value);

    public static bool operator ==(WPARAM left, WPARAM right) => left.Value == right.Value;

    public static bool operator !=(WPARAM left, WPARAM right) => !(left == right);

    public bool Equals(WPARAM other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is WPARAM other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
