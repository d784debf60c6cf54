using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Variant;
using Com = Windows.Win32.System.Com;


namespace Windows.Win32.System.Power
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public struct POWERBROADCAST_SETTING
    {
#pragma warning disable 1591

        public global::System.Guid PowerSetting;
        public uint DataLength;
        public VariableLengthInlineArray<byte> Data;

#pragma warning restore 1591

        public static unsafe int SizeOf(int count)
        {
            int size;
            size = sizeof(POWERBROADCAST_SETTING);

            if (count > 1)
            {
                size += checked((count - 1));
            }
            else if (count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            return size;
        }
    }
}

namespace Windows.Win32.System.Diagnostics.Debug
{
    public struct __M128A_26
    {
        private const int SpanLength = 26;
        public M128A _0;
        public M128A _1;
        public M128A _2;
        public M128A _3;
        public M128A _4;
        public M128A _5;
        public M128A _6;
        public M128A _7;
        public M128A _8;
        public M128A _9;
        public M128A _10;
        public M128A _11;
        public M128A _12;
        public M128A _13;
        public M128A _14;
        public M128A _15;
        public M128A _16;
        public M128A _17;
        public M128A _18;
        public M128A _19;
        public M128A _20;
        public M128A _21;
        public M128A _22;
        public M128A _23;
        public M128A _24;
        public M128A _25;

        public readonly int Length
            => SpanLength;

        [UnscopedRef]
        public Span<M128A> AsSpan()
            => MemoryMarshal.CreateSpan(ref this._0, SpanLength);

        [UnscopedRef]
        public readonly ReadOnlySpan<M128A> AsReadOnlySpan()
            => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in this._0), SpanLength);

        public static implicit operator __M128A_26(ReadOnlySpan<M128A> value)
        {
            __M128A_26 result;
            Unsafe.SkipInit(out result);
            value.CopyTo(result.AsSpan());
            var uninitializedCount = SpanLength - value.Length;
            result.AsSpan().Slice(value.Length, uninitializedCount).Clear();
            return result;
        }
    }

    public struct __M128A_8
    {
        private const int SpanLength = 8;
        public M128A _0;
        public M128A _1;
        public M128A _2;
        public M128A _3;
        public M128A _4;
        public M128A _5;
        public M128A _6;
        public M128A _7;

        public readonly int Length
            => 8;

        [UnscopedRef]
        public Span<M128A> AsSpan()
            => MemoryMarshal.CreateSpan(ref this._0, 8);

        [UnscopedRef]
        public readonly ReadOnlySpan<M128A> AsReadOnlySpan()
            => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in this._0), 8);

        public static implicit operator __M128A_8(ReadOnlySpan<M128A> value)
        {
            __M128A_8 result;
            Unsafe.SkipInit(out result);
            value.CopyTo(result.AsSpan());
            var uninitializedCount = 8 - value.Length;
            result.AsSpan().Slice(value.Length, uninitializedCount).Clear();
            return result;
        }
    }

    public struct __M128A_16
    {
        private const int SpanLength = 16;
        public M128A _0;
        public M128A _1;
        public M128A _2;
        public M128A _3;
        public M128A _4;
        public M128A _5;
        public M128A _6;
        public M128A _7;
        public M128A _8;
        public M128A _9;
        public M128A _10;
        public M128A _11;
        public M128A _12;
        public M128A _13;
        public M128A _14;
        public M128A _15;

        public readonly int Length
            => SpanLength;

        [UnscopedRef]
        public Span<M128A> AsSpan()
            => MemoryMarshal.CreateSpan(ref this._0, SpanLength);

        [UnscopedRef]
        public readonly ReadOnlySpan<M128A> AsReadOnlySpan()
            => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in this._0), SpanLength);

        public static implicit operator __M128A_16(ReadOnlySpan<M128A> value)
        {
            __M128A_16 result;
            Unsafe.SkipInit(out result);
            value.CopyTo(result.AsSpan());
            var uninitializedCount = SpanLength - value.Length;
            result.AsSpan().Slice(value.Length, uninitializedCount).Clear();
            return result;
        }
    }

    public struct __M128A_2
    {
        private const int SpanLength = 2;
        public M128A _0;
        public M128A _1;

        public readonly int Length
            => 2;

        [UnscopedRef]
        public Span<M128A> AsSpan()
            => MemoryMarshal.CreateSpan(ref this._0, 2);

        [UnscopedRef]
        public readonly ReadOnlySpan<M128A> AsReadOnlySpan()
            => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in this._0), 2);

        public static implicit operator __M128A_2(ReadOnlySpan<M128A> value)
        {
            __M128A_2 result;
            Unsafe.SkipInit(out result);
            value.CopyTo(result.AsSpan());
            var uninitializedCount = 2 - value.Length;
            result.AsSpan().Slice(value.Length, uninitializedCount).Clear();
            return result;
        }
    }
}

