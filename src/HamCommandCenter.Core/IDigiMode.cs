namespace HamCommandCenter.Core;

/// <summary>
/// A digital-QSO mode plugin (FT8, FT4, Q65, …): parses a mode spec, configures the
/// shared decoder in <see cref="IFt8Dsp"/> and synthesizes transmit audio.
/// </summary>
public interface IDigiMode
{
    /// <summary>Family tag this mode belongs to ("ft8", "ft4", "q65").</summary>
    string Family { get; }

    /// <summary>
    /// The returned spec is the one passed to ApplyDecoder and Synthesize, so decoding and transmit
    /// audio follow the same parsed mode.
    /// </summary>
    DigiModeSpec Parse(string text);

    /// <summary>Configure the shared decoder for this mode.</summary>
    void ApplyDecoder(IFt8Dsp dsp, DigiModeSpec spec);

    /// <summary>Message + audio offset → transmit waveform for this mode.</summary>
    short[] Synthesize(string message, int audioHz, DigiModeSpec spec);
}
