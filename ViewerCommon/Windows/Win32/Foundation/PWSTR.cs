namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{" + nameof(DebuggerDisplay) + "}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe readonly partial struct PWSTR : global::System.IEquatable<PWSTR>
{
    public readonly char* Value;

    public PWSTR(char* value) => this.Value = value;

    public static implicit operator char*(PWSTR value) => value.Value;

    public static implicit operator PWSTR(char* value) => new PWSTR(value);

    /// <summary>
    /// Equality compares addresses, not text.
    /// </summary>
    public bool Equals(PWSTR other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is PWSTR other && this.Equals(other);

    public override int GetHashCode() => unchecked((int)this.Value);

    /// <summary>
    /// Reads up to the first null character; a null pointer yields null.
    /// </summary>
    public override string ToString() => this.Value is null ? null : new string(this.Value);

    private string DebuggerDisplay => this.ToString();
}
