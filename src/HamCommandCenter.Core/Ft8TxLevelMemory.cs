/*
 * Keeps a flat JSON object that maps normalized band names to clamped integer drive levels. Each
 * public method normalizes the band with NormalizeBand and rebuilds the map through Parse, so
 * reads and writes follow the same key rules. Serialize writes the keys sorted case-insensitively.
 */
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Per-band TX drive memory for FT8. Pure data — no WPF — so the next-band profile is testable.
/// Map serializes as { "20m": 48, "40m": 31 } via JSON.
/// </summary>
public static class Ft8TxLevelMemory
{
    public static string NormalizeBand(string? band)
    {
        var b = (band ?? "").Trim();
        // A blank name or a lone em dash means no band. Callers treat the empty result as "skip
        // this entry".
        if (b.Length == 0 || b == "—")
            return "";
        return b.ToLowerInvariant();
    }

    /// <summary>Empty or invalid JSON → empty map.</summary>
    public static Dictionary<string, int> Parse(string? json)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return map;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return map;
            foreach (var prop in root.EnumerateObject())
            {
                var key = NormalizeBand(prop.Name);
                if (key.Length == 0)
                    continue;
                // Both integers and integer strings are accepted, and any other value kind is
                // dropped. This string parse uses the current culture, unlike the invariant parse
                // in Ft8TxAutoMemory.
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var lv))
                    map[key] = Ft8AudioLevel.Clamp(lv);
                else if (prop.Value.ValueKind == JsonValueKind.String
                         && int.TryParse(prop.Value.GetString(), out lv))
                    map[key] = Ft8AudioLevel.Clamp(lv);
            }
        }
        catch
        {
            // start fresh
        }

        return map;
    }

    public static string Serialize(IReadOnlyDictionary<string, int> map)
    {
        // Sorting gives stable output: {"40m":31,"20m":48} serializes as {"20m":48,"40m":31}. Keys
        // that differ only in case collapse into one, and the last one wins.
        var sorted = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in map)
        {
            var key = NormalizeBand(kv.Key);
            if (key.Length == 0)
                continue;
            sorted[key] = Ft8AudioLevel.Clamp(kv.Value);
        }

        return JsonSerializer.Serialize(sorted);
    }

    public static int Resolve(string? json, string? band, int fallback)
    {
        var key = NormalizeBand(band);
        var map = Parse(json);
        // A stored level comes back already clamped by Parse; only the fallback is clamped here.
        if (key.Length > 0 && map.TryGetValue(key, out var lv))
            return lv;
        return Ft8AudioLevel.Clamp(fallback);
    }

    public static bool TryGet(string? json, string? band, out int level)
    {
        var key = NormalizeBand(band);
        var map = Parse(json);
        if (key.Length > 0 && map.TryGetValue(key, out level))
            return true;
        level = 0;
        return false;
    }

    public static string Remember(string? json, string? band, int level)
    {
        var key = NormalizeBand(band);
        var map = Parse(json);
        // With an empty band, the JSON is still rewritten through Serialize, which normalizes,
        // clamps and sorts the existing entries.
        if (key.Length > 0)
            map[key] = Ft8AudioLevel.Clamp(level);
        return Serialize(map);
    }
}
