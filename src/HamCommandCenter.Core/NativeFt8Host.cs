using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>
/// The embedded digital-mode host: one object behind the same seam the hosted
/// path fills, composed of three existing pieces:
/// <list type="bullet">
/// <item><description><see cref="Ft8Sequencer"/> — the QSO contract.
/// <c>Work</c>/<c>EnableTx</c> return an empty string on success and a short
/// reason on refusal.</description></item>
/// <item><description><see cref="NativeFt8Pipeline"/> — a slot's capture becomes
/// a <see cref="DecodeTick"/>, raised through <see cref="DecodeReady"/>.</description></item>
/// <item><description><see cref="Ft8AudioEngine"/> — slot framing and
/// transmission, with PTT reported back through <see cref="TrackingPtt"/>.</description></item>
/// </list>
/// <para>
/// Thread model: slot captures arrive from the audio engine and are queued;
/// one background worker at a time drains the queue and decodes. Events are
/// raised on whichever thread produced them; the page marshals.</para>
/// </summary>
public sealed class NativeFt8Host : IDisposable
{
    private readonly Ft8Sequencer _seq;
    private readonly Ft8AudioEngine _audio;
    private readonly NativeFt8Pipeline _pipe;
    private readonly IFt8Dsp _dsp;
    /// <summary>Written from the PTT callback under <c>_gate</c>.</summary>
    private bool _transmitting;
    /// <summary>True from enqueue until the decode worker has drained the queue. Written under <c>_gate</c>.</summary>
    private bool _decoding;
    /// <summary>
    /// One-shot flag: set by ArmDeep, cleared by the worker when a non-early capture consumes it.
    /// </summary>
    private bool _deepNext;
    /// <summary>1 while a background decode worker owns the queue, else 0.</summary>
    private int _decodeWorker;
    /// <summary>
    /// Bumps on every slot the background worker has finished decoding, so
    /// the UI can observe each retire.
    /// </summary>
    private int _decodeGen;

    /// <summary>Monotonic count of decodes the background worker has retired.</summary>
    public int DecodeGen => Volatile.Read(ref _decodeGen);
    private readonly IFt8QsoTrace? _trace;
    private int _q65FtolHz;      // 0 = HCC's own CQ-sub pass
    private bool _q65AvgOn;

    // Mutated by more than one caller; every read and every write takes
    // this lock.
    private readonly object _gate = new();
    private string _band = "";
    /// <summary>The RX decode centre the operator set. Written under <c>_gate</c>.</summary>
    private int _rxDf = 1500;
    private string _mode = "FT8";
    // Slot captures waiting for the decode worker, oldest first; at most two
    // are kept.
    private readonly Queue<Ft8SlotCapture> _pendingSlots = new();

    /// <summary>Concise status text (HCC activity / "DSP offline").</summary>
    public string StatusText { get; private set; } = "";

    // <0 = unset; ≥0 is the Q65 drift bound handed to the decoder.
    private int _q65DriftHz = -1;

