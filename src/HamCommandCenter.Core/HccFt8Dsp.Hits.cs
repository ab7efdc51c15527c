using System.Text;

namespace HamCommandCenter.Core;

public sealed partial class HccFt8Dsp
{
    /// <summary>An FT8/FT4 hit of the native decoder as the managed decode model.</summary>
    internal static unsafe Ft8NativeHit FromNative(HccFt8Hit hit) =>
        new(Text(hit.Message, HccFt8Native.HitMessageChars), hit.FreqHz, hit.Dt, hit.Snr, hit.LdpcErrors,
            new ReadOnlySpan<byte>(hit.Payload, 10).ToArray());

    /// <summary>A Q65 hit: the AP pass (QFlag) and the slots averaged (Navg) ride along.</summary>
    internal static unsafe Ft8NativeHit FromQ65(HccQ65Hit hit) =>
        new(Text(hit.Message, HccQ65Native.HitMessageChars), hit.FreqHz, hit.Dt, hit.Snr, 0,
            new ReadOnlySpan<byte>(hit.Payload, 10).ToArray(), hit.QFlag, hit.Navg);

    /// <summary>The NUL-terminated message text of a hit.</summary>
    private static unsafe string Text(byte* chars, int cap)
    {
        var span = new ReadOnlySpan<byte>(chars, cap);
        var end = span.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? span : span[..end]).Trim();
    }
}
