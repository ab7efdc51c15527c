/*
 * Rgb turns a 0..1 level into a colour by blending between the two nearest entries of a fixed
 * table of seven colour stops. Sample reads an integer spectrum at an audio offset, blends the two
 * nearest bins and divides by 100. Both clamp their input, so values out of range land on the
 * first or last entry.
 */
using System;

namespace HamCommandCenter.Core
{
    /// <summary>
    /// The shared waterfall colour map. Black → blue → cyan → green → yellow → white.
    /// </summary>
    public static class WaterfallPalette
    {
        private static readonly (double Pos, byte R, byte G, byte B)[] Stops =
        {
            (0.00, 0, 0, 40), (0.18, 0, 0, 130), (0.36, 0, 30, 200), (0.52, 0, 170, 190),
            (0.68, 180, 220, 40), (0.84, 255, 255, 0), (1.00, 255, 255, 255),
        };

        /// <summary>0..1 value to RGB.</summary>
        public static (byte R, byte G, byte B) Rgb(double v)
        {
            v = Math.Clamp(v, 0, 1);
            // The loop picks the first stop at or above v. For example, v = 0.6 passes 0.18, 0.36
            // and 0.52 and stops at 0.68, so it blends between 0.52 and 0.68.
            for (var k = 1; k < Stops.Length; k++)
            {
                if (v <= Stops[k].Pos || k == Stops.Length - 1)
                {
                    var lo = Stops[k - 1]; var hi = Stops[k];
                    // Continuing v = 0.6 gives t = 0.08 / 0.16 = 0.5, which yields RGB (90, 195,
                    // 115). The 1e-6 floor avoids dividing by zero if two stops share a position.
                    var t = (v - lo.Pos) / Math.Max(1e-6, hi.Pos - lo.Pos);
                    return ((byte)Math.Round(lo.R + (hi.R - lo.R) * t),
                            (byte)Math.Round(lo.G + (hi.G - lo.G) * t),
                            (byte)Math.Round(lo.B + (hi.B - lo.B) * t));
                }
            }
            // Not reached while Stops has two or more entries, because the last pair always
            // returns.
            return (0, 0, 40);
        }

        /// <summary>Linear-interpolate the spectrum at an audio offset (0..5000 Hz), scaled by 1/100.</summary>
        public static double Sample(ReadOnlySpan<int> spec, double hz)
        {
            if (spec.IsEmpty) return 0;
            var pos  = spec.Length * Math.Clamp(hz / 5000.0, 0, 1);
            // The Min keeps i0 inside the span at 5000 Hz, where pos equals Length. There both
            // indices are the last bin, so that bin is returned unchanged.
            var i0   = Math.Min(spec.Length - 1, (int)Math.Floor(pos));
            var i1   = Math.Min(spec.Length - 1, i0 + 1);
            var frac = pos - i0;
            return (spec[i0] * (1 - frac) + spec[i1] * frac) / 100.0;
        }
    }
}