namespace Windows.Win32.System.Ole
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public struct ARRAYDESC
    {
#pragma warning disable 1591

        public Com.TYPEDESC tdescElem;
        public ushort cDims;
        public VariableLengthInlineArray<Com.SAFEARRAYBOUND> rgbounds;

#pragma warning restore 1591

        public static unsafe int SizeOf(int count)
        {
            int size;
            size = sizeof(ARRAYDESC);

            if (count > 1)
            {
                size += checked((count - 1) * sizeof(Com.SAFEARRAYBOUND));
            }
            else if (count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            return size;
        }
    }

    [Guid("0000002F-0000-0000-C000-000000000046")]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public unsafe partial struct IRecordInfo_unmanaged : IComIID
    {
        private void** lpVtbl;

        /// <inheritdoc cref="IUnknown.QueryInterface" />
        public HRESULT QueryInterface<T>(out T ppvObject)
            where T : class
        {
            void* local_ppvObject = default;
            try
            {
                var __local_iid = typeof(T).GUID;
                var __retVal = this.QueryInterface(&__local_iid, &local_ppvObject);
                ppvObject = local_ppvObject == default ? default : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObject);
                return __retVal;
            }
            finally
            {
                if (local_ppvObject != default)
                    Marshal.Release((nint)local_ppvObject);
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetGuid(out Guid pguid)
        {
            fixed (Guid* local_pguid = &pguid)
            {
                this.GetGuid(local_pguid);
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetName(out SysFreeStringSafeHandle pbstrName)
        {
            pbstrName = new SysFreeStringSafeHandle((nint)0, ownsHandle: true);
            BSTR local_pbstrName;
            this.GetName(&local_pbstrName);
            Marshal.InitHandle(pbstrName, (nint)local_pbstrName);
        }

        /// <param name="pvData"><inheritdoc cref="PVOID" path="/summary/node()" /></param>
        /// <param name="szFieldName"><inheritdoc cref="PCWSTR" path="/summary/node()" /></param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetField(void* pvData, string szFieldName, out VARIANT_unmanaged pvarField)
        {
            fixed (char* local_szFieldName = szFieldName)
            {
                this.GetField(pvData, (PCWSTR)local_szFieldName, out pvarField);
            }
        }

        /// <param name="pvData"><inheritdoc cref="PVOID" path="/summary/node()" /></param>
        /// <param name="szFieldName"><inheritdoc cref="PCWSTR" path="/summary/node()" /></param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetFieldNoCopy(void* pvData, string szFieldName, out VARIANT_unmanaged pvarField, out void* ppvDataCArray)
        {
            fixed (void** local_ppvDataCArray = &ppvDataCArray)
            fixed (char* local_szFieldName = szFieldName)
            {
                this.GetFieldNoCopy(pvData, (PCWSTR)local_szFieldName, out pvarField, local_ppvDataCArray);
            }
        }

        /// <param name="szFieldName"><inheritdoc cref="PCWSTR" path="/summary/node()" /></param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void PutField(uint wFlags, void* pvData, string szFieldName, in VARIANT_unmanaged pvarField)
        {
            fixed (char* local_szFieldName = szFieldName)
            {
                this.PutField(wFlags, pvData, (PCWSTR)local_szFieldName, in pvarField);
            }
        }

        /// <param name="szFieldName"><inheritdoc cref="PCWSTR" path="/summary/node()" /></param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void PutFieldNoCopy(uint wFlags, void* pvData, string szFieldName, in VARIANT_unmanaged pvarField)
        {
            fixed (char* local_szFieldName = szFieldName)
            {
                this.PutFieldNoCopy(wFlags, pvData, (PCWSTR)local_szFieldName, in pvarField);
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetFieldNames(ref uint pcNames, Span<BSTR> rgBstrNames)
        {
            fixed (BSTR* local_rgBstrNames = &rgBstrNames.GetPinnableReference())
            {
                this.GetFieldNames(ref pcNames, local_rgBstrNames);
            }
        }

        /// <param name="ppvDest"><inheritdoc cref="IRecordInfo.RecordCreateCopy(void*, void**)" path="/param[@name='ppvDest']/node()" /></param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void RecordCreateCopy(void* pvSource, out void* ppvDest)
        {
            fixed (void** local_ppvDest = &ppvDest)
            {
                this.RecordCreateCopy(pvSource, local_ppvDest);
            }
        }

        public static readonly Guid IID_Guid = new Guid(0x0000002F, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
    }

}

namespace Windows.Win32.System.Com
{
    [Guid("00020400-0000-0000-C000-000000000046")]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public unsafe partial struct IDispatch_unmanaged : IComIID
    {
        private void** lpVtbl;

        /// <inheritdoc cref="IUnknown.QueryInterface" />
        public HRESULT QueryInterface<T>(out T ppvObject)
            where T : class
        {
            void* local_ppvObject = default;
            try
            {
                var __local_iid = typeof(T).GUID;
                var __retVal = this.QueryInterface(&__local_iid, &local_ppvObject);
                ppvObject = local_ppvObject == default ? default : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObject);
                return __retVal;
            }
            finally
            {
                if (local_ppvObject != default)
                    Marshal.Release((nint)local_ppvObject);
            }
        }

        public void GetIDsOfNames(in Guid riid, ReadOnlySpan<PWSTR> rgszNames, uint lcid, out int rgDispId)
        {
            fixed (PWSTR* local_rgszNames = &rgszNames.GetPinnableReference())
            fixed (Guid* local_riid = &riid)
            {
                this.GetIDsOfNames(local_riid, local_rgszNames, unchecked((uint)rgszNames.Length), lcid, out rgDispId);
            }
        }

        /// <param name="wFlags"><inheritdoc cref="DISPATCH_FLAGS" path="/summary/node()" /></param>
        /// <param name="puArgErr"><inheritdoc cref="IDispatch.Invoke(int, Guid*, uint, DISPATCH_FLAGS, DISPPARAMS*, VARIANT*, EXCEPINFO*, uint*)" path="/param[@name='puArgErr']/node()" /></param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void Invoke(int dispIdMember, in Guid riid, uint lcid, DISPATCH_FLAGS wFlags, in DISPPARAMS_unmanaged pDispParams, out VARIANT_unmanaged pVarResult, out EXCEPINFO_unmanaged pExcepInfo, out uint puArgErr)
        {
            fixed (uint* local_puArgErr = &puArgErr)
            fixed (Guid* local_riid = &riid)
            {
                this.Invoke(dispIdMember, local_riid, lcid, wFlags, in pDispParams, out pVarResult, out pExcepInfo, local_puArgErr);
            }
        }

        /// <param name="pVarResult"><inheritdoc cref="IDispatch.Invoke(int, Guid*, uint, DISPATCH_FLAGS, DISPPARAMS*, VARIANT*, EXCEPINFO*, uint*)" path="/param[@name='pVarResult']/node()" /></param>
        /// <param name="pExcepInfo"><inheritdoc cref="IDispatch.Invoke(int, Guid*, uint, DISPATCH_FLAGS, DISPPARAMS*, VARIANT*, EXCEPINFO*, uint*)" path="/param[@name='pExcepInfo']/node()" /></param>
        public void Invoke(int dispIdMember, in Guid riid, uint lcid, DISPATCH_FLAGS wFlags, in DISPPARAMS_unmanaged pDispParams, out VARIANT_unmanaged pVarResult, out EXCEPINFO_unmanaged pExcepInfo)
        {
            fixed (Guid* local_riid = &riid)
            {
                this.Invoke(dispIdMember, local_riid, lcid, wFlags, in pDispParams, out pVarResult, out pExcepInfo
#pragma warning disable CS0618
                    , null
#pragma warning restore CS0618
                    );
            }
        }

        public static readonly Guid IID_Guid = new Guid(0x00020400, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
    }

}

namespace Windows.Win32.System.Com
{
    [Guid("0000000C-0000-0000-C000-000000000046")]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public unsafe partial struct IStream_unmanaged : IComIID
    {
        private void** lpVtbl;

        /// <inheritdoc cref="IUnknown.QueryInterface" />
        public HRESULT QueryInterface<T>(out T ppvObject)
            where T : class
        {
            void* local_ppvObject = default;
            try
            {
                var __local_iid = typeof(T).GUID;
                var __retVal = this.QueryInterface(&__local_iid, &local_ppvObject);
                ppvObject = local_ppvObject == default ? default : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObject);
                return __retVal;
            }
            finally
            {
                if (local_ppvObject != default)
                    Marshal.Release((nint)local_ppvObject);
            }
        }

        /// <param name="pv"><inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" path="/param[@name='pv']/node()" /></param>
        /// <param name="pcbRead"><inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" path="/param[@name='pcbRead']/node()" /></param>
        public unsafe Windows.Win32.Foundation.HRESULT Read(Span<byte> pv, out uint pcbRead)
        {
            fixed (uint* local_pcbRead = &pcbRead)
            fixed (byte* local_pv = &pv.GetPinnableReference())
            {
                var __retVal = this.Read(local_pv, unchecked((uint)pv.Length), local_pcbRead);
                return __retVal;
            }
        }

        /// <param name="pv"><inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" path="/param[@name='pv']/node()" /></param>
        /// <returns><para><c>HRESULT</c>: <inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" path="/returns/node()" /></para></returns>
        public unsafe Windows.Win32.Foundation.HRESULT Read(Span<byte> pv)
        {
            fixed (byte* local_pv = &pv.GetPinnableReference())
            {
                var __retVal = this.Read(local_pv, unchecked((uint)pv.Length), default);
                return __retVal;
            }
        }

        /// <param name="pv"><inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" path="/param[@name='pv']/node()" /></param>
        /// <param name="pcbWritten"><inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" path="/param[@name='pcbWritten']/node()" /></param>
        public unsafe Windows.Win32.Foundation.HRESULT Write(
            ReadOnlySpan<byte> pv,
            out uint pcbWritten)
        {
            fixed (uint* local_pcbWritten = &pcbWritten)
            fixed (byte* local_pv = &pv.GetPinnableReference())
            {
                var __retVal = this.Write(local_pv, unchecked((uint)pv.Length), local_pcbWritten);
                return __retVal;
            }
        }

        /// <param name="pv"><inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" path="/param[@name='pv']/node()" /></param>
        /// <returns><para><c>HRESULT</c>: <inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" path="/returns/node()" /></para></returns>
        public unsafe Windows.Win32.Foundation.HRESULT Write(ReadOnlySpan<byte> pv)
        {
            fixed (byte* local_pv = &pv.GetPinnableReference())
            {
                var __retVal = this.Write(local_pv, unchecked((uint)pv.Length), default);
                return __retVal;
            }
        }

        /// <param name="dlibMove">The displacement to be added to the location pointed by <paramref name="dwOrigin" />. If <paramref name="dwOrigin" /> is <see cref="global::System.IO.SeekOrigin.Begin" />, this parameter is interpreted as an unsigned value.</param>
        /// <param name="dwOrigin">The origin for the displacement specified in <paramref name="dlibMove" />.</param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public unsafe void Seek(long dlibMove, global::System.IO.SeekOrigin dwOrigin, out ulong plibNewPosition)
        {
            fixed (ulong* local_plibNewPosition = &plibNewPosition)
            {
                this.Seek(dlibMove, dwOrigin, local_plibNewPosition);
            }
        }

        /// <param name="dlibMove">The displacement to be added to the location pointed by <paramref name="dwOrigin" />. If <paramref name="dwOrigin" /> is <see cref="global::System.IO.SeekOrigin.Begin" />, this parameter is interpreted as an unsigned value.</param>
        /// <param name="dwOrigin">The origin for the displacement specified in <paramref name="dlibMove" />.</param>
        public unsafe void Seek(long dlibMove, global::System.IO.SeekOrigin dwOrigin)
        {
            this.Seek(dlibMove, dwOrigin, (ulong*)0);
        }

        /// <param name="pstm"><inheritdoc cref="IStream.CopyTo(IStream, ulong, ulong*, ulong*)" path="/param[@name='pstm']/node()" /></param>
        /// <param name="cb"><inheritdoc cref="IStream.CopyTo(IStream, ulong, ulong*, ulong*)" path="/param[@name='cb']/node()" /></param>
        /// <param name="pcbRead">[out] Pointer to the number of bytes that were actually read from the source. If you're not interested in this value, you can pass NULL.</param>
        /// <param name="pcbWritten">[out] Pointer to the number of bytes that were actually written to the destination. If you're not interested in this value, you can pass NULL.</param>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public unsafe void CopyTo(IStream_unmanaged* pstm, ulong cb, out ulong pcbRead, out ulong pcbWritten)
        {
            fixed (ulong* local_pcbWritten = &pcbWritten)
            fixed (ulong* local_pcbRead = &pcbRead)
            {
                this.CopyTo(pstm, cb, local_pcbRead, local_pcbWritten);
            }
        }

        /// <param name="pstm"><inheritdoc cref="IStream.CopyTo(IStream, ulong, ulong*, ulong*)" path="/param[@name='pstm']/node()" /></param>
        /// <param name="cb"><inheritdoc cref="IStream.CopyTo(IStream, ulong, ulong*, ulong*)" path="/param[@name='cb']/node()" /></param>
        public unsafe void CopyTo(IStream_unmanaged* pstm, ulong cb)
        {
            this.CopyTo(pstm, cb, (ulong*)0, (ulong*)0);
        }

        /// <inheritdoc cref="IStream.Stat(STATSTG*, uint)" path="/param[@name='pstatstg']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public unsafe void Stat(out STATSTG pstatstg, uint grfStatFlag)
        {
            fixed (STATSTG* local_pstatstg = &pstatstg)
            {
                this.Stat(local_pstatstg, grfStatFlag);
            }
        }

        public static readonly Guid IID_Guid = new Guid(0x0000000C, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
    }

}

namespace Windows.Win32.System.Com
{
    [Guid("00020403-0000-0000-C000-000000000046")]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public unsafe partial struct ITypeComp_unmanaged : IComIID
    {
        private void** lpVtbl;

        /// <inheritdoc cref="IUnknown.QueryInterface" />
        public HRESULT QueryInterface<T>(out T ppvObject)
            where T : class
        {
            void* local_ppvObject = default;
            try
            {
                var __local_iid = typeof(T).GUID;
                var __retVal = this.QueryInterface(&__local_iid, &local_ppvObject);
                ppvObject = local_ppvObject == default ? default : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObject);
                return __retVal;
            }
            finally
            {
                if (local_ppvObject != default)
                    Marshal.Release((nint)local_ppvObject);
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void Bind(PWSTR szName, uint lHashVal, ushort wFlags, out ITypeInfo_unmanaged* ppTInfo, out DESCKIND pDescKind, out BINDPTR_unmanaged pBindPtr)
        {
            fixed (DESCKIND* local_pDescKind = &pDescKind)
            {
                this.Bind(szName, lHashVal, wFlags, out ppTInfo, local_pDescKind, out pBindPtr);
            }
        }

        public static readonly Guid IID_Guid = new Guid(0x00020403, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
    }

}

namespace Windows.Win32.System.Com
{
    [Guid("00020401-0000-0000-C000-000000000046")]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    public unsafe partial struct ITypeInfo_unmanaged : IComIID
    {
        private void** lpVtbl;

        /// <inheritdoc cref="IUnknown.QueryInterface" />
        public HRESULT QueryInterface<T>(out T ppvObject)
            where T : class
        {
            void* local_ppvObject = default;
            try
            {
                var __local_iid = typeof(T).GUID;
                var __retVal = this.QueryInterface(&__local_iid, &local_ppvObject);
                ppvObject = local_ppvObject == default ? default : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObject);
                return __retVal;
            }
            finally
            {
                if (local_ppvObject != default)
                    Marshal.Release((nint)local_ppvObject);
            }
        }

        /// <inheritdoc cref="ITypeInfo.GetTypeAttr(TYPEATTR**)" path="/param[@name='ppTypeAttr']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetTypeAttr(out TYPEATTR* ppTypeAttr)
        {
            fixed (TYPEATTR** local_ppTypeAttr = &ppTypeAttr)
            {
                this.GetTypeAttr(local_ppTypeAttr);
            }
        }

        public void GetNames(int memid, Span<BSTR> rgBstrNames, out uint pcNames)
        {
            fixed (BSTR* local_rgBstrNames = &rgBstrNames.GetPinnableReference())
            {
                this.GetNames(memid, local_rgBstrNames, unchecked((uint)rgBstrNames.Length), out pcNames);
            }
        }

        /// <inheritdoc cref="ITypeInfo.GetImplTypeFlags(uint, IMPLTYPEFLAGS*)" path="/param[@name='pImplTypeFlags']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetImplTypeFlags(uint index, out IMPLTYPEFLAGS pImplTypeFlags)
        {
            fixed (IMPLTYPEFLAGS* local_pImplTypeFlags = &pImplTypeFlags)
            {
                this.GetImplTypeFlags(index, local_pImplTypeFlags);
            }
        }

        public void GetIDsOfNames(ReadOnlySpan<PWSTR> rgszNames, out int pMemId)
        {
            fixed (PWSTR* local_rgszNames = &rgszNames.GetPinnableReference())
            {
                this.GetIDsOfNames(local_rgszNames, unchecked((uint)rgszNames.Length), out pMemId);
            }
        }

        /// <inheritdoc cref="ITypeInfo.GetDocumentation(int, BSTR*, BSTR*, uint*, BSTR*)" path="/param[@name='pdwHelpContext' or @name='pBstrName' or @name='pBstrDocString' or @name='pBstrHelpFile']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetDocumentation(int memid, out SysFreeStringSafeHandle pBstrName, out SysFreeStringSafeHandle pBstrDocString, out uint pdwHelpContext, out SysFreeStringSafeHandle pBstrHelpFile)
        {
            pBstrName = new SysFreeStringSafeHandle((nint)0, ownsHandle: true);
            pBstrDocString = new SysFreeStringSafeHandle((nint)0, ownsHandle: true);
            pBstrHelpFile = new SysFreeStringSafeHandle((nint)0, ownsHandle: true);
            BSTR local_pBstrName;
            BSTR local_pBstrDocString;
            BSTR local_pBstrHelpFile;
            this.GetDocumentation(memid, &local_pBstrName, &local_pBstrDocString, out pdwHelpContext, &local_pBstrHelpFile);
            Marshal.InitHandle(pBstrName, (nint)local_pBstrName);
            Marshal.InitHandle(pBstrDocString, (nint)local_pBstrDocString);
            Marshal.InitHandle(pBstrHelpFile, (nint)local_pBstrHelpFile);
        }

        /// <inheritdoc cref="ITypeInfo.GetDocumentation(int, BSTR*, BSTR*, uint*, BSTR*)" path="/param[@name='pdwHelpContext']/node()" />
        public void GetDocumentation(int memid, out uint pdwHelpContext)
        {
            this.GetDocumentation(memid, (BSTR*)0, (BSTR*)0, out pdwHelpContext, (BSTR*)0);
        }

        /// <inheritdoc cref="ITypeInfo.GetDllEntry(int, INVOKEKIND, BSTR*, BSTR*, ushort*)" path="/param[@name='pBstrDllName' or @name='pBstrName' or @name='pwOrdinal']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetDllEntry(int memid, INVOKEKIND invKind, out SysFreeStringSafeHandle pBstrDllName, out SysFreeStringSafeHandle pBstrName, out ushort pwOrdinal)
        {
            pBstrDllName = new SysFreeStringSafeHandle((nint)0, ownsHandle: true);
            pBstrName = new SysFreeStringSafeHandle((nint)0, ownsHandle: true);
            BSTR local_pBstrDllName;
            BSTR local_pBstrName;
            this.GetDllEntry(memid, invKind, &local_pBstrDllName, &local_pBstrName, out pwOrdinal);
            Marshal.InitHandle(pBstrDllName, (nint)local_pBstrDllName);
            Marshal.InitHandle(pBstrName, (nint)local_pBstrName);
        }

        /// <inheritdoc cref="ITypeInfo.GetDllEntry(int, INVOKEKIND, BSTR*, BSTR*, ushort*)" path="/param[@name='pwOrdinal']/node()" />
        public void GetDllEntry(int memid, INVOKEKIND invKind, out ushort pwOrdinal)
        {
            this.GetDllEntry(memid, invKind, (BSTR*)0, (BSTR*)0, out pwOrdinal);
        }

        /// <inheritdoc cref="ITypeInfo.AddressOfMember(int, INVOKEKIND, void**)" path="/param[@name='ppv']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void AddressOfMember(int memid, INVOKEKIND invKind, out void* ppv)
        {
            fixed (void** local_ppv = &ppv)
            {
                this.AddressOfMember(memid, invKind, local_ppv);
            }
        }

        /// <inheritdoc cref="ITypeInfo.CreateInstance(IUnknown*, Guid*, void**)" path="/param[@name='ppvObj']/node()" />
        public void CreateInstance<T>(IUnknown* pUnkOuter, out T ppvObj)
            where T : class
        {
            void* local_ppvObj = default;
            try
            {
                var local_riid = typeof(T).GUID;
                this.CreateInstance(pUnkOuter, &local_riid, &local_ppvObj);
                ppvObj = local_ppvObj == default ? default : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObj);
            }
            finally
            {
                if (local_ppvObj != default)
                    Marshal.Release((nint)local_ppvObj);
            }
        }

        /// <inheritdoc cref="ITypeInfo.GetMops(int, BSTR*)" path="/param[@name='pBstrMops']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void GetMops(int memid, out SysFreeStringSafeHandle pBstrMops)
        {
            pBstrMops = new SysFreeStringSafeHandle((nint)0, ownsHandle: true);
            BSTR local_pBstrMops;
            this.GetMops(memid, &local_pBstrMops);
            Marshal.InitHandle(pBstrMops, (nint)local_pBstrMops);
        }

        /// <inheritdoc cref="ITypeInfo.ReleaseTypeAttr(TYPEATTR*)" path="/param[@name='pTypeAttr']/node()" />
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void ReleaseTypeAttr(in TYPEATTR pTypeAttr)
        {
            fixed (TYPEATTR* local_pTypeAttr = &pTypeAttr)
            {
                this.ReleaseTypeAttr(local_pTypeAttr);
            }
        }

        public static readonly Guid IID_Guid = new Guid(0x00020401, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
    }

}
