namespace HamCommandCenter.Core;

/// <summary>
/// The numbers one digital mode runs on: slot geometry, decode timing, the table glyph and
/// the audio range its transmit and receive offsets are kept in.
/// </summary>
public sealed record DigiModeSpec(
    string Name,
    int SlotMillis,
    int SlotSamples,
    int DecodeMinSamples,
    uint TrPeriodSeconds,
    double DecodeAtSeconds,
    string Glyph,
    int MinDfHz,
    int MaxDfHz)
{
    /// <summary>A transmit offset kept inside the mode's audio range.</summary>
    public int ClampTxDf(int hz) => Math.Clamp(hz, MinDfHz, MaxDfHz);

    /// <summary>A receive (decode centre) offset kept inside the mode's audio range.</summary>
    public int ClampRxDf(int hz) => Math.Clamp(hz, MinDfHz, MaxDfHz);
}

/// <summary>
/// The registry of the embedded engine's modes: FT8, FT4 and every Q65 submode, each with
/// its plugin and its spec.
/// </summary>
public static class DigiModes
{
    /// <summary>
    /// Static initializers run in textual order, so these fields must stay above Registry. Build()
    /// reads them and would see nulls if they came after it.
    /// </summary>
    private static readonly IDigiMode Ft8 = new FtxDigiMode(ft4: false);
    private static readonly IDigiMode Ft4 = new FtxDigiMode(ft4: true);
    private static readonly IDigiMode Q65 = new Q65DigiMode();

    private static readonly Dictionary<string, (IDigiMode Impl, DigiModeSpec Spec)> Registry = Build();

    private static Dictionary<string, (IDigiMode Impl, DigiModeSpec Spec)> Build()
    {
        // The comparer is ordinal, so keys are exact. Find upper-cases and canonicalises the text
        // before lookup.
        var all = new Dictionary<string, (IDigiMode Impl, DigiModeSpec Spec)>(StringComparer.Ordinal)
        {
            ["FT8"] = (Ft8, Ft8.Parse("FT8")),
            ["FT4"] = (Ft4, Ft4.Parse("FT4")),
        };
        // Only valid period/letter pairs are registered, each keyed by the name its spec reports.
        foreach (var period in new[] { 15, 30, 60, 120, 300 })
            for (var letter = 'A'; letter <= 'E'; letter++)
                if (Q65Mode.IsValid(period, letter))
                {
                    var spec = Q65.Parse(new Q65Mode(period, letter).Canonical);
                    all[spec.Name] = (Q65, spec);
                }
        return all;
    }

    /// <summary>The registered mode a mode text names (a bare <c>Q65</c> is Q65-30A); null for an unknown mode.</summary>
    public static (IDigiMode Impl, DigiModeSpec Spec)? Find(string? mode)
    {
        var key = (mode ?? "").Trim().ToUpperInvariant();
        // Q65 spellings are reduced to the canonical name, so every alias finds the one registry
        // entry.
        if (Q65Mode.TryParse(key, out var q)) key = q.Canonical;
        return Registry.TryGetValue(key, out var hit) ? hit : null;
    }

    /// <summary>The mode a mode text names, FT8 when it names none.</summary>
    public static (IDigiMode Impl, DigiModeSpec Spec) Resolve(string? mode) => Find(mode) ?? Registry["FT8"];

    /// <summary>True for the FT8/FT4 plugin (early decodes, FT row glyphs).</summary>
    public static bool IsFtx(IDigiMode impl) => impl is FtxDigiMode;

    /// <summary>True when the embedded engine runs the mode.</summary>
    public static bool IsNative(string? mode) => Find(mode) is not null;
}

/// <summary>FT8 and FT4: one protocol family on the native <c>hcc_ft8</c> decoder.</summary>
public sealed class FtxDigiMode(bool ft4) : IDigiMode
{
    public string Family => ft4 ? "ft4" : "ft8";

    public DigiModeSpec Parse(string text) => ft4
        ? new DigiModeSpec("FT4", Ft8SlotClock.Ft4SlotMillis, Ft8Frames.Ft4SlotSamples, Ft8Frames.Ft4WaveformSamples,
            7, Ft8SlotClock.Ft4DeepDecodeOffsetSeconds, "+", Ft8DecodeLimits.DefaultLowHz, Ft8DecodeLimits.DefaultHighHz)
        : new DigiModeSpec("FT8", Ft8SlotClock.SlotSeconds * 1000, Ft8Frames.SlotSamples, 151_200,
            Ft8SlotClock.SlotSeconds, Ft8SlotClock.DeepDecodeOffsetSeconds, "~", Ft8DecodeLimits.DefaultLowHz, Ft8DecodeLimits.DefaultHighHz);

    public void ApplyDecoder(IFt8Dsp dsp, DigiModeSpec spec)
    {
        // Any Q65 setting left on the DSP by an earlier mode is cleared before the protocol is
        // set.
        dsp.SetQ65(null);
        dsp.SetProtocol(ft4 ? FtxProtocol.Ft4 : FtxProtocol.Ft8);
    }

    /// <summary>
    /// A message that cannot be synthesized gives an empty wave. The engine treats an empty wave as
    /// nothing to send.
    /// </summary>
    public short[] Synthesize(string message, int audioHz, DigiModeSpec spec) =>
        Ft8Waveform.SynthesizeFtx(message, audioHz, ft4) ?? [];
}
