namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HWND : global::System.IEquatable<HWND>
{
    public readonly global::System.IntPtr Value;

    public HWND(global::System.IntPtr value) => this.Value = value;

    /// <summary>
    /// Null is the zero handle; IsNull checks only for zero, not whether the window still exists.
    /// </summary>
    public static HWND Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Conversion copies the raw value; a stale handle keeps comparing equal to its old value.
    /// </summary>
    public static implicit operator global::System.IntPtr(HWND value) => value.Value;

    public static explicit operator HWND(global::System.IntPtr value) => new HWND(value);

    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

    public static bool operator !=(HWND left, HWND right) => !(left == right);

    public bool Equals(HWND other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HWND other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
