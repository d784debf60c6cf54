/*
 * Gives a pointer-sized handle value its own type; Equals, == and the hash all use the pointer
 * alone, and a zero pointer is Null.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HICON : global::System.IEquatable<HICON>
{
    public readonly global::System.IntPtr Value;

    /// <summary>
    /// Nothing is validated: any pointer, including zero, is accepted.
    /// </summary>
    public HICON(global::System.IntPtr value) => this.Value = value;

    public static HICON Null => default;

    public bool IsNull => Value == default;

    public static implicit operator global::System.IntPtr(HICON value) => value.Value;

    public static explicit operator HICON(global::System.IntPtr value) => new HICON(value);

    public static bool operator ==(HICON left, HICON right) => left.Value == right.Value;

    public static bool operator !=(HICON left, HICON right) => !(left == right);

    public bool Equals(HICON other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HICON other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
