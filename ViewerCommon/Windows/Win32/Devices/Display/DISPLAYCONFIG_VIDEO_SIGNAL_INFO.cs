using System.Runtime.InteropServices;

namespace Windows.Win32.Devices.Display;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
{
    /// <summary>
    /// pixelRate is eight bytes, so the fields that follow sit at offsets the native layout
    /// expects.
    /// </summary>
    public ulong pixelRate;

    public DISPLAYCONFIG_RATIONAL hSyncFreq;

    public DISPLAYCONFIG_RATIONAL vSyncFreq;

    public DISPLAYCONFIG_2DREGION activeSize;

    public DISPLAYCONFIG_2DREGION totalSize;

    /// <summary>
    /// videoStandard and AdditionalSignalInfo share the same four bytes; which one to read depends
    /// on the signal description.
    /// </summary>
    public _Anonymous_e__Union Anonymous;

    public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public _AdditionalSignalInfo_e__Struct AdditionalSignalInfo;

        [FieldOffset(0)]
        public uint videoStandard;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        public struct _AdditionalSignalInfo_e__Struct
        {
            /// <summary>
            /// Packed bits with no accessors; decode them by shifting and masking.
            /// </summary>
            public uint _bitfield;
        }
    }
}
