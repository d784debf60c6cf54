namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HINSTANCE : global::System.IEquatable<HINSTANCE>
{
    public readonly global::System.IntPtr Value;

    public HINSTANCE(global::System.IntPtr value) => this.Value = value;

    /// <summary>
    /// Null is the zero value; IsNull checks only for zero.
    /// </summary>
    public static HINSTANCE Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Converting to IntPtr copies the value; the module it identifies is not loaded or freed here.
    /// </summary>
    public static implicit operator global::System.IntPtr(HINSTANCE value) => value.Value;

    public static explicit operator HINSTANCE(global::System.IntPtr value) => new HINSTANCE(value);

    public static bool operator ==(HINSTANCE left, HINSTANCE right) => left.Value == right.Value;

    public static bool operator !=(HINSTANCE left, HINSTANCE right) => !(left == right);

    public bool Equals(HINSTANCE other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HINSTANCE other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
