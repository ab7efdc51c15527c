using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

#pragma warning disable CA1028 // Interop enums mirror our own native ABI.

/// <summary>
/// Numeric values cross the native boundary, so keep them explicit and never renumber existing
/// members.
/// </summary>
public enum Ft8PeriodKind
{
    Even = 0,
    Odd = 1,
}

public enum Ft8CallPick
{
    First = 0,
    Best = 1,
}

/// <summary>
/// Sequential layout with inline fixed buffers. Field order and sizes must match the native hit
/// record, because reordering or resizing one field shifts every later offset.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct HccFt8Hit
{
    public fixed byte Message[HccFt8Native.HitMessageChars];
    public float FreqHz;
    public float Dt;
    public int Snr;
    public int LdpcErrors;
    public fixed byte Payload[Ft8LibNative.PayloadBytes];
}

/// <summary>
/// Same layout rule as HccFt8Hit. QFlag, Navg and SyncScore sit before Payload, so Payload's offset
/// differs between the two records.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct HccQ65Hit
{
    public fixed byte Message[HccQ65Native.HitMessageChars];
    public float FreqHz;
    public float Dt;
    public int Snr;
    public int QFlag;
    public int Navg;
    public float SyncScore;
    public fixed byte Payload[Ft8LibNative.PayloadBytes];
}

/// <summary>
/// Frame timing constants, in samples at 12 kHz.
/// </summary>
public static class Ft8Frames
{
    /// <summary>FT8 slot at 12 kHz (15 s).</summary>
    public const int SlotSamples = 180_000;

    /// <summary>Capture buffer at 12 kHz (60 s).</summary>
    public const int CaptureSlotSamples = 720_000;

    /// <summary>FT8 symbol length at 12 kHz (160 ms).</summary>
    public const int SymbolSamples = 1920;

    /// <summary>79 symbols at 12 kHz.</summary>
    public const int WaveformSamples = 151_680;

    /// <summary>FT4 symbol length at 12 kHz (48 ms).</summary>
    public const int Ft4SymbolSamples = 576;

    /// <summary>FT4 slot at 12 kHz (7.5 s).</summary>
    public const int Ft4SlotSamples = 90_000;

    /// <summary>FT4 waveform length at 12 kHz (105 symbols × 48 ms).</summary>
    public const int Ft4WaveformSamples = 60_480;
}

/// <summary>
/// FT8 operating mode (normal, Fox/Hound, SuperFox/SuperHound).
/// </summary>
public enum Ft8OpMode
{
    /// <summary>
    /// Values cross the native boundary like the other enums here; keep them stable.
    /// </summary>
    Normal = 0,
    Hound = 1,
    Fox = 2,
    SuperHound = 3,
    SuperFox = 4,
}

public enum SuperFoxTrust
{
    Unknown = 0,
    Verified = 1,
    Failed = 2,
    NoKey = 3,
    Unverified = 4,
}
#pragma warning restore CA1028
