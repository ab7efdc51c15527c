namespace HamCommandCenter.Core;

/// <summary>
/// The engine's audio port: the radio's receive audio in, transmit audio out, at
/// <see cref="SampleRate"/> (12 kHz, or 48 kHz that the engine decimates).
/// </summary>
public interface IFt8AudioIo
{
    int SampleRate { get; }

    /// <summary>Short audio status for the page; empty when all is well.</summary>
    string Hint { get; }

    /// <summary>
    /// On false, error holds the text to show in place of starting.
    /// </summary>
    bool TryStart(out string error);

    void Stop();

    /// <summary>Receive samples into <paramref name="dest"/>; returns how many (0 when none are ready).</summary>
    int Read(Span<short> dest, CancellationToken ct);

    /// <summary>Queue transmit samples (12 kHz).</summary>
    void Write(ReadOnlySpan<short> pcm12k);

    /// <summary>Drop transmit audio not yet played.</summary>
    void CancelTx();
}

/// <summary>PTT for an engine without a transmitter key: keying does nothing.</summary>
public sealed class NullFt8Ptt : IFt8Ptt
{
    /// <summary>
    /// Both keying and unkeying do nothing, so callers can call Set without first checking for a
    /// transmitter.
    /// </summary>
    public void Set(bool transmit) { }
}

/// <summary>One audio device the operator can pick for the engine.</summary>
public sealed record Ft8AudioDevice(string Key, string Name);

/// <summary>One captured slot of receive audio, handed from the audio engine to the decoders.</summary>
public sealed class Ft8SlotCapture
{
    public DateTimeOffset SlotStart { get; init; }
    public Ft8PeriodKind Period { get; init; }
    /// <summary>12 kHz samples; the first <see cref="Samples"/> are valid.</summary>
    public short[] Pcm12k { get; init; } = [];
    /// <summary>
    /// Count of valid samples. Pcm12k may be longer, and entries past this count must be ignored.
    /// </summary>
    public int Samples { get; init; }
    public bool Deep { get; init; }
    /// <summary>A partial capture taken before the slot ended.</summary>
    public bool Early { get; init; }
    /// <summary>Decode budget; 0 lets the decoder pick its default.</summary>
    public int BudgetMs { get; init; }
    public string Mode { get; init; } = "FT8";
}
