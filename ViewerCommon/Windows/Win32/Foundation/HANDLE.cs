namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HANDLE : global::System.IEquatable<HANDLE>
{
    public readonly global::System.IntPtr Value;

    public HANDLE(global::System.IntPtr value) => this.Value = value;

    /// <summary>
    /// Null is the zero handle; IsNull tests only for zero, so a sentinel such as -1 counts as
    /// non-null.
    /// </summary>
    public static HANDLE Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Conversion copies the handle value only; nothing here closes or owns the handle.
    /// </summary>
    public static implicit operator global::System.IntPtr(HANDLE value) => value.Value;

    public static explicit operator HANDLE(global::System.IntPtr value) => new HANDLE(value);

    public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

    public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

    public bool Equals(HANDLE other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HANDLE other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
