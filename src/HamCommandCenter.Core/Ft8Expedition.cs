using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>
/// FT8 DXpedition per N1MM+ / WSJT-X.
///
/// Fox transmits below 1000 Hz; Hounds call the Fox above 1000 Hz.
/// Up to 5 multi-stream Hounds (DXped mode).
///
/// Hound answers: CALL FOX REPORT (standard DXped Hound reply format).
/// Fox reports per-Hound and tracks active streams.
/// </summary>
public static class Ft8Expedition
{
    /// <summary>Fox TX &lt; 1000 Hz; Hound TX &gt; 1000 Hz.</summary>
    public const int SplitHz = 1000;

    /// <summary>Max independent response streams (WSJT-X DXped Fox / N1MM max 5).</summary>
    public const int MaxFoxStreams = 5;

    /// <summary>First Fox slot when no audio hz assigned — below 1000 Hz.</summary>
    public const int FoxBaseHz = 300;

    /// <summary>
    /// Default Hound call offset; must stay above SplitHz.
    /// </summary>
    public const int HoundCallHz = 1350;

    public static bool IsHoundRole(Ft8OpMode mode) => mode is Ft8OpMode.Hound or Ft8OpMode.SuperHound;

    public static bool IsFoxRole(Ft8OpMode mode) => mode is Ft8OpMode.Fox or Ft8OpMode.SuperFox;

    public static bool IsHoundTxHz(int hz) => hz > SplitHz;

    public static bool IsFoxStreamHz(int hz) => hz > 0 && hz < SplitHz;

    /// <summary>
    /// Any hz at or below SplitHz, including 0 or negative, becomes 1350. Max keeps the fallback
    /// above the split even if HoundCallHz changes. Example: 800 gives 1350, while 1500 is kept.
    /// </summary>
    public static int ClampHoundCallHz(int hz)
        => hz > SplitHz ? hz : Math.Max(SplitHz + 1, HoundCallHz);

    /// <summary>
    /// Only 100..999 is kept. Anything else, including 0 or 1000, becomes FoxBaseHz (300).
    /// </summary>
    public static int ClampFoxTxHz(int hz)
        => hz is >= 100 and < SplitHz ? hz : FoxBaseHz;

    /// <summary>Compound Fox TX: completed Hound (RR73) + next Hound standard call + report, one 77-bit message.</summary>
    public static string BuildFoxCompound(string doneCall, string nextCall, int report)
        => $"{(doneCall ?? "").Trim().ToUpperInvariant()} RR73; {(nextCall ?? "").Trim().ToUpperInvariant()} {Ft8Console.FormatSnr(report)}";

    /// <summary>Maidenhead locator from an FT8 message, or "" when none.</summary>
    public static string ExtractGrid(string message)
    {
        var parts = (message ?? "").Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        // Only the last token is tested, and a 6-character locator is returned cut to 4
        // characters.
        string last = parts[^1];
        // 4- or 6-character Maidenhead: two letters, two digits, optional two more letters.
        // Rejects reports (+05, R-10) and RR73.
        if ((last.Length == 4 || last.Length == 6)
            && last[0] is >= 'A' and <= 'R' && last[1] is >= 'A' and <= 'R'
            && char.IsDigit(last[2]) && char.IsDigit(last[3])
            && last != "RR73")
            return last.Length >= 4 ? last[..4] : last;
        return "";
    }

    /// <summary>Parse a Fox compound into (done call, next call, report).</summary>
    public static bool TryParseFoxCompound(string message, out string doneCall, out string nextCall, out int report)
    {
        // Outputs are reset first so a false return leaves empty calls and report 0.
        doneCall = "";
        nextCall = "";
        report = 0;
        string text = (message ?? "").Trim();
        int semi = text.IndexOf(';');
        if (semi < 0) return false;
        var first = text[..semi].Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var second = text[(semi + 1)..].Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Each half needs two tokens, as in "K1ABC RR73; W9XYZ -12".
        if (first.Length < 2 || second.Length < 2) return false;
        if (!Ft8Console.LooksLikeCall(first[0])) return false;
        doneCall = first[0];
        if (!Ft8Console.LooksLikeCall(second[0])) return false;
        nextCall = second[0];
        // A leading R is dropped, so "R-10" gives -10. An unparsable report leaves 0 but still
        // returns true.
        string rep = second[^1];
        if (rep.StartsWith('R') && rep.Length > 1) rep = rep[1..];
        int.TryParse(rep, NumberStyles.Integer, CultureInfo.InvariantCulture, out report);
        return true;
    }

    /// <summary>
    /// Matches either the call extracted as the worked call or any whole token equal to it.
    /// </summary>
    public static bool MentionsCall(string message, string call)
        => Ft8Console.SameCall(Ft8Console.ExtractWorkCall(message ?? "", call), call)
           || MessageHas(message, call);

    private static bool MessageHas(string message, string call)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        // Calls shorter than three characters never match by token.
        if (call.Length < 3) return false;
        foreach (var part in (message ?? "").Trim().ToUpperInvariant()
                     .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            if (Ft8Console.SameCall(part, call)) return true;
        return false;
    }
}

/// <summary>One Fox response stream keyed by Hound call and TX audio Hz.</summary>
public sealed class Ft8FoxStream
{
    public required string HoundCall { get; init; }

    public int AudioHz { get; init; }

    public int Snr { get; init; }

    /// <summary>2 = sending full report; 3 = sending RR73.</summary>
    public int TxIndex { get; set; } = 2;
}

/// <summary>DXped Fox roster of active Hound streams.</summary>
public sealed class Ft8FoxRoster
{
    /// <summary>
    /// Insertion order matters: index 0 is the oldest stream and is evicted first.
    /// </summary>
    private readonly List<Ft8FoxStream> _streams = new();

    public IReadOnlyList<Ft8FoxStream> Streams => _streams;

    public Ft8FoxStream Assign(string hound, int hz, int snr)
    {
        hound = (hound ?? "").Trim().ToUpperInvariant();
        // A known Hound gets its existing stream back; hz and snr are not updated.
        var existing = _streams.Find(s => Ft8Console.SameCall(s.HoundCall, hound));
        if (existing != null)
            return existing;

        if (_streams.Count >= Ft8Expedition.MaxFoxStreams)
            _streams.RemoveAt(0);

        // At most four streams remain here, so one of 300, 360, 420, 480, 540 is always free and
        // First cannot throw.
        if (!Ft8Expedition.IsFoxStreamHz(hz))
            hz = Enumerable.Range(0, Ft8Expedition.MaxFoxStreams).Select(k => Ft8Expedition.FoxBaseHz + k * 60)
                .First(f => !_streams.Exists(s => s.AudioHz == f));

        var entry = new Ft8FoxStream { HoundCall = hound, AudioHz = hz, Snr = snr };
        _streams.Add(entry);
        return entry;
    }

    /// <summary>
    /// Removes every matching stream and returns true if at least one was removed.
    /// </summary>
    public bool Remove(string hound)
        => _streams.RemoveAll(s => Ft8Console.SameCall(s.HoundCall, hound)) > 0;
}
