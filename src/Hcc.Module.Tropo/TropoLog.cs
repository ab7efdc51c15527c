using System;
using System.Collections.Generic;

namespace Hcc.Module.Tropo;

/// <summary>The ADIF propagation mode written with a logged QSO.</summary>
public static class TropoLog
{
    private static readonly HashSet<string> PropModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "AS", "AUE", "AUR", "BS", "ECH", "EME", "ES", "F2", "FAI", "GWAVE",
        "INTERNET", "ION", "IRL", "LOS", "MS", "RPT", "RS", "SAT", "TEP", "TR",
    };

    public static bool IsPropMode(string value) => PropModes.Contains((value ?? "").Trim());

    /// <summary>The chosen mode upper-cased, or "" when it is not an ADIF one. With none chosen,
    /// "TR" from 2 m up and "" below.</summary>
    public static string PropMode(string chosen, long dialHz)
    {
        var mode = (chosen ?? "").Trim().ToUpperInvariant();
        if (mode.Length > 0)
            return PropModes.Contains(mode) ? mode : "";
        // 6m and 4m get no default. 144,180,000 Hz and above gives "TR".
        return dialHz < 144_000_000L ? "" : "TR";
    }
}
