namespace HamCommandCenter.Core;

/// <summary>
/// One Q65 mode in HCC's own terms: a period and a submode letter, plus every
/// number derived from those two.
/// </summary>
public readonly record struct Q65Mode(int PeriodSeconds, char Letter)
{
    /// <summary>Audio passband assumed for Q65 carrier placement (Hz).</summary>
    public const int AudioLowHz = 200;

    /// <summary>Upper audio bound for carrier placement (Hz).</summary>
    public const int AudioHighHz = 3000;

    /// <summary>The mode Q65-30A — the default.</summary>
    public static Q65Mode Default => new(30, 'A');

    /// <summary>The canonical mode-field spelling, e.g. <c>Q65-30A</c>.</summary>
    public string Canonical => $"Q65-{PeriodSeconds}{Letter}";

    /// <summary>Slot length in milliseconds.</summary>
    public int SlotMillis => PeriodSeconds * 1000;

    /// <summary>
    /// Samples per Q65 tone, fixed by the period. Sub-mode letters widen the
    /// tone spacing, never the dwell. Zero for an unsupported period.
    /// </summary>
    public int Nsps => PeriodSeconds switch
    {
        15 => 1800,
        30 => 3600,
        60 => 7200,
        120 => 16000,
        300 => 41472,
        _ => 0,
    };

    /// <summary>Tone-stream duration: 85 symbols at <see cref="Nsps"/> samples each.</summary>
    public int ToneSamples => 85 * Nsps;

    /// <summary>
    /// Samples the transmitter wants: 12000 leading samples (one second at
    /// 12 kHz) followed by the 85 symbols.
    /// </summary>
    public int WaveSamples => 12_000 + ToneSamples;

    /// <summary>Second of the slot at which the decode may run.</summary>
    public double DecodeAtSeconds => 1.0 + ToneSamples / 12_000.0 + 0.3;

    /// <summary>
    /// Hz between adjacent tones = fs / nsps × 2^(submode index).
    /// Q65-30A: 12000/3600 = 3.333 Hz.
    /// </summary>
    public double SpacingHz => Nsps > 0 ? 12_000.0 / Nsps * (1 << (char.ToUpperInvariant(Letter) - 'A')) : 0;

    /// <summary>The signal's occupied width: 65 tones × spacing.</summary>
    public int OccupiedHz => (int)Math.Ceiling(65.0 * SpacingHz - 1e-9);

    /// <summary>Lowest lane base: the first tone lands exactly on <see cref="AudioLowHz"/>.</summary>
    public int MinBaseHz => AudioLowHz;

    /// <summary>Highest lane base: the last tone stays within <see cref="AudioHighHz"/>.</summary>
    public int MaxBaseHz => Math.Max(MinBaseHz, AudioHighHz - OccupiedHz);

    /// <summary>Clamp a lane base into the band so no tone leaves audio.</summary>
    public int ClampBaseHz(int hz) => Math.Clamp(hz, MinBaseHz, MaxBaseHz);

    /// <summary>
    /// True for the (period, letter) pairs that are valid Q65 submodes.
    /// </summary>
    public static bool IsValid(int periodSeconds, char letter)
    {
        letter = char.ToUpperInvariant(letter);
        if (letter is < 'A' or > 'E')
        {
            return false;
        }

        var index = letter - 'A';
        return periodSeconds switch
        {
            15 => index <= 2,   // A–C
            30 => index <= 3,   // A–D
            60 or 120 or 300 => true,
            _ => false,
        };
    }

    /// <summary>
    /// Parses <c>Q65-{period}{letter}</c>, e.g. <c>Q65-30A</c>. A bare
    /// <c>Q65</c> means the default submode.
    /// </summary>
    public static bool TryParse(string? text, out Q65Mode mode)
    {
        mode = default;
        // Upper-casing makes the parse case-insensitive, so the stored letter is always upper case
        // and "q65-30a" yields Canonical "Q65-30A".
        var trimmed = (text ?? "").Trim().ToUpperInvariant();
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (trimmed == "Q65")
        {
            mode = Default;
            return true;
        }

        // A length of at least six leaves one or more characters for the period between the
        // four-character prefix and the final letter. "Q65-30A" gives span (4, 2) = "30" and
        // letter 'A'.
        if (trimmed.StartsWith("Q65-", StringComparison.Ordinal) && trimmed.Length >= 6)
        {
            var afterSeparator = trimmed[^1];
            if (int.TryParse(
                    trimmed.AsSpan(4, trimmed.Length - 5),
                    out var period))
            {
                if (IsValid(period, afterSeparator))
                {
                    mode = new Q65Mode(period, afterSeparator);
                    return true;
                }

                // A numeric period with an unsupported letter, such as "Q65-15D", fails rather
                // than falling back to the default.
                return false;
            }
        }

        return false;
    }

    /// <summary>True when the text names a Q65 submode (or the bare mode).</summary>
    public static bool IsQ65(string? text) => TryParse(text, out _);

    /// <summary>
    /// When <paramref name="incoming"/> is a bare <c>Q65</c> and
    /// <paramref name="current"/> names a valid Q65 submode, keeps the
    /// current submode's canonical text; otherwise returns the incoming text
    /// (empty for null).
    /// </summary>
    public static string KeepSubmode(string? incoming, string? current)
    {
        var token = (incoming ?? "").Trim();
        if (!string.Equals(token, "Q65", StringComparison.OrdinalIgnoreCase))
        {
            // Text that is not bare Q65 is returned exactly as given, untrimmed and in its
            // original case.
            return incoming ?? "";
        }

        var superseded = (current ?? "").Trim();
        // A current value of bare "Q65" also parses, but it is excluded here so that it is not
        // turned into the default's "Q65-30A".
        if (TryParse(superseded, out var mode)
            && !string.Equals(superseded, "Q65", StringComparison.OrdinalIgnoreCase))
        {
            return mode.Canonical;
        }

        return incoming ?? "";
    }

    /// <summary>
    /// Submode from a millisecond slot length: 30, 60, 120 or 300 whole
    /// seconds give submode A of that period.
    /// </summary>
    public static bool TryFromSlotMs(int slotMs, out Q65Mode mode)
    {
        mode = default;
        // Only whole seconds map, so 30500 ms is rejected, as is zero or a negative length.
        if (slotMs <= 0 || slotMs % 1000 != 0)
        {
            return false;
        }

        var seconds = slotMs / 1000;
        // Unlike IsValid, this does not map a 15-second slot, so 15000 ms returns false.
        var known = seconds switch
        {
            30 or 60 or 120 or 300 => true,
            _ => false,
        };
        if (!known)
        {
            return false;
        }

        // A slot length carries no submode letter, so the result is always submode A.
        mode = new Q65Mode(seconds, 'A');
        return true;
    }
}
