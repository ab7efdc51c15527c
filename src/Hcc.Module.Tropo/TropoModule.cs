using System.Globalization;
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.Tropo;

/// <summary>
/// Q65 as an OPERATING PAGE: the native decode engine, its waterfall converted to the host
/// AF feed's 16x400 format, the decode table, autologging and the station map.
/// </summary>
public sealed class TropoModule : DeskModuleBase
{
    public const string ModuleId = "tropo";
    public const string Q65 = "Q65";
    /// <summary>
    /// Only the newest 220 decodes are listed in a snapshot.
    /// </summary>
    private const int MaxRows = 220;
    private const int WfBins = 400;
    internal const int WfLines = 16;
    internal const int WfHighHz = 4000;       // Q65's 2500+9*50*mult band stays below this

    private readonly object _gate = new();
    private readonly List<DecodeTick> _decodes = [];
    // AF follow: while this module is on screen the HOST is asked to open its display stream.
    private IDisposable? _af;
    private NativeFt8Host? _host;
    private BusAudioIo? _audio;
    private Ft8QsoJournal? _journal;
    /// <summary>
    /// A TickCount64 value; before it, no new engine start is attempted.
    /// </summary>
    private long _nextStartTry;
    private Ft8Console _console = new();
    private volatile string _lang = "en";
    private bool _active;
    private DateTimeOffset _lastLoggedUtc;
    private long _decodeSeq;
    private const int MapMinutes = 30;

