/*
 * Stores each band's transmit level, power and target as one JSON object keyed by band name, and
 * reads them back. Band names pass through Ft8TxLevelMemory.NormalizeBand on both read and write,
 * so "20M " and "20m" share one row. TryGet and Parse both decode rows through TryRead, which
 * accepts an object with level, power and target, or a bare legacy number. PurgeContaminatedOnce
 * reaches storage only through the get/set delegates it is given, and it replaces both band maps
 * with empty objects. Any data read before it runs still holds the old entries.
 */
using System.Globalization;
using System.Text.Json;
using HamCommandCenter.Core.Ft8;

namespace HamCommandCenter.Core;

/// <summary>
/// Per-band TX audio recall — includes measured RF power &amp; ALC targets.
/// </summary>
public static class Ft8TxAutoMemory
{
    private const string SchemaKey = "ft8.txAutoMemV";

    /// <summary>Bump when measurement logic changes (purges bad saves from old builds).</summary>
    private const string SchemaNow = "3";

    /// <summary>
    /// One-shot wipe of TX losses saved by older logic (phantom 0% power, gross ALC).
    /// Returns true if data was cleared.
    /// </summary>
    public static bool PurgeContaminatedOnce(Func<string, string?> get, Action<string, string> set)
    {
        // The schema marker is written last, so if an earlier set throws, the wipe repeats on the
        // next call. Once the marker matches, calls return false without touching storage.
        if (get(SchemaKey) == SchemaNow)
            return false;
        set("ft8.txAutoByBand", "{}");
        set("ft8.txLevelByBand", "{}");
        set(SchemaKey, SchemaNow);
        return true;
    }

    /// <summary>Object format with real power — takes precedence over bare level map.</summary>
    public static bool TryGet(string? json, string? band, out TxAlcRecall recall)
    {
        recall = new TxAlcRecall();
        var key = Ft8TxLevelMemory.NormalizeBand(band);
        if (key.Length == 0 || string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            // An exact property match is tried first. TryFind then normalizes each stored name, so
            // a row saved under "20M" is still found for band "20m".
            if (!doc.RootElement.TryGetProperty(key, out var row) && !TryFind(doc.RootElement, key, out row))
                return false;
            // Legacy bare numbers pass TryRead at any value, so the level check below is what
            // drops low ones. On a false result, recall still holds the rejected values.
            if (!TryRead(row, out recall))
                return false;
            // Old bug stored 0 W as "measured" — do not replay.
            return recall.Level >= 4;
        }
        catch
        {
            // Malformed JSON counts as no saved entry rather than an error.
            return false;
        }
    }

    /// <summary>Save level + measured PEP + ALC target for a band.</summary>
    public static string Remember(string? json, string? band, TxAlcRecall recall)
    {
        var key = Ft8TxLevelMemory.NormalizeBand(band);
        // Parse drops rows that TryRead rejects, so saving one band also discards stored rows that
        // fail it, such as objects with a level under 4.
        var map = Parse(json);
        if (key.Length > 0)
        {
            // Negative or NaN power and target are stored as 0, so a saved row never carries a
            // negative or NaN reading.
            map[key] = new TxAlcRecall
            {
                Level = Ft8AudioLevel.Clamp(recall.Level),
                Power = recall.Power < 0 || double.IsNaN(recall.Power) ? 0 : recall.Power,
                Target = recall.Target < 0 || double.IsNaN(recall.Target) ? 0 : recall.Target,
            };
        }

        // Camel-case naming writes "level", "power" and "target", the same lower-case names that
        // ReadInt and ReadDouble look up.
        return JsonSerializer.Serialize(map, Json);
    }

    private static Dictionary<string, TxAlcRecall> Parse(string? json)
    {
        // Case-insensitive keys plus normalization make duplicate spellings of one band collapse
        // into one entry; the last one in document order wins.
        var map = new Dictionary<string, TxAlcRecall>(StringComparer.OrdinalIgnoreCase);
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
                var key = Ft8TxLevelMemory.NormalizeBand(prop.Name);
                if (key.Length == 0)
                    continue;
                if (TryRead(prop.Value, out var r))
                    map[key] = r;
            }
        }
        catch
        {
            /* start empty */
        }

        return map;
    }

    private static bool TryFind(JsonElement root, string key, out JsonElement row)
    {
        row = default;
        foreach (var p in root.EnumerateObject())
        {
            if (string.Equals(Ft8TxLevelMemory.NormalizeBand(p.Name), key, StringComparison.OrdinalIgnoreCase))
            {
                row = p.Value;
                return true;
            }
        }

        return false;
    }

    private static bool TryRead(JsonElement row, out TxAlcRecall recall)
    {
        recall = new TxAlcRecall();
        // Legacy: bare number = level only
        if (row.ValueKind == JsonValueKind.Number && row.TryGetInt32(out var onlyLevel))
        {
            recall = new TxAlcRecall { Level = Ft8AudioLevel.Clamp(onlyLevel) };
            return true;
        }

        if (row.ValueKind != JsonValueKind.Object)
            return false;

        var level = ReadInt(row, "level");
        // An object row with a level below 4 counts as a bad save and is rejected, while a bare
        // number is accepted at any value.
        if (level < 4)
            return false;

        recall = new TxAlcRecall
        {
            Level = Ft8AudioLevel.Clamp(level),
            Power = ReadDouble(row, "power"),
            Target = ReadDouble(row, "target"),
        };
        return true;
    }

    private static int ReadInt(JsonElement row, string name)
    {
        // A missing, non-numeric or unparsable value yields 0, which TryRead then rejects as below
        // the level floor.
        if (!row.TryGetProperty(name, out var el))
            return 0;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n))
            return n;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            return n;
        return 0;
    }

    private static double ReadDouble(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var el))
            return 0;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
            return d;
        // String values are parsed with the invariant culture, so "12.5" reads the same whatever
        // decimal separator the machine uses.
        if (el.ValueKind == JsonValueKind.String
            && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            return d;
        return 0;
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}
