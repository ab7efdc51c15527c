// STAND-IN for the Ham Command Center desk SDK (not in this repository): the station a
// module is handed and the shapes of what crosses it. The working services are in Services.cs.
namespace HamCommandCenter.Modules;

/// <summary>Everything the desk lends a module: its radio, its store, geography, map, log and spots.</summary>
public interface IStation
{
    StationInfo Info { get; }
    DeskRadio Radio { get; }
    PageStore Store { get; }
    GeoService Geo { get; }
    MapView Map { get; }
    PanelHost Panels { get; }
    SpotSink Spots { get; }
    Logbook Book { get; }

    /// <summary>The module's state changed: the desk polls its snapshot again.</summary>
    void Changed();

    /// <summary>A short notice on the desk's status line.</summary>
    void Flash(string text);

    /// <summary>The desk's own text for <paramref name="key"/> in its language, or <paramref name="fallback"/>.</summary>
    string T(string key, string fallback);
}

public sealed record StationInfo(string MyCall, string MyGrid, string DataRoot);

/// <summary>Where receive audio enters the bus: the codec input tee or the radio's data channel.</summary>
public enum RxSource
{
    Input,
    DataChannel,
}

/// <summary>A receiver of the bus's 48 kHz receive audio.</summary>
public interface IRxSink
{
    void OnRx(ReadOnlySpan<short> pcm48, RxSource source);
}

/// <summary>The radio's audio: receive audio to one attached owner, transmit audio at 12 kHz.</summary>
public interface IAudioBus
{
    bool IsOpen { get; }

    /// <summary>Audio status for the page; empty when all is well.</summary>
    string Diag();

    /// <summary>Attaches the owner's sink; returns an error, or empty.</summary>
    string Attach(string owner, IRxSink sink, bool exclusive);

    void Detach(string owner);

    void WriteTx12k(ReadOnlySpan<short> pcm12k);

    void CancelTx();
}

/// <summary>The one transmitter key, leased to one owner at a time.</summary>
public interface IPttArbiter
{
    /// <summary>Raised with (owner, reason) when the desk dropped an owner's key.</summary>
    event Action<string, string>? Dropped;

    Task<string> KeyAsync(string owner, TimeSpan lease);

    Task<string> ReleaseAsync(string owner);
}

/// <summary>One line of the desk's audio display: levels (0–255) over 0–<see cref="HighHz"/> Hz.</summary>
public sealed record AfLine(long Seq, byte[] Level, int HighHz);

/// <summary>The desk's audio display stream, computed only while some owner requests it.</summary>
public interface IAfFeed
{
    AfLine? Latest { get; }

    IDisposable Request(string owner);

    /// <summary>Lines after <paramref name="seq"/>, the newest <paramref name="max"/> of them.</summary>
    IReadOnlyList<AfLine> Since(long seq, int max);
}

public sealed record GeoPoint(double Lat, double Lon);

/// <summary>A path between two locators: great-circle km, the IARU contest distance and the bearing.</summary>
public sealed record GeoPath(double Km, int IaruKm, double AzimuthDeg);

public sealed class HeardReport
{
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    public long FreqHz { get; init; }
    public int Snr { get; init; }
    public string Mode { get; init; } = "";
}

public sealed class MapPoint
{
    public double Lat { get; init; }
    public double Lon { get; init; }
    public string Label { get; init; } = "";
    public string Color { get; init; } = "";
}

public sealed class MapPath
{
    public required GeoPoint From { get; init; }
    public required GeoPoint To { get; init; }
    public string Color { get; init; } = "";
}

/// <summary>One QSO for the logbook.</summary>
public sealed class QsoDraft
{
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    public long FreqHz { get; init; }
    public string Mode { get; init; } = "";
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset EndUtc { get; init; }
    public string Comment { get; init; } = "";
    public string PropMode { get; init; } = "";
}

public enum LogStatus
{
    Logged,
    Queued,
    Failed,
}

public sealed record LogResult(bool Ok, LogStatus Status, string Text);

/// <summary>What the logbook says a QSO would bring: a new grid on the band.</summary>
public sealed record NeededAnswer(bool NewGrid);
