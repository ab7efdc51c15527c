namespace HamCommandCenter.Core;

/// <summary>A station heard calling us while a QSO was open, waiting for its turn.</summary>
public sealed class HunterCaller
{
    /// <summary>
    /// Init-only strings default to empty rather than null when left unset.
    /// </summary>
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    public int Snr { get; init; }
    /// <summary>Slots since the call was last heard.</summary>
    public int Age { get; init; }
    /// <summary>Centre of <see cref="Pos"/>; null without a grid.</summary>
    public double? Lat { get; init; }
    public double? Lon { get; init; }
    /// <summary>The locator the position was taken from; empty when none.</summary>
    public string Pos { get; init; } = "";
}
