namespace HamCommandCenter.Core;

/// <summary>
/// What the hosting page hands the embedded engine: its language source, its data root,
/// its version and the folder the native decoders sit in. Static because the engine's
/// pieces (journal, native resolver, console) are built without a host reference.
/// </summary>
public static class DigiEngineHost
{
    /// <summary>The host's text source (key, args); null leaves the keys untranslated.</summary>
    public static Func<string, object[], string>? Text { get; set; }

    /// <summary>The host's data root; null falls back to the per-user application data folder.</summary>
    public static Func<string>? DataRootPath { get; set; }

    /// <summary>Version reported in the radio status.</summary>
    public static string Version { get; set; } = "";

    /// <summary>First folder searched for the native decoders; empty when the host names none.</summary>
    public static string NativeDir { get; set; } = "";

    /// <summary>
    /// A null host, or one returning a blank or whitespace path, gets the per-user folder.
    /// </summary>
    public static string DataRoot()
    {
        var root = DataRootPath?.Invoke();
        return string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HamCommandCenter")
            : root;
    }

    /// <summary>A two-core machine runs one early decode per slot instead of two, so decoding never starves transmit.</summary>
    public static bool Lean() => Environment.ProcessorCount <= 2;

    /// <summary>
    /// Where a station is, from its Maidenhead locator (4 or 6 characters): the centre of
    /// the square and the locator used. No locator, no position.
    /// </summary>
    public static (double? Lat, double? Lon, string Pos) Locate(string call, string grid)
    {
        var g = (grid ?? "").Trim().ToUpperInvariant();
        // Field letters must be A–R and subsquare letters A–X. Any other locator gives no position
        // and an empty locator string.
        if (g.Length is not (4 or 6) || g[0] is < 'A' or > 'R' || g[1] is < 'A' or > 'R'
            || !char.IsAsciiDigit(g[2]) || !char.IsAsciiDigit(g[3])
            || (g.Length == 6 && (g[4] is < 'A' or > 'X' || g[5] is < 'A' or > 'X')))
            return (null, null, "");
        // Worked example FN31: lon = 5*20-180+3*2 = -74, lat = 13*10-90+1 = 41. Adding the
        // half-square gives the centre at 41.5, -73.
        double lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2;
        double lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
        // A subsquare is 2/24° of longitude by 1/24° of latitude. Half of each is added to land on
        // its centre.
        if (g.Length == 6) { lon += (g[4] - 'A') * (2.0 / 24) + 1.0 / 24; lat += (g[5] - 'A') * (1.0 / 24) + 0.5 / 24; }
        else { lon += 1; lat += 0.5; }
        return (lat, lon, g);
    }
}

/// <summary>The engine's user-facing text, through the host's language source.</summary>
public static class DigiText
{
    /// <summary>The host's text for <paramref name="key"/>; the key itself when no host text is set.</summary>
    public static string T(string key, params object[] args) =>
        DigiEngineHost.Text is { } text ? text(key, args) : key;
}
