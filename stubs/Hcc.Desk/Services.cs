// STAND-IN for the Ham Command Center desk's station services (not in this repository): each
// does its work plainly on this machine (WAV files for the radio's audio, a JSON file for the
// page store, an in-memory logbook) and writes what the desk would show to the console.
using System.Globalization;
using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>What the desk is started with.</summary>
public sealed record DeskOptions(string Call, string Grid, long DialHz = 0, string? RxWav = null,
    string? TxWav = null, string DataRoot = "");

/// <summary>The stand-in station: every service of <see cref="IStation"/>, on one console.</summary>
public sealed class DeskStation : IStation, IDisposable
{
    private readonly TextWriter _log;
    private int _changes;

    public DeskStation(DeskOptions options, TextWriter log)
    {
        _log = log;
        var root = options.DataRoot.Length > 0 ? options.DataRoot
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HamCommandCenter");
        Info = new StationInfo(options.Call.Trim().ToUpperInvariant(), options.Grid.Trim().ToUpperInvariant(), root);
        var af = new AfFeed();
        var ptt = new PttArbiter(log);
        Radio = new DeskRadio(new CatControl(options.DialHz, ptt, log), new BandPlan(), new TxDrive(log), af,
            new WavAudioBus(options.RxWav, options.TxWav, af, log), ptt, new RotorControl(log));
        Store = new PageStore(Path.Combine(root, "page-store.json"));
        Map = new MapView(log);
        Panels = new PanelHost(log);
        Spots = new SpotSink(log);
        Book = new Logbook(log);
    }

    public StationInfo Info { get; }
    public DeskRadio Radio { get; }
    public PageStore Store { get; }
    public GeoService Geo { get; } = new();
    public MapView Map { get; }
    public PanelHost Panels { get; }
    public SpotSink Spots { get; }
    public Logbook Book { get; }

    /// <summary>How often the module said it changed.</summary>
    public int Changes => Volatile.Read(ref _changes);

    /// <summary>
    /// Here a change only bumps the counter that Changes reads. The IStation contract describes the
    /// desk as polling the module's snapshot again, and nothing does that in this stub.
    /// </summary>
    public void Changed() => Interlocked.Increment(ref _changes);

    public void Flash(string text) => _log.WriteLine("[desk] " + text);

    /// <summary>
    /// The key is ignored and the fallback always returned, whereas the contract gives the desk's
    /// own text in its language when it has one.
    /// </summary>
    public string T(string key, string fallback) => fallback;

    public void Dispose()
    {
        ((WavAudioBus)Radio.Audio).Dispose();
        ((PttArbiter)Radio.Ptt).Dispose();
    }
}

public sealed record DeskRadio(CatControl Cat, BandPlan Bands, TxDrive TxDrive, IAfFeed Af, IAudioBus Audio,
    IPttArbiter Ptt, RotorControl Rotor);

/// <summary>The rig's dial and mode; a tune sets both.</summary>
public sealed class CatControl(long dialHz, PttArbiter ptt, TextWriter log)
{
    public long FreqHz { get; private set; } = dialHz;
    public string Mode { get; private set; } = "";

    public Task<string> TuneAsync(long hz, string mode)
    {
        FreqHz = hz;
        Mode = mode;
        log.WriteLine("[cat] tuned " + (hz / 1e6).ToString("0.000000", CultureInfo.InvariantCulture) + " MHz " + mode);
        return Task.FromResult("");
    }

    public void ShowDial(long hz, string mode) =>
        log.WriteLine("[dial] " + (hz / 1e6).ToString("0.000000", CultureInfo.InvariantCulture) + " MHz " + mode);

    /// <summary>A retune never happens on the air: a keyed transmitter is released first.</summary>
    public async Task HaltIfRadiatingAsync()
    {
        if (ptt.Owner is { } owner) await ptt.ReleaseAsync(owner).ConfigureAwait(false);
    }
}

