namespace Windows.Win32.Graphics.Gdi;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public readonly partial struct HMONITOR : global::System.IEquatable<HMONITOR>
{
    public readonly global::System.IntPtr Value;

    public HMONITOR(global::System.IntPtr value) => this.Value = value;

    /// <summary>
    /// Null is the zero handle; with the nearest-monitor flag that DpiUtils passes, MonitorFromRect
    /// returns a monitor rather than Null.
    /// </summary>
    public static HMONITOR Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Converting copies the value only; monitor handles need no release.
    /// </summary>
    public static implicit operator global::System.IntPtr(HMONITOR value) => value.Value;

    public static explicit operator HMONITOR(global::System.IntPtr value) => new HMONITOR(value);

    public static bool operator ==(HMONITOR left, HMONITOR right) => left.Value == right.Value;

    public static bool operator !=(HMONITOR left, HMONITOR right) => !(left == right);

    public bool Equals(HMONITOR other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is HMONITOR other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
