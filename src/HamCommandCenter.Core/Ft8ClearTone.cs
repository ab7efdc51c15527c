using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>
/// Transmit-tone placement. <see cref="Pick"/> returns the nearest clear
/// frequency for a transmit tone, searching outward in 50 Hz steps so the
/// signal does not stack onto an occupied one.
/// </summary>
public static class Ft8ClearTone
{
    public const int MinHz = 300;
    public const int MaxHz = 2700;

    public const int GuardHz = 70;

    public const int StepHz = 50;

    public static int Clamp(int hz) =>
        hz < MinHz ? MinHz : hz > MaxHz ? MaxHz : hz;

    /// <summary>True when no occupied frequency within 100–4000 Hz lies
    /// closer than <see cref="GuardHz"/> to the center.</summary>
    public static bool IsClear(int hz, IEnumerable<int> occupied)
    {
        foreach (var f in occupied)
        {
            if (f < 100 || f > 4000)
                continue;
            if (Math.Abs(f - hz) < GuardHz)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Nearest clear center to <paramref name="preferHz"/>, spiraling outward
    /// in 50 Hz steps; falls back to the clamped preference when nothing is clear.
    /// <paramref name="minHz"/>/<paramref name="maxHz"/> bound the search.
    /// </summary>
    public static int Pick(
        IEnumerable<int> occupied,
        int preferHz = 1_500,
        int minHz = 0,
        int maxHz = 0)
    {
        // Zero or negative bounds fall back to MinHz and MaxHz.
        var lo = minHz > 0 ? minHz : MinHz;
        var hi = maxHz > 0 ? maxHz : MaxHz;
        // Inverted bounds collapse the search to the single frequency lo.
        if (hi < lo)
            hi = lo;

        var start = preferHz >= lo && preferHz <= hi
            ? preferHz
            : Math.Clamp(preferHz, lo, hi);

        if (IsClear(start, occupied))
            return start;

        // Upward is tried before downward, so ties favor the higher tone. With 1500 occupied, 1550
        // and 1450 both fall inside the 70 Hz guard, so 1600 is returned.
        for (var step = StepHz; step <= hi - lo; step += StepHz)
        {
            var up = start + step;
            if (up <= hi && IsClear(up, occupied))
                return up;

            var down = start - step;
            if (down >= lo && IsClear(down, occupied))
                return down;
        }

        // Nothing in range is clear, so this may be an occupied frequency.
        return start;
    }
}
