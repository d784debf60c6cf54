namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct LRESULT : global::System.IEquatable<LRESULT>
{
    /// <summary>
    /// Signed native width, matching the window procedure's return type.
    /// </summary>
    public readonly nint Value;

    public LRESULT(nint value) => this.Value = value;

    /// <summary>
    /// Null is zero, which many messages also use to mean handled.
    /// </summary>
    public static LRESULT Null => default;

    public bool IsNull => Value == default;

    public static implicit operator nint(LRESULT value) => value.Value;

    public static explicit operator LRESULT(nint value) => new LRESULT(value);

    public static bool operator ==(LRESULT left, LRESULT right) => left.Value == right.Value;

    public static bool operator !=(LRESULT left, LRESULT right) => !(left == right);

    public bool Equals(LRESULT other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is LRESULT other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