    private readonly Dictionary<string, (bool Worked, bool Grid, long At)> _book =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int? Km, int? PathKm, int? Bearing)> _paths =
        new(StringComparer.OrdinalIgnoreCase);
    private string _bookBand = "";
    private string _status = "";
    private string _lastLogged = "";
    private int _mapGen = -1;             // decode gen the map was painted for
    private string _panelBand = "";       // band whose panel set is currently applied
    private string _mapPathKey = "";      // "mygrid>dxgrid" last painted as a PATH

    public TropoModule() : base(LoadManifest()) { }

    /// <summary>Embedded resource path, read once at startup.</summary>
    private static ModuleManifest LoadManifest()
    {
        // The manifest must be embedded under exactly the resource name "module.json", or
        // construction throws.
        using var s = typeof(TropoModule).Assembly.GetManifestResourceStream("module.json")
            ?? throw new InvalidOperationException("module.json is not embedded");
        using var r = new StreamReader(s);
        return ModuleManifest.Parse(r.ReadToEnd());
    }
    // ----- Lifecycle ----------------------------------------------------------

    protected override Task OnStartAsync(CancellationToken ct)
    {
        var station = St;
        _lang = InitialLang(station);
        // The engine speaks through the desk's one language source.
        DigiEngineHost.Text = (key, args) => Q65Text.T(_lang, key, args);
        _console = new Ft8Console(); // no clock date: the engine owns time
        DigiEngineHost.DataRootPath = () => station.Info.DataRoot;
        DigiEngineHost.Version = Manifest.Version;
        DigiEngineHost.NativeDir = Path.GetDirectoryName(typeof(TropoModule).Assembly.Location) ?? "";
        // The TX drive is claimed here. DisposeAsync releases it only when the module was started.
        station.Radio.TxDrive.Use(Id, true);
        station.Radio.TxDrive.LevelChanged += OnDriveChanged;
        return Task.CompletedTask;
    }

    private static string InitialLang(IStation st)
    {
        // Spanish is detected from the desk's translated setup label. Any other label, or an
        // error, gives English.
        try { return st.T("nav.setup", "") == "AJUSTES" ? "es" : "en"; } catch { return "en"; }
    }

    private string L(string key, params object[] args) => Q65Text.T(_lang, key, args);

    public override async Task ActivateAsync(ActivationReason reason, CancellationToken ct)
    {
        _active = true;
        _mapGen = -1;   // repaint the decode pucks on the first snapshot
        // Re-apply the band's own panel set from the very first paint.
        _panelBand = "";
        _mapPathKey = "";
        // Arriving with the radio off every page band tunes the remembered band's Q65 dial;
        // a dial already on one of the page's bands is never retuned.
        if (reason == ActivationReason.Explicit && TropoBands.NameOf(St.Radio.Cat.FreqHz).Length == 0)
        {
            // A stored band that is no longer known falls back to 2 m.
            var band = TropoBands.Find(St.Store.Get("band", "2m")) ?? TropoBands.Find("2m")!;
            var hz = DialOf(band);
            var warn = await St.Radio.Cat.TuneAsync(hz, Q65).ConfigureAwait(false);
            // The dial is shown only when tuning returned no warning.
            if (warn.Length > 0) Say(warn); else St.Radio.Cat.ShowDial(hz, Q65);
        }
        EnsureEngine();
        FollowAf();
    }

    /// <summary>The AF stream follows {active page} AND {waterfall on}: the operator who
    /// does not want a waterfall does not pay for it.</summary>
    private void FollowAf()
    {
        // Only a stored "0" turns the waterfall off; a missing value counts as on.
        var want = _active && St.Store.Get("wf", "1") != "0";
        if (want && _af is null) _af = St.Radio.Af.Request(Id);
        else if (!want && _af is not null) { _af.Dispose(); _af = null; }
    }

    protected override Task OnDeactivateAsync(CancellationToken ct)
    {
        // OFF AIR ON LEAVE: leaving the page halts and tears down the decode engine.
        _active = false;
        FollowAf();
        // Leaving the page stops the engine for any reason other than disposal.
        StopEngine("leave");
        // No band map over another band's rig: the markers belong to THIS band's decodes.
        try { St.Map.Clear(); } catch { }
        return Task.CompletedTask;
    }

    protected override Task OnPttDroppedAsync(string reason)
    {
        // A failing halt must not keep the status line and the repaint from running.
        try { Host()?.Halt("dropped"); } catch { }
        Say("PTT: " + reason);
        St.Changed();
        return Task.CompletedTask;
    }

    public override async ValueTask DisposeAsync()
    {
        _active = false;
        // Only a started module touches the desk's AF feed and TX drive.
        if (Started) FollowAf();
        if (Started)
        {
            St.Radio.TxDrive.LevelChanged -= OnDriveChanged;
            St.Radio.TxDrive.Use(Id, false);
        }
        // StopEngine also runs for a module that was never started; with no host it returns early.
        StopEngine("dispose");
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>The drive slider's level is forwarded to the running engine.</summary>
    private void OnDriveChanged(int level)
    {
        try { Host()?.SetTxLevel(level); } catch { }
    }

    private long DialOf(TropoBands.Band band)
    {
        long hz = 0;
        try { hz = St.Radio.Bands.DialHz(band.Name, Q65); } catch { }
        // A failing or non-positive dial lookup falls back to the band's built-in Q65 dial.
        return hz > 0 ? hz : band.Q65DialHz;
    }

    private string Mode()
    {
        // An unparsable stored mode falls back to the default submode.
        return Q65Mode.TryParse(St.Store.Get("mode", "Q65-30A"), out var m)
            ? m.Canonical : Q65Mode.Default.Canonical;
    }

    /// <summary>
    /// Parsing uses the invariant culture; any unparsable text gives the fallback.
    /// </summary>
    private static int Int(string text, int fallback) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private Ft8SequencerOptions Options()
    {
        var mode = Mode();
        Q65Mode.TryParse(mode, out var q);
        // Stored values are clamped. For example, retries "0" becomes 1, "99" becomes 30, and junk
        // becomes 5. TX Hz is clamped into the submode's base-tone range.
        return new Ft8SequencerOptions
        {
            MyCall = St.Info.MyCall,
            MyGrid = St.Info.MyGrid,
            Activity = "DX",
            AutoSeq = true,
            AnswerAll = false,          // keep calling the ONE DX
            SkipTx1 = St.Store.Get("skipTx1", "1") != "0",
            TxEven = St.Store.Get("txEven", "1") != "0",
            MaxRetries = Math.Clamp(Int(St.Store.Get("retries", "5"), 5), 1, 30),
            OpMode = Ft8OpMode.Normal,
            DefaultTxHz = Math.Clamp(Int(St.Store.Get("txDf", "1000"), 1000), q.MinBaseHz, q.MaxBaseHz),
            HoldTx = St.Store.Get("holdTx", "0") == "1",
            CallPick = St.Store.Get("callPick", "first") == "best" ? Ft8CallPick.Best : Ft8CallPick.First,
            SlotMs = q.SlotMillis,
            Mode = mode,
        };
    }

    private NativeFt8Host? Host()
    {
        lock (_gate) return _host;
    }

    private void EnsureEngine()
    {
        if (!_active) return;
        lock (_gate)
        {
            if (_host is not null) return;
            // A failed native load is retried at most every 3 s, not on every status poll.
            if (Environment.TickCount64 < _nextStartTry) return;
            // Setting the next-try time inside the lock also turns away a second caller for 3 s
            // while this one builds the engine.
            _nextStartTry = Environment.TickCount64 + 3_000;
        }
        var st = St;
        // A missing native library only sets the status. The snapshot poll retries after the 3 s
        // wait.
        if (!HccQ65Native.Available)
        {
            Say(L("q65.needsDll"));
            return;
        }
        var audio = new BusAudioIo(st.Radio.Audio, Id);
        // Same root the other decoders use (log/), NOT the page store's dir.
        var journal = new Ft8QsoJournal(Path.Combine(st.Info.DataRoot, "log", ModuleId), false);
        NativeFt8Host? host = null;
        try
        {
            var options = Options();
            // The host writes decodes straight into _decodes, which the snapshot reads without a
            // lock.
            host = new NativeFt8Host(options, _decodes, audio,
                new BusPtt(st.Radio.Ptt, Id, error => { journal.Note("ptt-fail", error); Say(error); }),
                Ft8DspFactory.Create(options.MyCall, options.MyGrid, false), journal);
            host.DecodeReady += OnDecode;
            host.QsoReady += () => { Autolog(radiated: true); st.Changed(); };
            host.Changed += () => st.Changed();
            var band = TropoBands.NameOf(st.Radio.Cat.FreqHz);
            // The band is set only when the dial sits on one of the page's bands.
            if (band.Length > 0) host.SetBand(band);
            // The engine transmits at the drive slider's level.
            host.SetTxLevel(st.Radio.TxDrive.Level);
            // No software monitoring: the operator hears the band from the station.
            host.SetRxMonitor(false);
            host.SetMode(options.Mode);
            host.SetRxHz(Int(st.Store.Get("rxDf", "1000"), 1000));         // Rx Hz = cursor
            host.SetTxHz(options.DefaultTxHz);
            host.ApplyDecodeLimits(1, Q65Mode.AudioLowHz, Q65Mode.AudioHighHz);   // decode window: off / low / high Hz
            // Frequency tolerance and drift bound the decoder's frequency hypothesis.
            host.SetQ65Tolerance(Int(st.Store.Get("ftol", "0"), 0),
                                 Int(st.Store.Get("drift", "-1"), -1));
            // Q65 averaging: off by default; "avg" remembers the operator's last choice.
            host.SetQ65Average(st.Store.Get("avg", "0") == "1");
            host.Start();   // core is live: RxFrame->waterfall begins feeding AF
            // The fields are published only after Start succeeds. On failure they stay null, so
            // the next attempt starts from scratch.
            lock (_gate) { _host = host; _audio = audio; _journal = journal; }
            Say("HCC " + options.Mode);
        }
        catch (Exception e)
        {
            // Everything built here is disposed in reverse order, and the error becomes the
            // status.
            host?.Dispose();
            journal.Dispose();
            audio.Dispose();
            Say("Q65: " + e.Message);
        }
        st.Changed();
    }

    private void StopEngine(string reason)
    {
        NativeFt8Host? host;
        Ft8QsoJournal? journal;
        lock (_gate)
        {
            host = _host;
            journal = _journal;
            _host = null;
            _audio = null;
            _journal = null;
            _nextStartTry = 0;   // a fresh engine gets a fresh start budget
        }
        if (host is null) return;
        // Confirmations still queued are written before the engine goes away.
        try { Autolog(host, leaving: true); } catch { }
        // Each step has its own try, so a failing halt still lets the host and journal be
        // disposed. Halt always comes before Dispose.
        try { host.Halt(reason); } catch { }
        try { host.Dispose(); } catch { }
        try { journal?.Dispose(); } catch { }
    }

    /// <summary>
    /// Null text is stored as empty.
    /// </summary>
    private void Say(string text) { _status = text ?? ""; _console.SetStatus(_status); }

    private void OnDecode(DecodeTick tick)
    {
        // The core's receive thread: return fast and marshal nothing.
        if (string.IsNullOrEmpty(tick.Id))
            tick.Id = Interlocked.Increment(ref _decodeSeq).ToString(CultureInfo.InvariantCulture);
        try { _console.NoteDecode(tick, St.Info.MyCall); } catch { }
        try { ReportHeard(tick); } catch { }
        // Autolog runs after every decode, so a QSO confirmed by this decode is written at once.
        Autolog();
        St.Changed();
    }

    private DecodeTick[] Rows()
    {
        // The core's receive thread keeps trimming while this list is read:
        // snapshot defensively and retry briefly, never lock the hot decode path.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // ToArray can throw while the decode thread mutates the list. After three failed tries
            // an empty snapshot is returned.
            try { return _decodes.ToArray(); }
            catch (ArgumentException) { continue; }
            catch (InvalidOperationException) { continue; }
        }
        return [];
    }

    // ----- Heard (reciprocal spotting, no wire) and the logbook gap ----------

    private bool Grid4(string grid)
    {
        // Distance is derived from the heard grid and ours; at least a 4-char locator is needed.
        var g = (grid ?? "").Trim();
        return g.Length >= 4 && St.Geo.IsGrid(g);
    }

    /// <summary>One fresh, in-window, callsign-shaped decode -> a shared reciprocal
    /// spot.  Own transmissions and junk slots stay out.</summary>
    private void ReportHeard(DecodeTick tick)
    {
        // Only fresh, on-air, confident decodes are spotted.
        if (!tick.IsNew || tick.OffAir || tick.LowConfidence) return;
        var st = St;
        var me = st.Info.MyCall;
        if (Ft8Console.IsOwnTransmit(tick.Message, me)) return;
        var call = (tick.DxCall ?? "").Trim().ToUpperInvariant();
        if (call.Length < 3 || Ft8Console.SameCall(call, me)) return;
        if (tick.DfHz < 0 || tick.DfHz > 5000) return;    // no off-screen cursor spots
        // A dial outside the amateur bands must tag NO real band.
        var freq = st.Radio.Cat.FreqHz;
        // The spot is skipped when the dial is outside the amateur bands.
        if (!st.Radio.Bands.IsAmateur(freq)) return;
        // The spot frequency is dial plus audio offset; for example, 144 170 000 + 1 000 gives 144
        // 171 000 Hz.
        st.Spots.ReportHeard(new HeardReport
        {
            Call = call,
            Grid = Grid4(tick.Grid) ? tick.Grid.Trim().ToUpperInvariant() : "",
            FreqHz = freq + tick.DfHz,
            Snr = tick.Snr,
            Mode = Q65,
        });
    }

    private (bool Worked, bool Grid) BookOf(string call, string grid, string band)
    {
        // A short call or an unknown band returns "not worked" without touching the cache.
        if (call.Length < 3 || band.Length == 0) return (false, false);
        var book = St.Book;
        if (!book.Ready) return (false, false);
        var key = call + "|" + grid;
        var now = Environment.TickCount64;
        lock (_book)
        {
            // The cache belongs to one band; a band change empties it.
            if (!string.Equals(band, _bookBand, StringComparison.OrdinalIgnoreCase))
            { _book.Clear(); _bookBand = band; }
            // A cached answer younger than BookTtlMs is served without asking the logbook.
            if (_book.TryGetValue(key, out var hit) && now - hit.At < BookTtlMs) return (hit.Worked, hit.Grid);
        }
        var worked = false; var newGrid = false;
        try
        {
            // The logbook is queried outside the lock. An exception leaves both flags false, and
            // that answer is cached for the TTL too.
            worked = book.Worked(call, band, Q65);
            if (Grid4(grid)) newGrid = book.Needed(call, band, Q65, grid).NewGrid;
        }
        catch { }
        lock (_book)
        {
            // Past 3000 entries the cache is emptied wholesale rather than trimmed.
            if (_book.Count > 3000) _book.Clear();
            _book[key] = (worked, newGrid, now);
        }
        return (worked, newGrid);
    }

    /// <summary>How long a cached logbook answer is served before it is asked again.</summary>
    private const long BookTtlMs = 60_000;

    private void ForgetBook(string call)
    {
        lock (_book)
            foreach (var k in _book.Keys.Where(k => k.StartsWith(call + "|", StringComparison.OrdinalIgnoreCase)).ToList())
                _book.Remove(k);
    }

    /// <summary>Self<->peer path: distance, IARU distance and bearing, cached.</summary>
    private (int? Km, int? PathKm, int? Bearing) PathTo(string myGrid, string grid)
    {
        if (!Grid4(grid) || !Grid4(myGrid)) return (null, null, null);
        var key = myGrid + ">" + grid;
        lock (_paths)
            if (_paths.TryGetValue(key, out var hit)) return hit;

        // A failed or missing path is cached as nulls as well and is not retried until the cache
        // is emptied.
        var result = ((int?)null, (int?)null, (int?)null);
        try
        {
            if (St.Geo.Path(myGrid, grid) is { } p)
                result = ((int?)Math.Round(p.Km), (int?)p.IaruKm,
                          (int?)Math.Round(p.AzimuthDeg) % 360);
        }
        catch { }

        lock (_paths)
        {
            // Past 5000 entries the cache is emptied wholesale.
            if (_paths.Count > 5000) _paths.Clear();
            _paths[key] = result;
        }
        return result;
    }

    /// <summary>Decoded operators as map points (30-minute window, capped) and the
    /// selected one as the path.  Painted per decode GENERATION, not per poll.</summary>
    private void PaintMap(NativeFt8Host host, DecodeTick[] rows, string me, string myGrid, string dxGrid)
    {
        var st = St;
        if (host.DecodeGen != _mapGen)
        {
            _mapGen = host.DecodeGen;
            var now = (int)Ft8SlotClock.TimeMsOfDay(DateTimeOffset.UtcNow);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var points = new List<MapPoint>();
            // Rows are walked newest first, keeping up to 300 points. The seen set keeps only each
            // call's newest row.
            for (var i = rows.Length - 1; i >= 0 && points.Count < 300; i--)
            {
                var d = rows[i];
                if (d.OffAir || !Grid4(d.Grid)) continue;
                // Ages wrap at midnight. For example, now 60 000 and TimeMs 86 340 000 gives -86
                // 280 000, plus 86 400 000 = 120 000 ms (2 min).
                var age = now - (int)d.TimeMs; if (age < 0) age += 86_400_000;
                // Rows older than 30 minutes (1 800 000 ms) are left off the map.
                if (age > MapMinutes * 60_000) continue;
                var call = (d.DxCall ?? "").Trim().ToUpperInvariant();
                if (call.Length < 3 || !seen.Add(call)) continue;
                if (Ft8Console.IsOwnTransmit(d.Message, me)) continue;   // that is US, not a place
                if (st.Geo.Center(d.Grid) is not { } c) continue;
                var toMe = me.Length >= 3 && Ft8Console.TryParseAnswerToMe(d.Message, me, out _, out _);
                points.Add(new MapPoint
                {
                    Lat = c.Lat, Lon = c.Lon, Label = call,
                    Color = toMe ? "#FFB020"
                          : Ft8Console.LooksCq(d.Message) ? "#4CD964" : "#3EC8E8",
                });
            }
            st.Map.Points(points);
        }

        // The path follows the SELECTION, not the decode cycle.
        var pathKey = myGrid + ">" + dxGrid;
        // The path is repainted only when the grid pair changes. Activation resets the key so the
        // first snapshot paints it.
        if (pathKey == _mapPathKey) return;
        _mapPathKey = pathKey;
        MapPath? path = null;
        // When either grid is missing or unplaceable, a null path is sent.
        if (Grid4(myGrid) && st.Geo.Center(myGrid) is { } a
            && Grid4(dxGrid) && st.Geo.Center(dxGrid) is { } b)
            path = new MapPath { From = a, To = b, Color = "#FFB020" };
        st.Map.Path(path);
    }

    // ----- Autolog ------------------------------------------------------------

    private void Autolog(bool leaving = false, bool radiated = false) { var h = Host(); if (h is not null) Autolog(h, leaving, radiated); }

    // Everything the sequencer reports as loggable is written; with nothing loggable,
    // a confirmed console QSO is taken and written instead.
    private void Autolog(NativeFt8Host host, bool leaving = false, bool radiated = false)
    {
        // Sequencer loggables are written first. The console's confirmed QSO is used only when
        // there were none.
        var loggable = host.Sequencer.TakeLoggables(leaving, radiated);
        foreach (var draft in loggable)
            Write(host, draft, "HCC " + host.Mode);
        if (loggable.Count > 0 || _console.Phase != "confirmed") return;
        var confirmed = host.Sequencer.TakeConfirmed(_console.DxCall, _console.DxGrid);
        if (confirmed is not null) Write(host, confirmed, "HCC " + host.Mode);
    }

    /// <summary>The engine's QSO as a desk <see cref="QsoDraft"/>.</summary>
    internal QsoDraft Draft(NativeQsoDraft draft, string engineMode, string comment, DateTimeOffset endUtc)
    {
        var st = St;
        var freq = st.Radio.Cat.FreqHz;
        // The draft's grid is used when present, else the console's. It is kept only when it is a
        // valid 4+ character locator.
        var dxGrid = (draft.DxGrid.Length > 0 ? draft.DxGrid : _console.DxGrid).Trim().ToUpperInvariant();
        return new QsoDraft
        {
            Call = draft.DxCall.Trim().ToUpperInvariant(),
            Grid = Grid4(dxGrid) ? dxGrid : "",
            FreqHz = freq,
            Mode = engineMode,
            RstSent = draft.ReportSent,
            RstRcvd = draft.ReportRcvd,
            StartUtc = draft.StartUtc == default ? endUtc : draft.StartUtc,
            EndUtc = endUtc,
            Comment = comment,
            PropMode = TropoLog.PropMode(st.Store.Get("prop", ""), freq),
        };
    }

    private void Write(NativeFt8Host host, NativeQsoDraft draft, string comment)
    {
        var st = St;
        var entry = Draft(draft, host.Mode, comment, DateTimeOffset.UtcNow);
        _journal?.Note("log", "call=" + entry.Call + " sent=" + entry.RstSent + " rcvd=" + entry.RstRcvd +
            " grid=" + entry.Grid + " prop=" + entry.PropMode);
        var call = entry.Call;
        // The console and last-logged fields update at once, before the asynchronous write
        // finishes.
        _console.MarkLogged(call);
        _lastLogged = call;
        _lastLoggedUtc = DateTimeOffset.UtcNow;
        ForgetBook(call);   // BEFORE the write: no window with a stale answer
        // The write runs detached. Its failure only reaches the operator as status text.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await st.Book.WriteAsync(entry).ConfigureAwait(false);
                ForgetBook(call);   // after the write: the next paint is against the NEW truth
                if (!result.Ok) Say(result.Text.Length > 0 ? result.Text : "LOG: " + result.Status);
                else st.Flash("LOG " + call + (result.Status == LogStatus.Queued ? " (queued)" : ""));
            }
            catch (Exception e) { Say("LOG: " + e.Message); }
            st.Changed();
        });
    }

    // ----- Snapshot -----------------------------------------------------------

    public override object? Snapshot()
    {
        // An inactive page returns no snapshot.
        if (!_active) return null;
        EnsureEngine();  // a failed start (no DLL) is retried from the poll
        var st = St;
        var rig = st.Radio.Cat;
        var drive = st.Radio.TxDrive;
        var myCall = st.Info.MyCall;
        var myGrid = st.Info.MyGrid;
        var host = Host();
        var freq = rig.FreqHz;
        var band = TropoBands.NameOf(freq);
        FollowBandPanels(band);
        var bands = TropoBands.All.Select(b => b.Name).ToArray();

        // Without an engine, only the page-level fields are returned.
        if (host is null)
            return new
            {
                on = false, status = _status, mode = Mode(), band, freq, myCall, myGrid, bands,
                txLevel = drive.Level, txAuto = drive.Auto, txAutoAllowed = drive.AutoAllowed,
                store = PageStore,
            };
        // The band is re-applied on every poll, so a manual retune is picked up.
        if (band.Length > 0) host.SetBand(band);

        BusAudioIo? busAudio;
        lock (_gate) busAudio = _audio;
        var audioError = "";
        // Ensure re-attaches a dropped bus; its error text overrides the status line.
        try { audioError = busAudio?.Ensure() ?? ""; }
        catch (Exception e) { audioError = e.Message; }

        // A negative rig frequency is passed as 0 because the status field is unsigned.
        var status = host.ToRadioStatus((ulong)Math.Max(0, freq), rig.Mode);
        if (myCall.Length >= 3)
        {
            try { _console.SyncFromRadio(status, myCall, myGrid, "DX"); } catch { }
        }
        Q65Mode.TryParse(host.Mode, out var q);
        var seq = host.Sequencer;
        // The sequencer's grid wins when it holds a usable grid; otherwise the console's is used.
        var dxGridNow = Ft8Console.ShortGrid(seq.DxGrid).Length > 0 ? seq.DxGrid : _console.DxGrid;
        var dxPath = PathTo(myGrid, dxGridNow);
        var rows = Rows();
        try { PaintMap(host, rows, myCall, myGrid, dxGridNow); } catch { }
        // For example, 250 rows start the listing at row 30.
        var shown = Math.Max(0, rows.Length - MaxRows);
        var decodes = new List<object>(rows.Length - shown);
        for (var i = shown; i < rows.Length; i++)
        {
            var d = rows[i];
            // Off-air rows and our own transmissions are not listed.
            if (d.OffAir || Ft8Console.IsOwnTransmit(d.Message, myCall)) continue;
            if (string.IsNullOrEmpty(d.Id))
                d.Id = Interlocked.Increment(ref _decodeSeq).ToString(CultureInfo.InvariantCulture);
            var dxCall = (d.DxCall ?? "").Trim().ToUpperInvariant();
            var dxGrid = (d.Grid ?? "").Trim().ToUpperInvariant();
            var path = PathTo(myGrid, dxGrid);
            // "Worked before" and "new grid" ride each row.
            var (worked, newGrid) = BookOf(dxCall, dxGrid, band);
            decodes.Add(new
            {
                id = d.Id,
                time = d.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                snr = d.Snr, dt = Math.Round(d.Dt, 1), df = d.DfHz, message = (d.Message ?? "").Trim(),
                call = dxCall, grid = dxGrid,
                ap = d.Q65Ap, avg = d.Q65Avg, isNew = d.IsNew, low = d.LowConfidence,
                looksCq = Ft8Console.LooksCq(d.Message),
                toMe = myCall.Length >= 3 && Ft8Console.TryParseAnswerToMe(d.Message, myCall, out _, out _),
                worked, newGrid,
                km = dxGrid.Length > 0 ? path.Km : null,
                bearing = dxGrid.Length > 0 ? path.Bearing : null,
            });
        }

        return new
        {
            on = true,
            // A downed audio bus must not read as an operable desk.
            audioOk = audioError.Length == 0 && st.Radio.Audio.IsOpen,
            status = audioError.Length > 0 ? audioError : _status.Length > 0 ? _status : _console.Status,
            engine = host.DspEngine, engineAvailable = host.DspAvailable,
            mode = host.Mode, period = q.PeriodSeconds, slotLetter = q.Letter.ToString(),
            band, freq, myCall, myGrid, bands,
            txEnabled = status.TxEnabled, transmitting = host.Transmitting, decoding = host.Decoding,
            firstTx = status.TxFirst, phase = _console.Phase,
            seqTx = seq.TxIndex, messages = seq.Messages, txMessage = status.TxMessage ?? "",
            dxCall = seq.DxCall, dxGrid = dxGridNow, sentRst = seq.ReportSent, recvRst = seq.ReportRcvd,
            km = dxGridNow.Length > 0 ? dxPath.Km : null,
            pathKm = dxGridNow.Length > 0 ? dxPath.PathKm : null,
            bearing = dxGridNow.Length > 0 ? dxPath.Bearing : null,
            rxDf = host.RxDf, txHz = seq.TxAudioHz,
            minBaseHz = q.MinBaseHz, maxBaseHz = q.MaxBaseHz, minHz = Q65Mode.AudioLowHz, maxHz = Q65Mode.AudioHighHz,
            occupiedHz = q.OccupiedHz,
            holdTx = seq.HoldTx, skipTx1 = seq.SkipTx1,
            callPick = seq.CallPick == Ft8CallPick.Best ? "best" : "first",
            q65ftol = host.Q65FtolHz, q65drift = host.Q65DriftHz,
            q65avg = host.Q65AverageOn, deep = host.DeepArmed,
            txLevel = drive.Level, txAuto = drive.Auto, txAutoAllowed = drive.AutoAllowed, txLocked = drive.Locked,
            rxVu = host.RxVu,
            propMode = TropoLog.PropMode(st.Store.Get("prop", ""), freq),
            propModeRaw = st.Store.Get("prop", ""),   // "" = AUTO, else the operator's own override
            wf = st.Store.Get("wf", "1") != "0",
            hasRotor = st.Radio.Rotor.Present,
            rotorDeg = st.Radio.Rotor.AzimuthDeg,
            book = st.Book.Ready, lastLogged = _lastLogged,
            lastLoggedAt = _lastLogged.Length > 0 ? _lastLoggedUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "",
            gen = host.DecodeGen,
            decodes,
            waterfall = Waterfall(st.Radio.Af),
            store = PageStore,
        };
    }

    /// <summary>The shared display-line format: 16 lines x 400 bins up to
    /// <see cref="WfHighHz"/>, each bin the peak of its source columns.</summary>
    internal static object Waterfall(IReadOnlyList<AfLine> afLines)
    {
        var levels = new string[afLines.Count];
        var bins = new byte[WfBins];
        for (var i = 0; i < afLines.Count; i++)
        {
            var src = afLines[i].Level;
            // Source columns per Hz. For example, 1024 columns over 6000 Hz gives about 0.171, so
            // each 10 Hz output bin spans about 1.7 columns.
            var per = (double)src.Length / Math.Max(1, afLines[i].HighHz);
            for (var b = 0; b < WfBins; b++)
            {
                var from = (int)Math.Floor(b * WfHighHz / (double)WfBins * per);
                // At least ONE source column per output bin.
                var to = Math.Max(from + 1, (int)Math.Floor((b + 1) * WfHighHz / (double)WfBins * per));
                byte peak = 0;
                // Columns beyond the source's end add nothing, so bins past its width read 0.
                for (var i2 = from; i2 < Math.Min(src.Length, to); i2++) if (src[i2] > peak) peak = src[i2];
                bins[b] = peak;
            }
            // The bins buffer is reused for every line; each line's bytes are encoded before it is
            // overwritten.
            levels[i] = Convert.ToBase64String(bins);
        }
        return new
        {
            seq = afLines.Count > 0 ? afLines[^1].Seq : 0L,
            bins = WfBins, highHz = WfHighHz,
            levels,
        };
    }

    private static object Waterfall(IAfFeed af)
    {
        IReadOnlyList<AfLine> lines;
        try
        {
            var last = af.Latest;
            // Any feed error gives an empty waterfall instead of failing the snapshot.
            lines = last is null ? [] : af.Since(last.Seq - WfLines, WfLines);
        }
        catch { lines = []; }
        return Waterfall(lines);
    }

    /// <summary>A band change brings the band's own panels along (6 m opens the ATR panel).</summary>
    private void FollowBandPanels(string band)
    {
        // Panels react only to a band change. Leaving 6 m does not close the ATR panel.
        if (band == _panelBand) return;
        _panelBand = band;
        if (band == "6m")
        {
            try { St.Panels.Open("atr"); } catch { }
        }
    }

    // ----- Ops ----------------------------------------------------------------

    protected override Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct)
    {
        var band = TropoBands.Find(Text(msg, "band"));
        return band is null
            ? Task.FromResult(ModuleReply.Fail("Q65: " + Text(msg, "band") + "? (6m and up)"))
            : GoBandAsync(band);
    }

    private async Task<ModuleReply> GoBandAsync(TropoBands.Band band, long dial = 0)
    {
        var st = St;
        var host = Host();
        if (dial <= 0) dial = DialOf(band);
        // Radiation stops before the retune, so nothing is keyed while the dial moves.
        await st.Radio.Cat.HaltIfRadiatingAsync().ConfigureAwait(false);
        host?.Halt("band");   // retune-mid-cycle must not transmit on the new band
        var warn = await st.Radio.Cat.TuneAsync(dial, Q65).ConfigureAwait(false);
        // A tune warning fails the request before the band is stored, with the engine already
        // halted.
        if (warn.Length > 0) return ModuleReply.Fail(warn);
        st.Radio.Cat.ShowDial(dial, Q65);
        st.Store.Set("band", band.Name);
        host?.SetBand(band.Name);
        host?.ClearQ65Average();   // a new band starts a fresh average
        st.Changed();
        // The reply shows the dial in kHz; for example, 144 170 000 Hz gives "144170.000".
        return ModuleReply.Done("Q65 " + band.Name + " " + (dial / 1000.0).ToString("0.000", CultureInfo.InvariantCulture));
    }

    protected override async Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct)
    {
        var st = St;
        switch (op)
        {
            case "qsy-band":
            {
                var band = TropoBands.Find(Text(msg, "band"));
                if (band is null) return ModuleReply.Fail(ModuleOps.Unknown(Id, op));
                // A carrier of 0 or less, the starting value, tunes the band's own dial.
                var carrier = 0L; Long(msg, "carrier", ref carrier);
                return await GoBandAsync(band, carrier).ConfigureAwait(false);
            }
            case "lang":
            {
                // The shell sends this on every page; it never needs the engine.
                var lang = Text(msg, "lang").ToLowerInvariant() == "es" ? "es" : "en";
                if (lang != _lang)
                {
                    // Only our own waiting line is retranslated.
                    var wait = Q65Text.T(_lang, "ft8.statusWait");
                    _lang = lang;
                    if (_console.Status == wait) _console.SetStatus(Q65Text.T(lang, "ft8.statusWait"));
                    st.Changed();
                }
                return ModuleReply.Ok;
            }
            case "wf":
                st.Store.Set("wf", On(msg) ? "1" : "0");
                FollowAf();
                st.Changed();
                return ModuleReply.Ok;
            case "prop":
            {
                // Override semantics: an EMPTY value returns the box to AUTO.
                var mode = Text(msg, "mode").ToUpperInvariant();
                // An unknown propagation mode fails; the stored value stays as it was.
                if (mode.Length > 0 && !TropoLog.IsPropMode(mode)) return ModuleReply.Fail("Q65: PROP_MODE?");
                st.Store.Set("prop", mode);
                st.Changed();
                return ModuleReply.Ok;
            }
            case "rot":
            {
                // One point command with azimuth and elevation, then the rotor panel opens.
                if (!st.Radio.Rotor.Present) return ModuleReply.Fail(L("q65.noRotor"));
                // Azimuth must be 0 to 360 inclusive. Elevation is clamped to 0 to 180, and is 0
                // when absent.
                if (!Num(msg, "az", out var deg) || deg < 0 || deg > 360)
                    return ModuleReply.Fail("ROT: az?");
                var elev = Num(msg, "el", out var el) ? Math.Clamp(el, 0, 180) : 0;
                var warn = await st.Radio.Rotor.PointAsync(deg, elev).ConfigureAwait(false);
                if (warn.Length > 0) return ModuleReply.Fail(warn);
                try { st.Panels.Open("rotor"); } catch { }
                return ModuleReply.Done("ROT " + deg.ToString(CultureInfo.InvariantCulture) + "°");
            }

            // TX drive writes route through the drive service, the sole writer of the level.
            case "txlevel":
            {
                if (!Num(msg, "level", out var level)) return ModuleReply.Fail("TX level?");
                // The level is clamped to 0 to 100 before it reaches the drive service.
                var warn = st.Radio.TxDrive.SetLevel(Math.Clamp(level, 0, 100));
                st.Changed();
                return warn.Length > 0 ? ModuleReply.Fail(warn) : ModuleReply.Ok;
            }
            case "txauto":
            {
                var warn = st.Radio.TxDrive.SetAuto(On(msg));
                st.Changed();
                return warn.Length > 0 ? ModuleReply.Fail(warn)
                     : ModuleReply.Done(st.Radio.TxDrive.Auto ? "AUTO PWR" : "MAN PWR");
            }
        }

        var host = Host();
        if (host is null)
            return op is "hunt" or "cat-level" or "cat-func"
                ? ModuleReply.Ok
                : IsOwnOp(op) ? ModuleReply.Fail(_status.Length > 0 ? _status : L("q65.engineDown"))
                : ModuleReply.Fail(ModuleOps.Unknown(Id, op));

        switch (op)
        {
            case "q65-mode":
            {
                Q65Mode.TryParse(host.Mode, out var current);
                var text = Text(msg, "mode");
                Q65Mode target;
                if (text.Length > 0)
                {
                    if (!Q65Mode.TryParse(text, out target)) return ModuleReply.Fail("Q65: " + text + "?");
                }
                else
                {
                    var period = Num(msg, "period", out var p) ? p : current.PeriodSeconds;
                    var letterText = Text(msg, "letter").ToUpperInvariant();
                    // A letter is taken only when it is exactly one character; otherwise the
                    // current one is kept.
                    var letter = letterText.Length == 1 ? letterText[0] : current.Letter;
                    while (!Q65Mode.IsValid(period, letter) && letter > 'A') letter = (char)(letter - 1);
                    if (!Q65Mode.IsValid(period, letter)) return ModuleReply.Fail("Q65: " + period + letter + "?");
                    target = new Q65Mode(period, letter);
                }
                // Asking for the running mode changes nothing.
                if (target.Canonical == host.Mode) return ModuleReply.Ok;
                // Pending confirmations are written before the mode changes.
                Autolog(host, leaving: true);
                host.Halt("mode");   // the old TR geometry must not move RF on the new mode
                host.SetMode(target.Canonical);
                st.Store.Set("mode", target.Canonical);
                // The stored TX Hz is read back from the sequencer after SetMode.
                st.Store.Set("txDf", host.Sequencer.TxAudioHz.ToString(CultureInfo.InvariantCulture));
                lock (_decodes) _decodes.Clear();   // the table starts over with the mode
                Say("HCC " + target.Canonical);
                st.Changed();
                return ModuleReply.Done(target.Canonical);
            }
            case "dx":
            {
                var call = Text(msg, "call").ToUpperInvariant();
                var grid = Text(msg, "grid").ToUpperInvariant();
                // An empty call is allowed; it clears the QSO below.
                if (call.Length > 0 && !Ft8Console.LooksLikeCall(call))
                    return ModuleReply.Fail(L("q65.notCall") + ": " + call);
                if (grid.Length > 0 && !St.Geo.IsGrid(grid))
                    return ModuleReply.Fail("Locator? " + grid);
                Autolog(host, leaving: true);
                if (call.Length == 0)
                {
                    host.Halt("clear-dx");
                    host.SetDx("", null);   // an empty call resets the QSO
                    _console.Reset();
                }
                else
                {
                    // A grid shorter than 4 characters is passed as null.
                    host.SetDx(call, grid.Length >= 4 ? grid : null);
                    _console.StartWork(call, grid, St.Info.MyCall, St.Info.MyGrid, 0, null, "DX", false, host.Sequencer.TxIndex);
                }
                _status = "";
                st.Changed();
                return ModuleReply.Ok;
            }
            case "cq":
            {
                Autolog(host, leaving: true);
                var tx6 = st.Store.Get("cq", "");
                // The stored preset is used only when it starts with CQ; otherwise a plain CQ is
                // built.
                var cq = tx6.StartsWith("CQ", StringComparison.OrdinalIgnoreCase)
                    ? tx6 : Ft8Console.BuildCq(St.Info.MyCall, St.Info.MyGrid, Ft8Console.NoCqTag);
                host.SetTx6(cq);
                _console.StartCq(St.Info.MyCall, St.Info.MyGrid, Ft8Console.ParseCqTag(cq, St.Info.MyCall));
                _status = "";
                st.Changed();
                return ModuleReply.Ok;
            }
            case "tx6":
            {
                var text = Text(msg, "text").ToUpperInvariant();
                Autolog(host, leaving: true);
                // parsed only to let the console SHOW the preset; the engine does the keying
                _console.ApplyTx6(text, St.Info.MyCall, St.Info.MyGrid);
                host.SetTx6(text);
                st.Store.Set("cq", text);
                st.Changed();
                return ModuleReply.Ok;
            }
            case "work":
            {
                var id = Text(msg, "id");
                // The newest row carrying that id: call the sender of a REAL decode, never
                // our own transmit line.
                var pick = Rows().LastOrDefault(d => d.Id == id);
                if (pick is null) return ModuleReply.Fail(L("core.decodeNoCall"));
                if (pick.OffAir || Ft8Console.IsOwnTransmit(pick.Message, St.Info.MyCall))
                    return ModuleReply.Ok;
                Autolog(host, leaving: true);
                var err = host.Work(pick);
                if (err.Length > 0) return ModuleReply.Fail(err);
                _console.StartWork(host.Sequencer.DxCall, host.Sequencer.DxGrid,
                    St.Info.MyCall, St.Info.MyGrid, pick.Snr, null, "DX", Ft8Console.LooksCq(pick.Message),
                    host.Sequencer.TxIndex);
                _status = "";
                st.Changed();
                return ModuleReply.Ok;
            }
            case "hunt":
            {
                var call = Text(msg, "call").ToUpperInvariant();
                if (!Callsign.IsReal(call)) return ModuleReply.Ok; // not a real callsign: no DX selected
                Autolog(host, leaving: true);
                host.SetDx(call, null);
                _console.StartWork(call, "", St.Info.MyCall, St.Info.MyGrid, 0, null, "DX", false, host.Sequencer.TxIndex);
                _status = "";
                st.Changed();
                return ModuleReply.Done("DX " + call);
            }
            case "enable":
            {
                var err = host.EnableTx();
                if (err.Length > 0) return ModuleReply.Fail(err);
                _status = "";
                st.Changed();
                return ModuleReply.Ok;
            }
            case "stop":
                host.Halt("enable-off");
                Say(L("q65.txOff"));
                st.Changed();
                return ModuleReply.Ok;
            case "halt":
                // OFF AIR NOW: the transmit loop and both rig-owning devices stop in one pass
                host.Halt("halt");
                // Halt also cancels bus TX and releases PTT directly, not only through the engine.
                st.Radio.Audio.CancelTx();
                await st.Radio.Ptt.ReleaseAsync(Id).ConfigureAwait(false);
                Say(L("q65.halted"));
                st.Changed();
                return ModuleReply.Ok;
            case "log":
            {
                var seq = host.Sequencer;
                var call = seq.DxCall.Trim().ToUpperInvariant();
                if (call.Length < 3) return ModuleReply.Fail(L("q65.logNeedDx"));
                Write(host, new NativeQsoDraft
                {
                    DxCall = call, DxGrid = seq.DxGrid.Length > 0 ? seq.DxGrid : _console.DxGrid,
                    ReportSent = seq.ReportSent, ReportRcvd = seq.ReportRcvd,
                    StartUtc = seq.QsoStartUtc == default ? DateTimeOffset.UtcNow : seq.QsoStartUtc,
                }, "HCC LOG QSO " + host.Mode);
                return ModuleReply.Ok;
            }
            case "clear":
                lock (_decodes) _decodes.Clear();
                _mapGen = -1;   // the next snapshot repaints an empty map
                st.Changed();
                return ModuleReply.Ok;
            case "clear-rx":
                Autolog(host, leaving: true);     // pending confirmations are written first
                host.Halt("clear-dx");            // Clear also ends the open QSO
                host.SetDx("", null);             // Clear Rx drops the stale DX
                _console.Reset();
                st.Changed();
                return ModuleReply.Ok;
            case "txfirst":
            {
                // An absent "first" means true; only a JSON false selects the odd sequence.
                bool first = !msg.TryGetProperty("first", out var fv) || fv.ValueKind != JsonValueKind.False;
                host.SetTxEven(first);   // even sequence transmits first
                st.Store.Set("txEven", first ? "1" : "0");
                st.Changed();
                return ModuleReply.Ok;
            }
            case "rxdf":
            case "listen":
                // Either "hz" or "df" is accepted. The engine's resulting value is what gets
                // stored.
                if (!Num(msg, "hz", out var rdf) && !Num(msg, "df", out rdf))
                    return ModuleReply.Fail("RX Hz?");
                host.SetRxHz(rdf);
                st.Store.Set("rxDf", host.RxDf.ToString(CultureInfo.InvariantCulture));
                st.Changed();
                return ModuleReply.Ok;
            case "txdf":
                if (!Num(msg, "hz", out var tdf)) return ModuleReply.Fail("TX Hz?");
                host.SetTxHz(tdf);
                st.Store.Set("txDf", host.Sequencer.TxAudioHz.ToString(CultureInfo.InvariantCulture));
                st.Changed();
                return ModuleReply.Ok;
            case "holdtx":
            {
                var on = On(msg);
                host.SetHoldTx(on);
                st.Store.Set("holdTx", on ? "1" : "0");
                st.Changed();
                return ModuleReply.Ok;
            }
            case "skiptx1":
            {
                var on = On(msg);
                host.SetSkipTx1(on);
                st.Store.Set("skipTx1", on ? "1" : "0");
                st.Changed();
                return ModuleReply.Ok;
            }
            case "callpick":
            {
                var best = Text(msg, "pick").Equals("best", StringComparison.OrdinalIgnoreCase);
                host.SetCallPick(best ? Ft8CallPick.Best : Ft8CallPick.First);
                st.Store.Set("callPick", best ? "best" : "first");
                st.Changed();
                return ModuleReply.Ok;
            }
            case "q65tol":
                // Tolerance and drift travel together; a missing one keeps the engine's value.
                {
                    var tol = Num(msg, "ftol", out var ft) ? ft : host.Q65FtolHz;
                    var drift = Num(msg, "drift", out var dr) ? dr : host.Q65DriftHz;
                    host.SetQ65Tolerance(tol, drift);
                    st.Store.Set("ftol", host.Q65FtolHz.ToString(CultureInfo.InvariantCulture));
                    st.Store.Set("drift", host.Q65DriftHz.ToString(CultureInfo.InvariantCulture));
                    st.Changed();
                    return ModuleReply.Ok;
                }
            case "q65avg":
                // Clearing the average neither changes the stored "avg" setting nor triggers a
                // repaint.
                if (msg.TryGetProperty("clear", out var clr) && clr.ValueKind == JsonValueKind.True)
                {   // the AVG clear button wipes the engine's accumulated average
                    host.ClearQ65Average();
                    return ModuleReply.Done("AVG CLR");
                }
                {
                    var on = On(msg);
                    host.SetQ65Average(on);
                    st.Store.Set("avg", on ? "1" : "0");
                    st.Changed();
                    return ModuleReply.Ok;
                }
            case "deep":
                host.ArmDeep();
                st.Changed();
                return ModuleReply.Ok;
            case "cat-level":
            case "cat-func":
                return ModuleReply.Ok;
            default:
                return ModuleReply.Fail(ModuleOps.Unknown(Id, op));
        }
    }

    /// <summary>
    /// Ops listed here fail with the engine-down status while no engine runs. Any op handled below
    /// and left out of this list gets the unknown-op reply instead.
    /// </summary>
    internal static readonly IReadOnlyList<string> EngineOps =
    [
        "q65-mode", "work", "dx", "tx6", "cq",
        "enable", "stop", "halt", "log", "clear", "clear-rx",
        "txfirst", "rxdf", "listen", "txdf",
        "holdtx", "skiptx1", "callpick",
        "q65tol", "q65avg", "deep",
    ];

    private static bool IsOwnOp(string op) => EngineOps.Contains(op);

    private static bool Num(JsonElement msg, string name, out int value)
    {
        value = 0;
        // A non-object message or a missing field gives false with value 0.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty(name, out var e)) return false;
        if (e.ValueKind == JsonValueKind.Number)
        {
            if (e.TryGetInt32(out value)) return true;
            // Fractional numbers are rounded half to even (2.5 gives 2, 999.6 gives 1000).
            // Magnitudes of int.MaxValue or more are rejected.
            if (e.TryGetDouble(out var d) && !double.IsNaN(d) && Math.Abs(d) < int.MaxValue)
            { value = (int)Math.Round(d); return true; }
            return false;
        }
        return e.ValueKind == JsonValueKind.String &&
               int.TryParse(e.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// A non-object message also counts as on.
    /// </summary>
    private static bool On(JsonElement msg) =>
        // an ABSENT "on" defaults to true, so set(enable) always arms
        msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("on", out var e) || e.ValueKind != JsonValueKind.False;
}
