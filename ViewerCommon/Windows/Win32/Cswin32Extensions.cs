using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

/// <summary>Extension methods for <see cref="IMMDevice"/>.</summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public static class Media_Audio_IMMDevice_Extensions
{
    /// <inheritdoc cref="IMMDevice.GetId(PWSTR*)"/>
    public static unsafe void GetId(this IMMDevice @this, out PWSTR ppstrId)
    {
        fixed (PWSTR* @ppstrIdLocal = &ppstrId)
        {
            @this.GetId(@ppstrIdLocal);
        }
    }

    /// <inheritdoc cref="IMMDevice.GetState(DEVICE_STATE*)" />
    public static unsafe void GetState(this IMMDevice @this, out DEVICE_STATE pdwState)
    {
        fixed (DEVICE_STATE* @pdwStateLocal = &pdwState)
        {
            @this.GetState(@pdwStateLocal);
        }
    }
}

/// <summary>Extension methods for <see cref="IMMNotificationClient"/>.</summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public static class Media_Audio_IMMNotificationClient_Extensions
{
    /// <inheritdoc cref="IMMNotificationClient.OnDeviceStateChanged(PCWSTR, DEVICE_STATE)"/>
    public static unsafe void OnDeviceStateChanged(this IMMNotificationClient @this, string pwstrDeviceId, DEVICE_STATE dwNewState)
    {
        fixed (char* @pwstrDeviceIdLocal = pwstrDeviceId)
        {
            @this.OnDeviceStateChanged(@pwstrDeviceIdLocal, dwNewState);
        }
    }

    /// <inheritdoc cref="IMMNotificationClient.OnDeviceAdded(PCWSTR)" />
    public static unsafe void OnDeviceAdded(this IMMNotificationClient @this, string pwstrDeviceId)
    {
        fixed (char* @pwstrDeviceIdLocal = pwstrDeviceId)
        {
            @this.OnDeviceAdded(@pwstrDeviceIdLocal);
        }
    }

    /// <inheritdoc cref="IMMNotificationClient.OnDeviceRemoved(PCWSTR)" />
    public static unsafe void OnDeviceRemoved(this IMMNotificationClient @this, string pwstrDeviceId)
    {
        fixed (char* @pwstrDeviceIdLocal = pwstrDeviceId)
        {
            @this.OnDeviceRemoved(@pwstrDeviceIdLocal);
        }
    }

    /// <inheritdoc cref="IMMNotificationClient.OnDefaultDeviceChanged(EDataFlow, ERole, PCWSTR)" />
    public static unsafe void OnDefaultDeviceChanged(this IMMNotificationClient @this, EDataFlow flow, ERole role, [Optional] string pwstrDefaultDeviceId)
    {
        fixed (char* @pwstrDefaultDeviceIdLocal = pwstrDefaultDeviceId)
        {
            @this.OnDefaultDeviceChanged(flow, role, @pwstrDefaultDeviceIdLocal);
        }
    }

    /// <inheritdoc cref="IMMNotificationClient.OnPropertyValueChanged(PCWSTR, PROPERTYKEY)" />
    public static unsafe void OnPropertyValueChanged(this IMMNotificationClient @this, string pwstrDeviceId, PROPERTYKEY key)
    {
        fixed (char* @pwstrDeviceIdLocal = pwstrDeviceId)
        {
            @this.OnPropertyValueChanged(@pwstrDeviceIdLocal, key);
        }
    }
}

/// <summary>
/// Represents a fixed inline buffer of 15 nuint values (0 through 14).
/// </summary>
public struct __nuint_15
{
    // Inline array elements
    public nuint _0;
    public nuint _1;
    public nuint _2;
    public nuint _3;
    public nuint _4;
    public nuint _5;
    public nuint _6;
    public nuint _7;
    public nuint _8;
    public nuint _9;
    public nuint _10;
    public nuint _11;
    public nuint _12;
    public nuint _13;
    public nuint _14;

    private const int SpanLength = 15;

    public readonly int Length => SpanLength;

    /// <summary>Get a span over the data.</summary>
    [UnscopedRef]
    public Span<nuint> AsSpan() => MemoryMarshal.CreateSpan(ref _0, SpanLength);

    /// <summary>Get a readonly span over the data.</summary>
    [UnscopedRef]
    public readonly ReadOnlySpan<nuint> AsReadOnlySpan() => MemoryMarshal.CreateReadOnlySpan(in _0, SpanLength);

    public static implicit operator __nuint_15(ReadOnlySpan<nuint> value)
    {
        __nuint_15 result;
        Unsafe.SkipInit(out result);
        value.CopyTo(result.AsSpan());
        int written = value.Length;
        result.AsSpan()[written..].Clear();
        return result;
    }
}

/// <summary>
/// Represents a pointer to a PDH query that must be closed with PdhCloseQuery.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public class PdhCloseQuerySafeHandle : SafeHandle
{
    private static readonly nint INVALID_HANDLE_VALUE = new(-1);

    /// <summary>
    /// Initializes a new instance of the <see cref="PdhCloseQuerySafeHandle"/> class with an invalid handle as its value.
    /// </summary>
    public PdhCloseQuerySafeHandle()
        : base(INVALID_HANDLE_VALUE, /*ownsHandle:*/ true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PdhCloseQuerySafeHandle"/> class with an existing <paramref name="preexistingHandle"/> as its value.
    /// </summary>
    public PdhCloseQuerySafeHandle(nint preexistingHandle, bool ownsHandle = true)
        : base(INVALID_HANDLE_VALUE, ownsHandle)
    {
        this.SetHandle(preexistingHandle);
    }

    /// <summary>
    /// Gets a value indicating whether the handle value is invalid.
    /// </summary>
    public override bool IsInvalid => this.handle == INVALID_HANDLE_VALUE || this.handle == 0;

    /// <summary>
    /// Frees the handle.
    /// </summary>
    /// <returns><see langword="true"/> if the handle was released; otherwise, <see langword="false"/>.</returns>
    protected override bool ReleaseHandle()
    {
        return PInvoke.PdhCloseQuery((Windows.Win32.System.Performance.PDH_HQUERY)this.handle) == 0;
    }
}
