namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HRESULT : global::System.IEquatable<HRESULT>
{
    public readonly int Value;

    public HRESULT(int value) => this.Value = value;

    public static implicit operator int(HRESULT value) => value.Value;

    public static explicit operator HRESULT(int value) => new HRESULT(value);

    public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

    public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

    public bool Equals(HRESULT other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HRESULT other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Eight hex digits of the raw bits: -2147467259 prints as 0x80004005.
    /// </summary>
    public override string ToString() => string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "0x{0:X8}", this.Value);

    /// <summary>
    /// The sign bit decides: 0 and 1 both succeed, and any code with the top bit set fails.
    /// </summary>
    public bool Succeeded => this.Value >= 0;

    public bool Failed => this.Value < 0;

    /// <summary>
    /// Throws only for failure codes and returns this unchanged on success, so calls can chain; -1
    /// tells the marshaller to ignore the thread's current error info.
    /// </summary>
    public HRESULT ThrowOnFailure(nint errorInfo = -1)
    {
        global::System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(this.Value, errorInfo);
        return this;
    }
}
