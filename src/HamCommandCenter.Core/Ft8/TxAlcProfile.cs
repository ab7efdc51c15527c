/*
 * Holds the tuning numbers for measuring and holding transmit drive against ALC readings. There
 * are two ready-made sets: Local keeps every default, while Scu starts lower, steps harder, times
 * faster and uses lower ALC limits. TxAlcRecall carries one band's saved level plus its power and
 * target values.
 */
namespace HamCommandCenter.Core.Ft8;

/// <summary>Measure-and-hold tuning. Local codecs vs high-latency SCU.</summary>
public sealed class TxAlcProfile
{
    public int StartLevel { get; init; } = 35;
    public int CoarseStep { get; init; } = 2;
    public int FineStep { get; init; } = 1;
    public long MeasureMs { get; init; } = 5000;
    public long StepMs { get; init; } = 2000;

    public double AlcMove { get; init; } = 0.06;
    public double HotAlc { get; init; } = 0.25;
    public double HoldHotAlc { get; init; } = 0.92;
    public double UnsafeAlc { get; init; } = 0.50;
    public double FloorUnsafe { get; init; } = 0.18;

    public bool CutOnAir { get; init; }
    public bool HoldNeedsQuietAlc { get; init; }
    public bool AggressiveCuts { get; init; }

    /// <summary>Grossly out of spec → cut hard.</summary>
    public int StepDown(double alc) =>
        AggressiveCuts ? (alc >= 0.7 ? 16 : alc >= 0.40 ? 10 : 6) : CoarseStep;

    /// <summary>
    /// Every property keeps its initializer default, so AggressiveCuts is false and StepDown here
    /// always returns CoarseStep (2).
    /// </summary>
    public static TxAlcProfile Local { get; } = new();

    /// <summary>
    /// AggressiveCuts is set, so StepDown ignores CoarseStep (4) here: an ALC of 0.8 cuts 16, 0.5
    /// cuts 10 and 0.3 cuts 6.
    /// </summary>
    public static TxAlcProfile Scu { get; } = new()
    {
        StartLevel = 20,
        CoarseStep = 4,
        FineStep = 2,
        MeasureMs = 2500,
        StepMs = 700,
        AlcMove = 0.06,
        HotAlc = 0.18,
        HoldHotAlc = 0.32,
        UnsafeAlc = 0.28,
        FloorUnsafe = 0.14,
        CutOnAir = true,
        HoldNeedsQuietAlc = true,
        AggressiveCuts = true,
    };
}

/// <summary>Per-band recall from memory (level + optional power/ALC targets).</summary>
public sealed class TxAlcRecall
{
    public int Level { get; init; }
    public double Power { get; init; }
    public double Target { get; init; }
}
