namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct LPARAM : global::System.IEquatable<LPARAM>
{
    /// <summary>
    /// Signed native width: 4 bytes in a 32-bit process, 8 in a 64-bit one.
    /// </summary>
    public readonly nint Value;

    public LPARAM(nint value) => this.Value = value;

    /// <summary>
    /// Null means a zero value; zero may still be a meaningful parameter.
    /// </summary>
    public static LPARAM Null => default;

    public bool IsNull => Value == default;

    public static implicit operator nint(LPARAM value) => value.Value;

    public static explicit operator LPARAM(nint value) => new LPARAM(value);

    public static bool operator ==(LPARAM left, LPARAM right) => left.Value == right.Value;

    public static bool operator !=(LPARAM left, LPARAM right) => !(left == right);

    public bool Equals(LPARAM other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is LPARAM other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
