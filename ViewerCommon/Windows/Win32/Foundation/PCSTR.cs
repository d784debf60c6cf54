namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{" + nameof(DebuggerDisplay) + "}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public unsafe readonly partial struct PCSTR : global::System.IEquatable<PCSTR>
{
    public readonly byte* Value;

    public PCSTR(byte* value) => this.Value = value;

    public static implicit operator byte*(PCSTR value) => value.Value;

    public static implicit operator PCSTR(byte* value) => new PCSTR(value);

    /// <summary>
    /// Equality compares addresses, not text; two copies of the same string differ.
    /// </summary>
    public bool Equals(PCSTR other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is PCSTR other && this.Equals(other);

    /// <summary>
    /// The hash truncates the pointer to 32 bits, consistent with address equality.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    /// <summary>
    /// Reads up to the first zero byte and decodes with Encoding.Default; a null pointer yields
    /// null, not an empty string.
    /// </summary>
    public override string ToString() => this.Value is null ? null : new string((sbyte*)this.Value, 0, global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpanFromNullTerminated(this.Value).Length, global::System.Text.Encoding.Default);

    private string DebuggerDisplay => this.ToString();
}
