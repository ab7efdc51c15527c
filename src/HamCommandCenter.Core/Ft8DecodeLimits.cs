namespace HamCommandCenter.Core;

/// <summary>
/// Shared WSJT-X-style decode bounds and slot PCM padding for HCC native FT8/FT4.
/// </summary>
public static class Ft8DecodeLimits
{
    public const int DefaultLowHz = 50;
    /// <summary>WSJT-X/UHSDR passband high edge (3 kHz std + alias zone); not 4 kHz wide at 12 kS/s.</summary>
    public const int DefaultHighHz = 3080;
    /// <summary>Parallel LDPC candidates; fewer = faster but misses weak overlaps in busy bands.</summary>
    public const int DefaultThreads = 12;

    /// <summary>
    /// Always returns a new array exactly one slot long: FT4 length when
    /// Ft8SlotClock.IsFt4(protocol) holds, else FT8. Longer input is truncated and shorter or empty
    /// input is zero-padded at the end.
    /// </summary>
    public static short[] PadSlot(ReadOnlySpan<short> pcm, string? protocol = null)
    {
        int need = Ft8SlotClock.IsFt4(protocol) ? Ft8Frames.Ft4SlotSamples : Ft8Frames.SlotSamples;
        if (pcm.Length == need)
            return pcm.ToArray();
        var buf = new short[need];
        pcm.Slice(0, Math.Min(pcm.Length, need)).CopyTo(buf.AsSpan());
        return buf;
    }
}