/// <summary>The amateur bands by name; the stand-in desk has no per-mode dial plan of its own.</summary>
public sealed class BandPlan
{
    private static readonly (string Name, long Low, long High)[] Bands =
    [
        ("160m", 1_800_000, 2_000_000), ("80m", 3_500_000, 4_000_000), ("60m", 5_250_000, 5_450_000),
        ("40m", 7_000_000, 7_300_000), ("30m", 10_100_000, 10_150_000), ("20m", 14_000_000, 14_350_000),
        ("17m", 18_068_000, 18_168_000), ("15m", 21_000_000, 21_450_000), ("12m", 24_890_000, 24_990_000),
        ("10m", 28_000_000, 29_700_000), ("6m", 50_000_000, 54_000_000), ("4m", 69_000_000, 71_000_000),
        ("2m", 144_000_000, 148_000_000), ("1.25m", 219_000_000, 225_000_000), ("70cm", 420_000_000, 450_000_000),
        ("33cm", 902_000_000, 928_000_000), ("23cm", 1_240_000_000, 1_300_000_000), ("13cm", 2_300_000_000, 2_450_000_000),
        ("9cm", 3_300_000_000, 3_500_000_000), ("5cm", 5_650_000_000, 5_925_000_000), ("3cm", 10_000_000_000, 10_500_000_000),
        ("1.2cm", 24_000_000_000, 24_250_000_000),
    ];

    /// <summary>0: the desk has no dial of its own for the band and mode; the module uses its own.</summary>
    public long DialHz(string band, string mode) => 0;

    public bool IsAmateur(long hz) => BandOf(hz).Length > 0;

    public static string BandOf(long hz)
    {
        foreach (var b in Bands)
            if (hz >= b.Low && hz < b.High) return b.Name;
        return "";
    }
}

/// <summary>The transmit drive slider: the one writer of the level.</summary>
public sealed class TxDrive(TextWriter log)
{
    private readonly HashSet<string> _users = [];

    public event Action<int>? LevelChanged;

    public int Level { get; private set; } = 80;
    public bool Auto { get; private set; }
    public bool AutoAllowed { get; init; } = true;
    public bool Locked { get; init; }

    public void Use(string owner, bool on)
    {
        lock (_users) { if (on) _users.Add(owner); else _users.Remove(owner); }
    }

    public string SetLevel(int level)
    {
        if (Locked) return "TX level is locked";
        Level = Math.Clamp(level, 0, 100);
        log.WriteLine("[drive] level " + Level);
        LevelChanged?.Invoke(Level);
        return "";
    }

    public string SetAuto(bool on)
    {
        if (on && !AutoAllowed) return "Auto power needs the radio's meters";
        Auto = on;
        log.WriteLine("[drive] " + (on ? "auto" : "manual"));
        return "";
    }
}

/// <summary>An antenna rotor that is there and holds where it was pointed.</summary>
public sealed class RotorControl(TextWriter log)
{
    public bool Present => true;
    public int AzimuthDeg { get; private set; }
    public int ElevationDeg { get; private set; }

    public Task<string> PointAsync(int azimuth, int elevation)
    {
        AzimuthDeg = azimuth;
        ElevationDeg = elevation;
        log.WriteLine("[rotor] az " + azimuth + " el " + elevation);
        return Task.FromResult("");
    }
}

/// <summary>The page's settings, kept in a JSON file under the data root.</summary>
public sealed class PageStore
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    public PageStore(string path)
    {
        _path = path;
        try { _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { _values = []; }
    }

    public IReadOnlyDictionary<string, string> Values { get { lock (_values) return new Dictionary<string, string>(_values); } }

    public string Get(string key, string fallback)
    {
        lock (_values) return _values.TryGetValue(key, out var v) ? v : fallback;
    }

    public void Set(string key, string value)
    {
        string json;
        lock (_values)
        {
            _values[key] = value;
            json = JsonSerializer.Serialize(_values);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, json);
    }
}

/// <summary>Maidenhead locators: the centre of a square, great-circle distance and bearing.</summary>
public sealed class GeoService
{
    private const double EarthKm = 6371.0;
    private const double IaruEarthKm = 6371.291;

    public bool IsGrid(string grid) => Center(grid) is not null;

    public GeoPoint? Center(string grid)
    {
        var g = (grid ?? "").Trim().ToUpperInvariant();
        if (g.Length is not (4 or 6) || g[0] is < 'A' or > 'R' || g[1] is < 'A' or > 'R'
            || !char.IsAsciiDigit(g[2]) || !char.IsAsciiDigit(g[3])
            || (g.Length == 6 && (g[4] is < 'A' or > 'X' || g[5] is < 'A' or > 'X')))
            return null;
        var lon = (g[0] - 'A') * 20.0 - 180 + (g[2] - '0') * 2;
        var lat = (g[1] - 'A') * 10.0 - 90 + (g[3] - '0');
        return g.Length == 6
            ? new GeoPoint(lat + (g[5] - 'A' + 0.5) / 24, lon + (g[4] - 'A' + 0.5) / 12)
            : new GeoPoint(lat + 0.5, lon + 1);
    }