    public NativeFt8Host(
        Ft8SequencerOptions options,
        List<DecodeTick> bandActivity,
        IFt8AudioIo audio,
        IFt8Ptt? ptt = null,
        IFt8Dsp? dsp = null,
        IFt8QsoTrace? trace = null)
    {
        _trace = trace;
        _seq = new Ft8Sequencer(options) { Trace = trace };
        // Without an injected DSP, one is built from the options' call and grid.
        _dsp = dsp ?? Ft8DspFactory.Create(options.MyCall, options.MyGrid, false);
        _pipe = new NativeFt8Pipeline(_seq, _dsp, bandActivity);

        // Every key change updates _transmitting before Changed fires, so listeners read the new
        // state.
        var tx = new TrackingPtt(ptt ?? new NullFt8Ptt(), on =>
        {
            lock (_gate) _transmitting = on;   // written on whichever thread calls into here
            Changed?.Invoke();
        });
        // Audio is required and throws ArgumentNullException when missing.
        _audio = new Ft8AudioEngine(audio ?? throw new ArgumentNullException(nameof(audio), "the engine needs RADIO's audio"),
                                    clock: null, tx);
        _audio.DeepDecodeRequested += OnDeepDecode;
        _audio.SlotBeginning += period =>
        {
            // The sequencer moves to the new period before the arm is recomputed, so the arm
            // follows the new slot's plan.
            _seq.OnSlotStart(period);
            RefreshTxArm();
        };
        _audio.SlotComplete += _ => RefreshTxArm();
        _audio.TxCompleted += () =>
        {
            // The sequencer records the completed transmission before anyone
            // is told to look.
            if (!_seq.NoteTxCompleted())
            {
                return;     // nothing radiated to log
            }

            // Raised off the audio thread so a slow subscriber cannot stall it.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { QsoReady?.Invoke(); }
                catch { /* best-effort */ }
            });
        };
        _audio.StatusChanged += s => StatusText = s;
        // The host's event is read at raise time, so subscribers added after construction still
        // receive ticks.
        _pipe.DecodeReady += tick => DecodeReady?.Invoke(tick);
        _pipe.TxPlanChanged += _ => RefreshTxArm();
    }

    // ---- events (marshalled to the UI thread by the page) --------------------

    /// <summary>One slot's decodes, in decode order.</summary>
    public event Action<DecodeTick>? DecodeReady;
    /// <summary>Live state changed (slot framing, transmit, status).</summary>
    public event Action? Changed;
    /// <summary>A transmission completed and the sequencer recorded it. Raised on a pool thread.</summary>
    public event Action? QsoReady;

    /// <summary>The QSO contract, for the shared page bodies.</summary>
    public Ft8Sequencer Sequencer => _seq;

    // ---- host surface, so the pages are one body ------------------------------

    public bool Running => _audio.Running;
    /// <summary>Whether the DSP is present.</summary>
    public bool DspAvailable => _dsp.IsAvailable;
    /// <summary>The DSP name shown in the UI; "hcc_ft8" is the fallback for an unnamed engine.</summary>
    public string DspEngine => string.IsNullOrEmpty(_dsp.Engine) ? "hcc_ft8" : _dsp.Engine;
    /// <summary>Snapshot of the radiating flag, taken under the gate.</summary>
    public bool Transmitting { get { lock (_gate) return _transmitting; } }

    /// <summary>Snapshot of the busy flag.</summary>
    public bool Decoding { get { lock (_gate) return _decoding; } }
    /// <summary>RX decode centre (Hz); not transmit audio.</summary>
    public int RxDf { get { lock (_gate) return _rxDf; } }
    public string Mode { get { lock (_gate) return _mode; } }

    /// <summary>True while a deep re-decode is armed (consumed by the next non-early slot).</summary>
    public bool DeepArmed { get { lock (_gate) return _deepNext; } }
    public int RxVu => _audio.RxVu;
    public int TxVu => _audio.TxVu;
    /// <summary>Current transmit level; see <see cref="SetTxLevel"/>.</summary>
    public int TxLevel => _audio.TxLevel;
    public int[] RxScope => _audio.RxScope;
    public int[] RxSpec => _audio.RxSpec;
    public int[][] RxTrail => _audio.RxTrail;

    /// <summary>Whole waterfall history, bounded — see
    /// <see cref="Ft8AudioEngine.CopyHistory"/>.</summary>
    public int[][] CopyRxHistory(int maxRows) => _audio.CopyHistory(maxRows);
    public int RxHopSeq => _audio.RxHopSeq;

    /// <summary>The receive observer; see <see cref="Ft8AudioEngine.ObserveRx"/>.</summary>
    public Action<ReadOnlyMemory<short>> ObserveRx
    {
        get => _audio.ObserveRx;
        set => _audio.ObserveRx = value;
    }

    public string AudioHint
    {
        get
        {
            var hint = _audio.Hint;
            var engine = _dsp.Engine;
            var status = _dsp.Status;
            // Non-empty parts are joined with " · ". An empty hint, engine E and status S gives "E
            // · S".
            var joined = engine.Length == 0 ? hint : hint.Length == 0 ? engine : hint + " · " + engine;
            if (status.Length != 0)
            {
                return joined.Length != 0 ? joined + " · " + status : status;
            }

            return joined;
        }
    }

    /// <summary>Sets the transmit digital level (see <see cref="Ft8AudioEngine.TxLevel"/>).</summary>
    public void SetTxLevel(int level) => _audio.TxLevel = level;

    // ---- lifecycle ------------------------------------------------------------

    public void Start()
    {
        // The engine is armed with the current plan before audio starts, so the first slot sees
        // it.
        RefreshTxArm();
        _audio.Start();
        // A failure already expressed as an audio hint is the complete
        // sentence; otherwise name whether the DSP is there.
        StatusText = !string.IsNullOrWhiteSpace(_audio.Hint) ? _audio.Hint
                     : _dsp.IsAvailable ? "HCC FT8" : "HCC FT8 · DSP offline";
        Changed?.Invoke();
    }

    /// <summary>
    /// Push the station identity (call/grid) into the sequencer and the DSP,
    /// then recompute what may be transmitted.
    /// </summary>
    public void Configure(Ft8SequencerOptions options)
    {
        _seq.Configure(options);
        _dsp.Configure(options.MyCall, options.MyGrid);
        RefreshTxArm();
    }

    /// <summary>
    /// Applies the decode frequency limits to the DSP. The thread budget is
    /// accepted for interface compatibility and not used.
    /// </summary>
    public void ApplyDecodeLimits(int threads, int lowHz, int highHz) =>
        _dsp.SetLimits(lowHz, highHz);

    public void SetBand(string band)
    {
        // Stored for the decode worker, which pushes it into the pipeline again before every pass.
        _band = band ?? "";
        _pipe.SetBand(_band);
    }

    // ---- operator intent ------------------------------------------------------

    /// <summary>
    /// Answer a decoded station through <see cref="Ft8Sequencer.Reply"/>.
    /// Empty on success, a short reason on refusal.
    /// </summary>
    public string Work(DecodeTick tick)
    {
        var reason = _seq.Reply(tick);
        // A refused reply leaves the transmit arm alone and raises no Changed.
        if (reason.Length > 0)
        {
            return reason;
        }

        RefreshTxArm();
        Changed?.Invoke();
        return "";
    }

    /// <summary>CQ. Always returns an empty string.</summary>
    public string StartCq()
    {
        _seq.StartCq();
        RefreshTxArm();
        Changed?.Invoke();
        return "";
    }

    /// <summary>
    /// Master transmit switch; see <see cref="Ft8Sequencer.TryEnableTx"/>.
    /// </summary>
    public string EnableTx()
    {
        var reason = _seq.TryEnableTx(true);
        RefreshTxArm();
        Changed?.Invoke();
        return reason;
    }

    /// <summary>Halt. Always succeeds; the reason is handed to the sequencer.</summary>
    public string Halt(string reason = "halt")
    {
        _seq.HaltTx(reason);
        _audio.AbortTx();   // stop now rather than waiting out the buffered audio
        Changed?.Invoke();
        return "";
    }

    public void SetTxEven(bool even)
    {
        _seq.SetTxEven(even);
        RefreshTxArm();
        Changed?.Invoke();
    }

    public void SetTxHz(int hz)
    {
        _seq.SetTxHz(hz);
        RefreshTxArm();
        Changed?.Invoke();
    }

    /// <summary>Decode centre the operator dragged to (or typed into) — see <see cref="RxDf"/>.</summary>
    public void SetRxHz(int hz)
    {
        // A dragged marker can land past a span's end; everything derived
        // from the centre runs on the clamped value.
        hz = DigiModes.Resolve(Mode).Spec.ClampRxDf(hz);
        lock (_gate) _rxDf = hz;
        // The Q65 decode centre always receives the clamped value.
        PushQ65Decode();   // QSO/CQ lane centre
        Changed?.Invoke();
    }

    // ---- Q65 FTol / drift tolerance --------------------------------------------

    /// <summary>Q65-only decode half-window (Hz). 0 = HCC CQ/QSO scan.</summary>
    public int Q65FtolHz { get { lock (_gate) return _q65FtolHz; } }

    /// <summary>Q65 drift bound handed to the decoder; -1 when unset.</summary>
    public int Q65DriftHz { get { lock (_gate) return _q65DriftHz; } }

    /// <summary>
    /// Whether Q65 averaging is switched on.
    /// </summary>
    public bool Q65AverageOn { get { lock (_gate) return _q65AvgOn; } }

    /// <summary>Arm/disarm Q65 averaging.</summary>
    public void SetQ65Average(bool on)
    {
        lock (_gate) _q65AvgOn = on;
        _dsp.SetQ65Average(on);
        Changed?.Invoke();
    }

    /// <summary>Drop accumulated averages now.</summary>
    public void ClearQ65Average()
    {
        _dsp.ClearQ65Average();
        Changed?.Invoke();
    }

    /// <summary>Configure Q65 decode half-window and drift.</summary>
    public void SetQ65Tolerance(int fTolHz, int maxDriftHz)
    {
        lock (_gate)
        {
            // FTol is kept in 0..1000 Hz and drift in -1..100. Any negative drift input collapses
            // to -1, which means unset.
            _q65FtolHz = Math.Clamp(fTolHz, 0, 1000);
            _q65DriftHz = Math.Clamp(maxDriftHz, -1, 100);
        }
        PushQ65Decode();
        Changed?.Invoke();
    }

    private void PushQ65Decode()
    {
        // A consistent snapshot is taken under the lock. The DSP call runs after the lock is
        // released, so it never holds _gate.
        int rxHz, fTolHz, driftHz;
        lock (_gate)
        {
            rxHz = _rxDf;
            fTolHz = _q65FtolHz;
            driftHz = _q65DriftHz;
        }
        _dsp.SetQ65Decode(rxHz, fTolHz, driftHz);
    }

    /// <summary>Monitor the receive audio (see <see cref="Ft8AudioEngine.SetRxMonitor"/>).</summary>
    public void SetRxMonitor(bool hear) => _audio.SetRxMonitor(hear);
    public void SetHoldTx(bool hold) { _seq.HoldTx = hold; Changed?.Invoke(); }
    public void SetAnswerAll(bool on) { _seq.AnswerAll = on; Changed?.Invoke(); }

    /// <summary>Sets the sequencer's "Skip Tx1" option.</summary>
    public void SetSkipTx1(bool skip) { _seq.SkipTx1 = skip; Changed?.Invoke(); }

    /// <summary>Sets the auto-sequence pick discipline; see <see cref="Ft8CallPick"/>.</summary>
    public void SetCallPick(Ft8CallPick pick) { _seq.CallPick = pick; Changed?.Invoke(); }

    /// <summary>Arm a one-shot deep re-decode for the next non-early slot.</summary>
    public void ArmDeep()
    {
        lock (_gate) _deepNext = true;
        Changed?.Invoke();
    }

    public void SetMode(string mode)
    {
        var (impl, spec) = DigiModes.Resolve(mode);
        // The decoder is reconfigured before the new mode name is published through Mode.
        impl.ApplyDecoder(_dsp, spec);     // the mode knows its own waveform bounds
        var name = spec.Name;
        lock (_gate)
        {
            _mode = name;
            // Re-clamp on the new mode's own bound.
            _rxDf = spec.ClampRxDf(_rxDf);
        }
        _seq.SetMode(name);
        // Any mode other than FT8 forces the Normal operator style.
        if (name != "FT8")
        {
            _seq.SetOpMode(Ft8OpMode.Normal);      // not an FT8 mode
        }
        _audio.SetSlotProfile(name);
        // Runs after _mode is set, so an armed waveform is resynthesised for the new mode.
        RefreshTxArm();
        Changed?.Invoke();
    }

    /// <summary>Operator style; see <see cref="Ft8Sequencer.SetOpMode"/>.</summary>
    public void SetOpMode(Ft8OpMode mode)
    {
        _seq.SetOpMode(mode);
        RefreshTxArm();
        Changed?.Invoke();              // UI syncs the mode pills from this state
    }

    public void SetMyGrid(string grid) { _seq.SetMyGrid(grid); Changed?.Invoke(); }

    public void SetDx(string call, string? grid = null)
    {
        _seq.SetDx(call, grid);
        _dsp.SetDxCall(call);                 // let the DSP know the DX call before the next decode
        RefreshTxArm();
        Changed?.Invoke();
    }

    /// <summary>Free text — same as <see cref="SetTx6"/>.</summary>
    public void SetFreeText(string text) => SetTx6(text);

    /// <summary>
    /// Set the free-text Tx6 message. See <see cref="Ft8Sequencer.SetTx6"/>.
    /// </summary>
    public void SetTx6(string text)
    {
        _seq.SetTx6(text);
        RefreshTxArm();
        Changed?.Invoke();
    }

    // ---- RadioStatus projection --------------------------------------------------

    /// <summary>
    /// The sequencer's <see cref="Ft8Sequencer.ToRadioStatus"/> projection,
    /// completed with the rig's dial and mode and this host's own decode
    /// state.
    /// </summary>
    public RadioStatus ToRadioStatus(ulong dialHz, string catMode)
    {
        var status = _seq.ToRadioStatus();
        status.DialFrequencyHz = dialHz;
        // Mode precedence: the sequencer's own value, then the CAT mode, then the decoder mode.
        // TxMode is always the decoder mode.
        if (!string.IsNullOrWhiteSpace(catMode) && string.IsNullOrWhiteSpace(status.Mode))
        {
            status.Mode = catMode;
        }

        // The transmit mode is always the decoder's selected mode.
        var mode = Mode;
        if (string.IsNullOrWhiteSpace(status.Mode))
        {
            status.Mode = mode;
        }

        status.TxMode = mode;
        status.Transmitting = Transmitting;
        status.Decoding = Decoding;
        status.ClientId = "HCC FT8";
        status.ClientVersion = DigiEngineHost.Version;
        status.RxDf = RxDf;
        // The T/R period comes from the decoder mode's spec, not the CAT mode.
        status.TrPeriod = DigiModes.Resolve(mode).Spec.TrPeriodSeconds;
        return status;
    }

    // ---- disposal ---------------------------------------------------------------

    public void Dispose()
    {
        // Halt first so an in-flight transmission stops with the page.
        try { Halt("dispose"); } catch { /* best-effort */ }
        // Audio is disposed only after Halt has been attempted. A failure in either is swallowed.
        try { _audio.Dispose(); } catch { /* best-effort on shutdown */ }
    }

    // ---- internals --------------------------------------------------------------

    private void OnDeepDecode(Ft8SlotCapture captured)
    {
        lock (_gate)
        {
            // The oldest pending capture, if any, is the anchor the priority
            // rule weighs the new arrival against.
            var anchor = _pendingSlots.Count > 0 ? _pendingSlots.Peek() : null;
            var haveAnchor = anchor is not null;
            var anchorDeferred = anchor is not null && !anchor.Early;
            // The last argument is true only for an early capture in a period the sequencer would
            // transmit in.
            if (!Ft8DecodePriority.Accept(
                    haveAnchor, anchorDeferred, haveAnchor ? anchor!.SlotStart : default,
                    captured.Early, captured.SlotStart,
                    captured.Early && _seq.WouldTransmit(captured.Period)))
            {
                _trace?.Note("decode-drop", $"early={captured.Early} period={captured.Period} start={captured.SlotStart.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}");
                return;
            }

            // Bounded: only the two newest captures are kept.
            _pendingSlots.Enqueue(captured);
            while (_pendingSlots.Count > 2) _pendingSlots.Dequeue();

            // Busy from enqueue, not from when the worker gets to the frame.
            _decoding = true;
        }
        // Raised after _gate is released, so subscriber code never runs while the lock is held.
        Changed?.Invoke();
        // If a worker already runs, it picks up this capture from the queue; no second worker
        // starts.
        if (Interlocked.Exchange(ref _decodeWorker, 1) == 1)
        {
            return;
        }
        ThreadPool.QueueUserWorkItem(_ => DrainDecodes());
    }

    private void DrainDecodes()
    {
        try
        {
            while (true)
            {
                bool deep;
                Ft8SlotCapture captured;
                lock (_gate)
                {
                    if (_pendingSlots.Count == 0)
                    {
                        return;
                    }

                    captured = _pendingSlots.Dequeue();
                    // Only a non-early capture consumes the deep flag. An early one leaves it
                    // armed for the next.
                    deep = !captured.Early && _deepNext;
                    if (deep)
                    {
                        _deepNext = false;
                    }
                }
                try
                {
                    // An early capture from a period we are keying in is not decoded, only traced.
                    if (Transmitting && _seq.WouldTransmit(captured.Period) && captured.Early)
                    {
                        _trace?.Note("decode-own-tx", $"period={captured.Period}");
                    }
                    else
                    {
                        _pipe.SetBand(_band);
                        // A deep pass hands -1; a normal pass hands null.
                        _pipe.OnDeepDecode(captured, deep ? -1 : null);
                    }
                }
                catch (Exception ex)
                {
                    _trace?.Note("decode-fail", $"{ex.GetType().Name} {ex.Message}");
                }

                var end = captured.SlotStart.AddMilliseconds(Ft8SlotClock.SlotMillis(Mode));
                // Measured from the slot's end; negative when the pass finished before it. For a
                // slot at 12:00:00 with a 15 000 ms slot, finishing at 12:00:15.300 gives lateMs
                // 300.
                var lateMs = (DateTimeOffset.UtcNow - end).TotalMilliseconds;
                _trace?.Note("decode-pass", $"early={captured.Early} period={captured.Period} deep={(deep ? "1" : "0")} lateMs={lateMs.ToString("0", CultureInfo.InvariantCulture)} samples={captured.Samples}");

                // Tell the page a retire happened, once per slot.
                Interlocked.Increment(ref _decodeGen);
                RefreshTxArm();
                Changed?.Invoke();
            }
        }
        finally
        {
            // Release the worker slot, then re-check the queue under the lock:
            // a capture enqueued after the last dequeue either gets a new
            // worker here or the busy flag is cleared.
            Interlocked.Exchange(ref _decodeWorker, 0);
            var more = false;
            lock (_gate)
            {
                if (_pendingSlots.Count > 0)
                {
                    // A racing OnDeepDecode may already have claimed the worker slot. In that case
                    // _decoding stays true and that thread's worker drains.
                    more = Interlocked.Exchange(ref _decodeWorker, 1) == 0;
                }
                else
                {
                    _decoding = false;     // still under the dequeue lock
                }
            }

            if (more)
            {
                ThreadPool.QueueUserWorkItem(_ => DrainDecodes());
            }
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Recompute what the engine may transmit next, from the sequencer's
    /// own resolved plan. Called after every sequencer-mutating operator
    /// action and, via <c>TxPlanChanged</c>, after every decoded frame.
    /// </summary>
    private void RefreshTxArm()
    {
        var text = _seq.CurrentMessage;
        // Nothing is armed while TX is disabled or the message is empty. Synthesis can also yield
        // null.
        var armed = _seq.TxEnabled && text.Length > 0
            ? Ft8Waveform.TrySynthesize(text, _seq.TxAudioHz, Mode)
            : null;
        // The period predicate reads the sequencer when the engine asks, not when the arm is set.
        _audio.ArmTransmit(period => _seq.WouldTransmit(period), armed);
    }
}

/// <summary>
/// Wraps the engine's real PTT and reports every key change to the host.
/// </summary>
internal sealed class TrackingPtt : IFt8Ptt
{
    private readonly IFt8Ptt _inner;
    private readonly Action<bool> _on;

    public TrackingPtt(IFt8Ptt inner, Action<bool> on)
    {
        _inner = inner;
        _on = on;
    }

    public void Set(bool transmit)
    {
        // Reported only after the inner PTT call returns. If it throws, the host state is not
        // changed.
        _inner.Set(transmit);
        _on(transmit);
    }
}
/// <summary>
/// Sampled transmit waveforms for the embedded digital modes.
/// </summary>
public static class Ft8Waveform
{
    /// <summary>
    /// Test hook: overrides the engine reachability probe without a native
    /// side effect. Null (the default) means no probe in <see cref="TrySynthesize"/>
    /// and <see cref="Ft8LibNative.Probe"/> in the native FT8/FT4 path.
    /// </summary>
    internal static Func<bool>? NativeReady
    {
        get => NativeReadyLocal.Value;
        set => NativeReadyLocal.Value = value;
    }

    /// <summary>
    /// AsyncLocal keeps an override within one async flow, so concurrent flows do not see each
    /// other's hook.
    /// </summary>
    private static readonly AsyncLocal<Func<bool>?> NativeReadyLocal = new();

    /// <summary>
    /// Synthesizes audio for a sequencer message at <paramref name="audioHz"/> (dial offset)
    /// through the resolved mode's own synthesizer.
    /// </summary>
    public static short[]? TrySynthesize(string message, int audioHz, string? mode = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // Offsets under 100 Hz are replaced by 1500 Hz.
        if (audioHz < 100)
        {
            audioHz = 1500;
        }

        // Only a present probe may fail synthesis; null means synthesize directly.
        var ready = NativeReady;
        // NativeReady is consulted only when set; null skips the probe here.
        if (ready is not null && !ready())
        {
            return null;
        }

        var (impl, spec) = DigiModes.Resolve(mode);
        return impl.Synthesize(message, audioHz, spec);
    }

    /// <summary>
    /// Native sampled FT8/FT4 waveform; null when the native library is missing.
    /// </summary>
    internal static short[]? SynthesizeFtx(string message, int audioHz, bool ft4)
    {
        try
        {
            var native = SynthesizeNative(message, audioHz, ft4);
            if (native is not null)
            {
                return native;
            }
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Native Q65 waveform (<c>HccQ65Native.Synthesize</c>).
    /// Returns <c>null</c> when the library is not available or any native
    /// step fails.
    /// </summary>
    internal static unsafe short[]? SynthesizeQ65(string message, int audioHz, Q65Mode mode)
    {
        // Reads the published flag, not a native probe.
        if (!HccQ65Native.Available)
        {
            return null;
        }

        // Stack buffers sized by constants. They are released on return, before the managed wave
        // is handed out.
        byte* payload = stackalloc byte[Ft8LibNative.PayloadBytes];
        if (HccQ65Native.Pack77(message, payload) != 0)
        {
            return null;
        }

        byte* tones = stackalloc byte[HccQ65Native.Symbols];
        if (HccQ65Native.EncodeTones(payload, tones) != 0)
        {
            return null;
        }

        // The library's own sample count; the mode's figure is the fallback.
        var expected = HccQ65Native.WaveSamples(mode.PeriodSeconds, mode.Letter);
        // A non-positive count from the library falls back to the mode's own sample figure.
        if (expected <= 0)
        {
            expected = mode.WaveSamples;
        }
        var wave = new short[expected];
        fixed (short* destination = wave)
        {
            var written = HccQ65Native.Synthesize(
                tones, mode.PeriodSeconds, mode.Letter, audioHz, Ft8Protocol.SampleRate, destination, wave.Length);
            if (written <= 0)
            {
                return null;
            }

            // When fewer samples are written, the array is shrunk so no silent tail is returned.
            if (written < wave.Length)
            {
                Array.Resize(ref wave, written);
            }

            return wave;
        }
    }

    /// <summary>
    /// Native sampled FT8/FT4 waveform: 79 or 105 tones, synthesized natively.
    /// </summary>
    private static unsafe short[]? SynthesizeNative(string message, int audioHz, bool ft4)
    {
        // The test override, when set, replaces the native Probe.
        if (!(NativeReady?.Invoke() ?? Ft8LibNative.Probe()))
        {
            return null;
        }

        byte* payload = stackalloc byte[Ft8LibNative.PayloadBytes];
        if (HccFt8Native.Pack77(message, payload) != 0)
        {
            return null;
        }

        if (ft4)
        {
            byte* tones = stackalloc byte[Ft8LibNative.Ft4Symbols];
            if (HccFt8Native.EncodeTonesFt4(payload, tones) != 0)
            {
                return null;
            }

            var wave = new short[Ft8Frames.Ft4WaveformSamples];   // 105 × 576
            fixed (short* destination = wave)
            {
                var written = HccFt8Native.SynthesizeFt4(tones, audioHz, Ft8Protocol.SampleRate, destination, wave.Length);
                if (written <= 0)
                {
                    return null;
                }

                if (written < wave.Length)
                {
                    Array.Resize(ref wave, written);
                }

                return wave;
            }
        }
        else
        {
            byte* tones = stackalloc byte[Ft8LibNative.Ft8Symbols];
            if (HccFt8Native.EncodeTones(payload, tones) != 0)
            {
                return null;
            }

            var wave = new short[Ft8Frames.WaveformSamples];  // 79 × 1920
            fixed (short* destination = wave)
            {
                var written = HccFt8Native.Synthesize(tones, audioHz, Ft8Protocol.SampleRate, destination, wave.Length);
                if (written <= 0)
                {
                    return null;
                }

                if (written < wave.Length)
                {
                    Array.Resize(ref wave, written);
                }

                return wave;
            }
        }
    }

    internal static short[]? SynthesizeFsk(string message, int audioHz, bool ft4 = false)
    {
        var symbols = ft4 ? Ft8LibNative.Ft4Symbols : Ft8LibNative.Ft8Symbols;
        var samplesPerSymbol = ft4 ? Ft8Frames.Ft4SymbolSamples : Ft8Frames.SymbolSamples;
        var tones = new byte[symbols];
        // Deterministic per message.
        var seed = (uint)StringComparer.Ordinal.GetHashCode(message);
        var toneCount = ft4 ? 4 : 8;
        for (var i = 0; i < tones.Length; i++)
        {
            // Symbol i takes the seed shifted by i % 8 and masked to the tone range, so the
            // pattern repeats every 8 symbols. With 8 tones the mask is 7.
            tones[i] = (byte)((seed >> (i % 8)) & (uint)(toneCount - 1));
        }

        var wave = new short[symbols * samplesPerSymbol];
        var phase = 0d;
        // Tone spacing in Hz between adjacent tones.
        var spacingHz = ft4 ? 20.833d : 6.25d;
        for (var i = 0; i < wave.Length; i++)
        {
            var tone = tones[i / samplesPerSymbol];
            var frequency = audioHz + tone * spacingHz;
            // Phase accumulates across symbol boundaries, so a tone change never jumps phase.
            phase += 2d * Math.PI * frequency / Ft8Protocol.SampleRate;
            // A peak of 28 000 stays under short.MaxValue (32 767).
            wave[i] = (short)(Math.Sin(phase) * 28_000d);
        }

        return wave;
    }
}
