namespace HamCommandCenter.Core;

/// <summary>Q65 in every submode, on the native <c>hcc_q65</c> decoder.</summary>
public sealed class Q65DigiMode : IDigiMode
{
    public string Family => "q65";

    /// <summary>The spec of a Q65 submode text; throws for a text that names none.</summary>
    public DigiModeSpec Parse(string text)
    {
        if (!Q65Mode.TryParse(text, out var q))
            throw new ArgumentException("not a Q65 mode: " + text, nameof(text));
        // The third field is 12 times the slot length; for example, a 30 000 ms slot gives 360
        // 000.
        return new DigiModeSpec(q.Canonical, q.SlotMillis, q.SlotMillis * 12, q.WaveSamples,
            (uint)q.PeriodSeconds, q.DecodeAtSeconds, ":", q.MinBaseHz, q.MaxBaseHz);
    }

    public void ApplyDecoder(IFt8Dsp dsp, DigiModeSpec spec)
    {
        Q65Mode.TryParse(spec.Name, out var q);
        dsp.SetQ65(q);
        dsp.SetProtocol(FtxProtocol.Q65);
    }

    public short[] Synthesize(string message, int audioHz, DigiModeSpec spec)
    {
        Q65Mode.TryParse(spec.Name, out var q);
        // A null synthesis result becomes an empty array, so callers never receive null.
        return Ft8Waveform.SynthesizeQ65(message, audioHz, q) ?? [];
    }
}