    public GeoPath? Path(string from, string to)
    {
        if (Center(from) is not { } a || Center(to) is not { } b) return null;
        double R(double d) => d * Math.PI / 180;
        var (p1, p2, dl) = (R(a.Lat), R(b.Lat), R(b.Lon - a.Lon));
        var angle = Math.Acos(Math.Clamp(Math.Sin(p1) * Math.Sin(p2) + Math.Cos(p1) * Math.Cos(p2) * Math.Cos(dl), -1, 1));
        var bearing = Math.Atan2(Math.Sin(dl) * Math.Cos(p2), Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl));
        return new GeoPath(angle * EarthKm, (int)Math.Ceiling(angle * IaruEarthKm), (bearing * 180 / Math.PI + 360) % 360);
    }
}

/// <summary>The desk's station map: decoded stations as points, the selected one as a path.</summary>
public sealed class MapView(TextWriter log)
{
    public IReadOnlyList<MapPoint> Shown { get; private set; } = [];
    public MapPath? Selected { get; private set; }

    public void Clear() { Shown = []; Selected = null; }

    public void Points(IReadOnlyList<MapPoint> points)
    {
        var changed = !points.Select(p => p.Label).SequenceEqual(Shown.Select(p => p.Label));
        Shown = points;
        if (changed && points.Count > 0) log.WriteLine("[map] " + string.Join(" ", points.Select(p => p.Label)));
    }

    public void Path(MapPath? path)
    {
        Selected = path;
        if (path is not null)
            log.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[map] path {path.From.Lat:0.0},{path.From.Lon:0.0} -> {path.To.Lat:0.0},{path.To.Lon:0.0}"));
    }
}

public sealed class PanelHost(TextWriter log)
{
    public void Open(string panel) => log.WriteLine("[panel] " + panel);
}

/// <summary>Reciprocal spots: stations this desk heard, as the desk would share them.</summary>
public sealed class SpotSink(TextWriter log)
{
    private readonly List<HeardReport> _heard = [];

    public IReadOnlyList<HeardReport> Heard { get { lock (_heard) return _heard.ToArray(); } }

    public void ReportHeard(HeardReport report)
    {
        lock (_heard) _heard.Add(report);
        log.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"[spot] heard {report.Call} {report.Grid} {report.FreqHz / 1e6:0.000000} MHz {report.Snr:+0;-0} dB {report.Mode}"));
    }
}

/// <summary>The logbook: holds what was written, and answers "worked" and "new grid" from it.</summary>
public sealed class Logbook(TextWriter log)
{
    private readonly List<QsoDraft> _qsos = [];

    public bool Ready => true;

    public IReadOnlyList<QsoDraft> Qsos { get { lock (_qsos) return _qsos.ToArray(); } }

    public bool Worked(string call, string band, string mode) =>
        Qsos.Any(q => q.Call.Equals(call, StringComparison.OrdinalIgnoreCase) && BandPlan.BandOf(q.FreqHz) == band);

    public NeededAnswer Needed(string call, string band, string mode, string grid) =>
        new(!Qsos.Any(q => BandPlan.BandOf(q.FreqHz) == band && q.Grid.Length >= 4 && grid.Length >= 4
                           && q.Grid[..4].Equals(grid[..4], StringComparison.OrdinalIgnoreCase)));

    public Task<LogResult> WriteAsync(QsoDraft qso)
    {
        lock (_qsos) _qsos.Add(qso);
        log.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"[log] QSO {qso.Call} {qso.Grid} {qso.FreqHz / 1e6:0.000000} MHz {qso.Mode} sent {qso.RstSent} rcvd {qso.RstRcvd} {qso.StartUtc:HH:mm:ss}-{qso.EndUtc:HH:mm:ss} {qso.PropMode} {qso.Comment}"));
        return Task.FromResult(new LogResult(true, LogStatus.Logged, ""));
    }
}
