using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>What Auto-setup picks for the FT8 panel.</summary>
public sealed record Ft8AutoProfile(
    int CpuCount,
    int RamMb,
    int Threads,
    int LowHz,
    int HighHz,
    bool AutoSeq,
    bool SkipTx1,
    bool HoldTx,
    string CallPick,
    bool Autolog,
    string AudioIn,
    string AudioOut,
    string Summary);

/// <summary>
/// Picks FT8 settings from this PC's CPU / RAM and the live radio audio codec.
/// Priority: stable transmit, then stable decode.
/// </summary>
public static class Ft8AutoSetup
{
    /// <summary>Physical RAM bytes when the host exposes it (0 if unknown).</summary>
    public static long ProbeRamBytes()
    {
        // Any failure here reads as unknown RAM (0) rather than stopping Auto-setup.
        try
        {
            // This is the memory the GC may use, which a container or heap limit can set below the
            // machine's physical RAM.
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            if (total > 0)
                return total;
        }
        catch
        {
            /* ignore */
        }
        // 0 means unknown. Recommend then skips every RAM test and decides on CPU count alone.
        return 0;
    }

    /// <summary>
    /// Full profile for this machine. Pass explicit CPU/RAM in tests; omit to probe the host.
    /// Workers stay near logical cores when RAM is ample; cap when RAM is tight.
    /// </summary>
    public static Ft8AutoProfile Recommend(
        int? cpuCount = null,
        long? ramBytes = null,
        IReadOnlyList<Ft8AudioDevice>? inputs = null,
        IReadOnlyList<Ft8AudioDevice>? outputs = null,
        string? currentIn = null,
        string? currentOut = null)
    {
        var cpu = Math.Max(1, cpuCount ?? Environment.ProcessorCount);
        long ramTotal = ramBytes ?? ProbeRamBytes();
        // Whole megabytes, at least 1 when any memory was reported. For example, 8,589,934,592
        // bytes gives 8192 MB.
        int ramMb = ramTotal > 0 ? (int)Math.Max(1, ramTotal / (1024 * 1024)) : 0;

        // Unknown RAM (0) never marks a machine weak or modest.
        var weakCpu = cpu <= 2 || (ramMb > 0 && ramMb < 4096);
        var modest = !weakCpu && (cpu <= 4 || (ramMb > 0 && ramMb < 8192));

        // Worked values: 1 CPU gives 1, 2 CPUs give 2, 8 CPUs with 6 GB give 6, 12 CPUs with 16 GB
        // give 11, and 32 CPUs give 16.
        int threads = weakCpu ? Math.Min(2, cpu) : modest ? Math.Clamp(cpu, 2, 6) : Math.Clamp(cpu - 1, 6, 16);
        // Low RAM → fewer decode workers so TX timing stays safe.
        if (ramMb > 0 && ramMb < 4096)
            threads = Math.Min(threads, 4);
        else if (ramMb > 0 && ramMb < 8192)
            threads = Math.Min(threads, 8);

        // Weak machines narrow the decode passband to 2500 Hz and answer the first caller rather
        // than the best.
        var highHz = weakCpu ? 2500 : Ft8DecodeLimits.DefaultHighHz;
        var pick = weakCpu ? "first" : "best";

        var inCodec = PickRadioCodec(inputs, currentIn);
        var outCodec = PickRadioCodec(outputs, currentOut);

        var summary = DigiText.T("setup.ft8.autoSetupOk", cpu, ramMb > 0 ? ramMb : 0, threads, highHz);
        // Positional order: AutoSeq and SkipTx1 are on, HoldTx is off and Autolog is on, whatever
        // the hardware.
        return new Ft8AutoProfile(cpu, ramMb, threads, Ft8DecodeLimits.DefaultLowHz, highHz, true, true, false, pick, true, inCodec, outCodec, summary);
    }

    /// <summary>
    /// Pick the external radio codec in/out (USB Audio, IC-7300, HRN-70, etc.).
    /// Keeps an explicit valid current choice when it still appears in the list.
    /// </summary>
    public static string PickRadioCodec(IReadOnlyList<Ft8AudioDevice>? devices, string? current)
    {
        // With no list there is nothing to check against, so the current choice is kept as given
        // (null becomes "").
        if (devices == null || devices.Count == 0)
            return current ?? "";

        var cur = (current ?? "").Trim();
        if (cur.Length > 0)
        {
            var named = Named(devices, cur);
            // Returns the Key even when the match was on the display name, so the caller always
            // stores a key.
            if (named is { } hit)
                return hit.Key;
        }

        // The first radio-like device in list order wins when several match.
        foreach (var d in devices)
        {
            if (LooksLikeRadio(d.Name))
                return d.Key;
        }

        // No radio-like device: the trimmed current value is kept even when it is not in the list,
        // and it may be "".
        return cur;
    }

    private static Ft8AudioDevice? Named(IReadOnlyList<Ft8AudioDevice> devices, string want)
    {
        foreach (var d in devices)
        {
            // Matches on either Key or Name, ignoring case.
            if (d.Key.Equals(want, StringComparison.OrdinalIgnoreCase)
                || d.Name.Equals(want, StringComparison.OrdinalIgnoreCase))
                return d;
        }

        return null;
    }

    /// <summary>Looks like a transceiver / USB codec rather than built-in speakers or mic.</summary>
    private static bool LooksLikeRadio(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // Typical USB CODEC names used by Icom / Yaesu / Kenwood rigs.
        return name.Contains("USB Audio", StringComparison.OrdinalIgnoreCase)
            || name.Contains("CODEC", StringComparison.OrdinalIgnoreCase)
            || name.Contains("C-Media", StringComparison.OrdinalIgnoreCase)
            || name.Contains("IC-", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Icom", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Yaesu", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Kenwood", StringComparison.OrdinalIgnoreCase)
            || name.Contains("FT-", StringComparison.OrdinalIgnoreCase);
    }
}
