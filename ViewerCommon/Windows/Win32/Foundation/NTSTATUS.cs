namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct NTSTATUS : global::System.IEquatable<NTSTATUS>
{
    public readonly int Value;

    public NTSTATUS(int value) => this.Value = value;

    /// <summary>
    /// Zero is the success status, so IsNull being true here means success rather than an absent
    /// value.
    /// </summary>
    public static NTSTATUS Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Negative values are errors; compare the int for severity checks.
    /// </summary>
    public static implicit operator int(NTSTATUS value) => value.Value;

    public static explicit operator NTSTATUS(int value) => new NTSTATUS(value);

    public static bool operator ==(NTSTATUS left, NTSTATUS right) => left.Value == right.Value;

    public static bool operator !=(NTSTATUS left, NTSTATUS right) => !(left == right);

    public bool Equals(NTSTATUS other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is NTSTATUS other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
