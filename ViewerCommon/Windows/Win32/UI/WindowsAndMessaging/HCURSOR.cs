/*
 * Holds a handle value as a pointer in a distinct struct; two instances are equal exactly when
 * their pointers match, and the zero pointer counts as Null.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HCURSOR : global::System.IEquatable<HCURSOR>
{
    public readonly global::System.IntPtr Value;

    public HCURSOR(global::System.IntPtr value) => this.Value = value;

    public static HCURSOR Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Passes to any IntPtr parameter without a cast, while building one from an IntPtr needs an
    /// explicit cast.
    /// </summary>
    public static implicit operator global::System.IntPtr(HCURSOR value) => value.Value;

    public static explicit operator HCURSOR(global::System.IntPtr value) => new HCURSOR(value);

    public static bool operator ==(HCURSOR left, HCURSOR right) => left.Value == right.Value;

    public static bool operator !=(HCURSOR left, HCURSOR right) => !(left == right);

    public bool Equals(HCURSOR other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HCURSOR other && this.Equals(other);

    /// <summary>
    /// Hashing the pointer keeps equal handles in the same bucket of a dictionary or set.
    /// </summary>
    public override int GetHashCode() => this.Value.GetHashCode();
}
