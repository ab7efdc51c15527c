/*
 * Runs a slot-synchronized audio loop for FT8-style modes. A long-running task aligns to
 * clock-derived slot boundaries and reads receive audio into a per-slot buffer. It resamples
 * through ReadDown when the device rate differs from the protocol rate, and hands copies of the
 * buffer to DeepDecodeRequested and SlotComplete subscribers. In the same loop it starts a wave
 * armed by ArmTransmit in a slot whose period the predicate accepts, keys PTT a lead time ahead,
 * and queues audio a bounded lookahead ahead of the slot clock. AbortTx, Stop and loop failures
 * all call ForcePttOff. Receive audio also feeds a scope, a spectrogram ring and waterfall
 * histories, which readers copy under the shared _gate lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core;

public sealed partial class Ft8AudioEngine : IDisposable
{
    /// <summary>
    /// PTT is keyed this long before audio may start, both in LeadNextSlot and as the wait in
    /// TryBeginTx.
    /// </summary>
    public static readonly TimeSpan TxPttLead = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// WaveFinished keeps PTT up this long past the wave's nominal end before dropping it.
    /// </summary>
    public static readonly TimeSpan TxPttTail = TimeSpan.FromMilliseconds(40);
    /// <summary>
    /// Transmit audio is written and counted in units of this many samples; SamplesPlayed rounds
    /// down to a multiple of it.
    /// </summary>
    public const int TxChunkSamples = 480;
    public const int TxQueueChunks = 16;
    /// <summary>
    /// At most 480 × 16 = 7680 samples are queued ahead of the slot clock's playback position.
    /// </summary>
    public const int TxLookaheadSamples = TxChunkSamples * TxQueueChunks;
    /// <summary>
    /// Number of opening samples of the next slot that PublishPendingTail appends to a pending
    /// capture.
    /// </summary>
    private const int DecodeTailSamples = 12_000;
    public const int EarlyDecodeBudgetMs = 1200;
    /// <summary>
    /// Seconds into a slot at which prefix decodes are requested when early decoding applies; the
    /// lean host uses only the later offset.
    /// </summary>
    public static readonly double[] EarlyDecodeOffsetsSeconds = [11.8, 13.6];
    public static readonly double[] EarlyDecodeOffsetsLean = [13.6];
    /// <summary>
    /// When set, it replaces the offset choice in EarlyOffsets.
    /// </summary>
    internal static Func<double[]>? EarlyOffsetsOverride;

    /// <summary>
    /// Each slot consults this once, so a changed override or lean setting takes effect at the next
    /// slot.
    /// </summary>
    private static double[] EarlyOffsets()
    {
        var overridden = EarlyOffsetsOverride;
        if (overridden is not null) return overridden();
        return DigiEngineHost.Lean()
            ? EarlyDecodeOffsetsLean
            : EarlyDecodeOffsetsSeconds;
    }

    private readonly IFt8AudioIo _io;
    private readonly IFt8Clock _clock;
    private readonly IFt8Ptt _ptt;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// Predicate over slot periods that decides whether the armed wave may start; null means
    /// nothing is armed.
    /// </summary>
    private Func<Ft8PeriodKind, bool>? _shouldTx;
    private short[]? _txPcm;
    /// <summary>
    /// Drive level applied to each outgoing slice; the setter clamps it through
    /// Ft8AudioLevel.Clamp.
    /// </summary>
    private int _txLevel = 80;
    private readonly Ft8SpectrumAgc _wfAgc = new();

    /// <summary>
    /// The tick fields hold Environment.TickCount64 milliseconds; _wfTick limits spectrum rows to
    /// one per 80 ms.
    /// </summary>
    private int _rxVu;
    private int _txVu;
    private long _vuTick;
    private long _wfTick;
    /// <summary>
    /// Circular buffer of scope peaks scaled 0–100; _scopeAt is the next write slot and so also the
    /// oldest entry once it has wrapped.
    /// </summary>
    private readonly int[] _rxScope = new int[64];
    private int _scopeAt;
    // The last twelve spectrum rows, and a longer history for the waterfall.
    private readonly int[][] _rxTrail = new int[12][];
    /// <summary>
    /// 2000 rows of 800 bins, allocated in the constructor, read through CopyHistory.
    /// </summary>
    private readonly int[][] _rxHist = new int[2000][];
    private int _trailAt;
    private int _trailFill;
    private int _histAt;
    private int _histFill;
    /// <summary>
    /// Incremented once per spectrum row so readers can tell a new row has arrived.
    /// </summary>
    private int _hopSeq;
    // Recent audio, for the spectrogram.
    private readonly short[] _rxRing = new short[4096];
    /// <summary>
    /// Scratch buffer that holds the ring unwrapped oldest-first before Ft8Spectrum.Fill runs on
    /// it.
    /// </summary>
    private readonly short[] _rxLinear = new short[4096];
    private readonly int[] _rxSpec = new int[800];
    private int _ringAt;
    private int _ringFill;

    // Bumped by AbortTx. The stream loop re-reads it while a transmission is in
    // flight, and a mismatch ends the transmission.
    private int _abortTx;

    /// <summary>
    /// A finished slot's capture that waits for the next slot's opening samples before its deep
    /// decode is requested.
    /// </summary>
    private short[]? _pendingPcm;
    private int _pendingSamples;
    private DateTimeOffset _pendingStart;
    private Ft8PeriodKind _pendingPeriod;
    /// <summary>
    /// Last period for which SlotBeginning was raised; it suppresses a repeat when LeadNextSlot
    /// already announced the period.
    /// </summary>
    private Ft8PeriodKind? _begunPeriod;
    /// <summary>
    /// _pttHeld is true only after _ptt.Set(true) succeeded. _pttMayBeOn stays true while the line
    /// could still be keyed, for example after a failed release, and PttReleasePending retries the
    /// release at the next slot start.
    /// </summary>
    private bool _pttHeld;
    private bool _pttMayBeOn;
    /// <summary>
    /// Time PTT was keyed; audio waits until TxPttLead after it.
    /// </summary>
    private DateTimeOffset _pttOnAt;

    /// <summary>
    /// Slot profile defaults; SetSlotProfile replaces them and Run snapshots them at the start of
    /// each slot.
    /// </summary>
    private int _slotMs = 15_000;
    private int _slotSamples = Ft8Frames.SlotSamples;
    private string _mode = "FT8";
    private int _decodeMinSamples = 151_200;
    /// <summary>
    /// Reusable drive buffer that only grows, so the armed wave is scaled on a copy and never
    /// changed in place.
    /// </summary>
    private short[] _drive = [];

    public Ft8AudioEngine(IFt8AudioIo io, IFt8Clock? clock = null, IFt8Ptt? ptt = null)
    {
        _io = io;
        _clock = clock ?? new SystemFt8Clock();
        _ptt = ptt ?? new NullFt8Ptt();
        // Every trail and history row is pre-allocated at 800 bins to match _rxSpec, so NoteRx can
        // copy into rows without allocating.
        for (var i = 0; i < _rxTrail.Length; i++)
            _rxTrail[i] = new int[800];
        for (var i = 0; i < _rxHist.Length; i++)
            _rxHist[i] = new int[800];
    }

    /// <summary>
    /// Both events are raised on the loop's thread, each with its own copy of the audio.
    /// </summary>
    public event Action<Ft8SlotCapture>? DeepDecodeRequested;
    public event Action<Ft8SlotCapture>? SlotComplete;
    /// <summary>Raised when the armed wave has finished playing.</summary>
    public event Action? TxCompleted;

    /// <summary>
    /// Guarded publish — a throwing <see cref="TxCompleted"/> subscriber
    /// would otherwise escape and kill the stream loop the abort interlock
    /// depends on.
    /// </summary>
    private void RaiseTxCompleted()
    {
        try { TxCompleted?.Invoke(); } catch { }
    }

    /// <summary>
    /// Raised once when the stream begins a new slot period.
    /// </summary>
    public event Action<Ft8PeriodKind>? SlotBeginning;

    public event Action<string>? StatusChanged;
    public event Action? LevelsChanged;

    public Action<ReadOnlyMemory<short>>? ObserveRx { get; set; }

    /// <summary>
    /// True while a loop task exists and has not completed; a loop that ended after an exception
    /// escaped still reads false.
    /// </summary>
    public bool Running
    {
        get
        {
            lock (_gate)
            {
                var loop = _loop;
                return loop is not null && !loop.IsCompleted;
            }
        }
    }

    public int RxVu
    {
        get { lock (_gate) return _rxVu; }
    }

    public int TxVu
    {
        get { lock (_gate) return _txVu; }
    }

    /// <summary>Outgoing drive level.</summary>
    public int TxLevel
    {
        get { lock (_gate) return _txLevel; }
        set { lock (_gate) _txLevel = Ft8AudioLevel.Clamp(value); }
    }

    /// <summary>
    /// Takes effect at the next slot, because Run reads these fields once at each slot start.
    /// </summary>
    public void SetSlotProfile(string? mode)
    {
        lock (_gate)
        {
            var spec = DigiModes.Resolve(mode).Spec;
            _mode = spec.Name;
            _slotMs = spec.SlotMillis;
            _slotSamples = spec.SlotSamples;
            _decodeMinSamples = spec.DecodeMinSamples;
        }
    }

    public string Hint => _io.Hint;

    /// <summary>
    /// Returns the 64 scope entries oldest-first by starting the copy at _scopeAt.
    /// </summary>
    public int[] RxScope
    {
        get
        {
            lock (_gate)
            {
                var output = new int[_rxScope.Length];
                for (var i = 0; i < _rxScope.Length; i++)
                    output[i] = _rxScope[(_scopeAt + i) % _rxScope.Length];
                return output;
            }
        }
    }

    public int[] RxSpec { get { lock (_gate) return (int[])_rxSpec.Clone(); } }

    /// <summary>
    /// Returns rows oldest-first. Until the ring fills, row 0 is the oldest; after that _trailAt
    /// points at the oldest row. Each row is cloned so callers never see later writes.
    /// </summary>
    public int[][] RxTrail
    {
        get
        {
            lock (_gate)
            {
                var count = _trailFill;
                var output = new int[count][];
                var start = _trailFill < _rxTrail.Length ? 0 : _trailAt;
                for (var i = 0; i < count; i++)
                    output[i] = (int[])_rxTrail[(start + i) % _rxTrail.Length].Clone();
                return output;
            }
        }
    }

    public int RxHopSeq { get { lock (_gate) return _hopSeq; } }

    /// <summary>
    /// Returns up to maxRows of the newest history rows, oldest-first. For example, with _histFill
    /// 5 and maxRows 3, take is 3, offset is 2, and rows 2, 3 and 4 are returned. A maxRows of zero
    /// or less still yields one row.
    /// </summary>
    public int[][] CopyHistory(int maxRows)
    {
        lock (_gate)
        {
            if (_histFill <= 0) return Array.Empty<int[]>();
            var take = Math.Min(Math.Clamp(maxRows, 1, _histFill), _histFill);
            var output = new int[take][];
            var start = _histFill < _rxHist.Length ? 0 : _histAt;
            var offset = _histFill - take;
            for (var i = 0; i < take; i++)
                output[i] = (int[])_rxHist[(start + offset + i) % _rxHist.Length].Clone();
            return output;
        }
    }
    /// <summary>Arm a transmission. PTT and audio start in a slot whose
    /// period <paramref name="shouldTx"/> accepts.</summary>
    public void ArmTransmit(Func<Ft8PeriodKind, bool> shouldTx, short[] pcm12k)
    {
        // Only the predicate and wave are stored; the loop picks them up at a slot start or inside
        // the late window.
        lock (_gate)
        {
            _shouldTx = shouldTx;
            _txPcm = pcm12k;
        }
    }

    /// <summary>Abort the armed transmission: clear it, cancel the queued
    /// audio and release PTT.</summary>
    public void AbortTx()
    {
        lock (_gate)
        {
            // An always-false predicate, not null, so LeadNextSlot and TryBeginTx both decline the
            // next period too.
            _shouldTx = _ => false;
            _txPcm = null;
            // Bumping the counter makes any in-flight transmission in Run see a stamp mismatch on
            // its next iteration.
            _abortTx++;
            _pttHeld = false;
        }

        // Queued audio is cancelled and PTT released outside the lock, since both call into the
        // device.
        _io.CancelTx();
        ForcePttOff();
    }

    /// <summary>True once the transmission armed when the caller last sampled
    /// <paramref name="seen"/> has been aborted or replaced.</summary>
    private bool TxAborted(int seen) { lock (_gate) return _abortTx != seen; }

    /// <summary>
    /// Stopping first ensures only one loop runs. A failed device start is reported only when it
    /// gives a message, and the loop starts either way.
    /// </summary>
    public void Start()
    {
        Stop();
        if (!_io.TryStart(out var error) && error.Length > 0)
            StatusChanged?.Invoke(error);

        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            _cts = cts;
            // LongRunning gives the loop its own thread, since it blocks on Delay(...).GetResult()
            // and device reads.
            _loop = Task.Factory.StartNew(
                () => Run(cts.Token),
                cts.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Fields are detached under the lock and then cancelled outside it, so a loop that takes the
    /// lock during shutdown cannot deadlock against Stop.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? cts;
        Task? loop;
        lock (_gate)
        {
            cts = _cts;
            loop = _loop;
            _cts = null;
            _loop = null;
        }
        try { cts?.Cancel(); } catch { }
        // Waits at most two seconds for the loop; a loop still running after that is not awaited
        // further.
        try { loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        cts?.Dispose();
        _io.Stop();
        // PTT is forced off only when a loop had been running.
        if (loop is not null)
            ForcePttOff();
    }

    public void SetRxMonitor(bool hear)
    {
    }

    public void Dispose() => Stop();

    private void Run(CancellationToken ct)
    {
        var slot = new short[Ft8Frames.SlotSamples];
        // At a 48 kHz device each read takes up to 960 raw samples; otherwise up to 240.
        var scratch = _io.SampleRate == 48_000
            ? new short[960]
            : new short[240];

        while (!ct.IsCancellationRequested)
        {
            try
            {
                int slotMs, slotSamples, decodeMin;
                string slotMode;
                lock (_gate)
                {
                    slotMs = _slotMs;
                    slotSamples = _slotSamples;
                    decodeMin = _decodeMinSamples;
                    slotMode = _mode;
                }
                // The slot buffer is reallocated only when the profile's slot size changes.
                if (slot.Length != slotSamples)
                    slot = new short[slotSamples];
                var utc = _clock.UtcNow;
                var start = Ft8SlotClock.SlotStart(utc, slotMs);
                var isQ65 = Q65Mode.IsQ65(slotMode);
                // Early prefix decoding applies only to non-Q65 modes whose slots are longer than
                // FT4's. Those modes get no single deep decode at decodeAt; their full capture
                // goes through the pending-tail path instead.
                var earlyDecodes = !isQ65 && slotMs > Ft8SlotClock.Ft4SlotMillis;
                Array.Clear(slot);
                var filled = 0;
                var period = Ft8SlotClock.PeriodOf(start, slotMs);
                var decodeAt = Ft8SlotClock.DeepDecodeUtc(start, slotMs, slotMode);
                var decoded = false;
                var earlyOffsets = earlyDecodes ? EarlyOffsets() : Array.Empty<double>();
                var earlyIndex = 0;

                // A release that failed earlier, or one that AbortTx left unconfirmed, is retried
                // before the new slot starts.
                if (PttReleasePending())
                    ForcePttOff();

                BeginSlot(period);

                var txAt = 0;
                var txLive = false;
                int txStamp;
                short[]? txPcm;
                // The abort counter is sampled before the transmission may start, so an abort
                // during this slot is detected by comparison.
                lock (_gate) txStamp = _abortTx;
                if (TryBeginTx(period, start, utc, slotMs, ref txAt, out txPcm))
                    txLive = true;
                else
                    NoteTx(ReadOnlySpan<short>.Empty);

                while (!ct.IsCancellationRequested)
                {
                    var now = _clock.UtcNow;

                    // The decode is checked both before and after the read, so it fires on the
                    // first iteration where both the time and the sample count are met.
                    if (!earlyDecodes && !decoded && now >= decodeAt && filled >= decodeMin)
                    {
                        RequestDeep(start, period, slot, filled, slotMode);
                        decoded = true;
                    }

                    // Once the slot has ended, the audio still owed up to the slot's sample count
                    // is read, then the inner loop exits.
                    if (now >= start.AddMilliseconds(slotMs))
                    {
                        var slotEnd = SamplesThrough(start, start.AddMilliseconds(slotMs), filled, slotSamples);
                        if (slotEnd > filled)
                        {
                            var want = slotEnd - filled;
                            var dest = slot.AsSpan(filled, want);
                            var got = ReadDown(scratch, dest, ct);
                            if (got > 0)
                                NoteRx(dest[..got]);
                            filled += got;
                        }

                        break;
                    }

                    // An abort in flight ends the transmission locally. The stamp is re-read so a
                    // wave armed later in this slot can still start in the late window.
                    if (txLive && TxAborted(txStamp))
                    {
                        // AbortTx cleared the transmission while it was on the air.
                        txLive = false;
                        txPcm = null;
                        DropPtt();
                        NoteTx(ReadOnlySpan<short>.Empty);
                        lock (_gate) txStamp = _abortTx;
                    }

                    if (!txLive)
                    {
                        // Only while idle: this may announce the next period and key PTT ahead of
                        // the next slot's start.
                        LeadNextSlot(period, start, now, slotMs);
                    }

                    // A wave armed after the slot began may still start, but only within the late
                    // window and when no abort occurred since the stamp.
                    if (!txLive && LateTxWindow(start, now, slotMs)
                        && !TxAborted(txStamp)
                        && TryBeginTx(period, start, now, slotMs, ref txAt, out txPcm))
                    {
                        txLive = true;
                    }

                    // Releases PTT that no armed transmission needs at this point in the slot.
                    if (!txLive)
                        ReleaseStrayPtt(period, start, now, slotMs);

                    // Failures while feeding are swallowed, so PTT keying and receive keep running
                    // and the wave's end is still detected by time.
                    if (txLive && txPcm is not null && txPcm.Length > 0)
                    {
                        try
                        {
                            FeedTx(txPcm, start, now, ref txAt);
                        }
                        catch
                        {
                        }

                        // The end is judged by the slot clock, not by bytes written, so an aborted
                        // or short feed still ends at the scheduled time.
                        if (WaveFinished(txPcm, start, now))
                        {
                            txLive = false;
                            txPcm = null;
                            DropPtt();
                            NoteTx(ReadOnlySpan<short>.Empty);
                            RaiseTxCompleted();
                        }
                    }

                    // Reads only the samples the clock says should exist by now. For example, with
                    // 500 already filled and 800 due, a read of up to 300 is requested.
                    var needed = SamplesThrough(start, now, filled, slotSamples);
                    if (needed > filled)
                    {
                        var dest = slot.AsSpan(filled, needed - filled);
                        var got = ReadDown(scratch, dest, ct);
                        if (got > 0)
                            NoteRx(dest[..got]);
                        filled += got;

                        // When no audio arrived, the loop sleeps 20 ms so it does not spin on the
                        // device.
                        if (got == 0)
                            _clock.Delay(TimeSpan.FromMilliseconds(20), ct).GetAwaiter().GetResult();
                    }
                    else
                    {
                        _clock.Delay(TimeSpan.FromMilliseconds(20), ct).GetAwaiter().GetResult();
                    }

                    if (!txLive)
                        NoteTx(ReadOnlySpan<short>.Empty);

                    // Once enough of this slot is captured, the previous slot's pending capture is
                    // completed and published.
                    PublishPendingTail(slot, filled);

                    // A prefix decode waits until audio through 0.3 s before the offset is
                    // present; at 11.8 s that means samples through 11.5 s of the slot.
                    if (earlyDecodes
                        && earlyIndex < earlyOffsets.Length
                        && now >= start.AddSeconds(earlyOffsets[earlyIndex])
                        && filled >= (int)(Ft8Protocol.SampleRate * (earlyOffsets[earlyIndex] - 0.3)))
                    {
                        // The prefix is copied because the slot buffer keeps filling after the
                        // event returns.
                        var prefix = new short[filled];
                        Array.Copy(slot, prefix, filled);
                        DeepDecodeRequested?.Invoke(new Ft8SlotCapture
                        {
                            SlotStart = start,
                            Period = period,
                            Pcm12k = prefix,
                            Samples = filled,
                            Deep = true,
                            Early = true,
                            BudgetMs = EarlyDecodeBudgetMs,
                            Mode = slotMode
                        });
                        // Each offset fires once per slot.
                        earlyIndex++;
                    }

                    if (!earlyDecodes && !decoded && now >= decodeAt && filled >= decodeMin)
                    {
                        RequestDeep(start, period, slot, filled, slotMode);
                        decoded = true;
                    }
                }

                // Q65 also decodes the completed capture at the end of the slot.
                if (isQ65 && !ct.IsCancellationRequested && filled >= decodeMin)
                    RequestDeep(start, period, slot, filled, slotMode);

                // A transmission still live at slot end is dropped here; the next slot may start a
                // new one.
                if (txLive)
                    DropPtt();

                // In early-decode modes, decoded is never set, so every slot with enough audio
                // becomes pending. Its deep decode follows once the next slot supplies
                // DecodeTailSamples more.
                if (earlyDecodes && !decoded && filled >= decodeMin)
                {
                    var copy = new short[filled];
                    Array.Copy(slot, copy, filled);
                    _pendingPcm = copy;
                    _pendingSamples = filled;
                    _pendingStart = start;
                    _pendingPeriod = period;
                }

                // A clone is handed over because the slot buffer is cleared and reused for the
                // next slot.
                SlotComplete?.Invoke(new Ft8SlotCapture
                {
                    SlotStart = start,
                    Period = period,
                    Pcm12k = (short[])slot.Clone(),
                    Samples = filled,
                    Deep = false,
                    Mode = slotMode
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation from Stop ends the loop; an OperationCanceledException under any
                // other token falls to the general handler.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure releases PTT, reports the message and pauses 200 ms before
                // retrying with a fresh slot.
                ForcePttOff();
                StatusChanged?.Invoke(ex.Message);
                try
                {
                    _clock.Delay(TimeSpan.FromMilliseconds(200), ct).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        // PTT is forced off once more after the loop exits, however it ended.
        ForcePttOff();
    }

    /// <summary>Start the armed transmission in this slot, keying PTT first
    /// when needed. Returns false while it is not due or the key-up lead has
    /// not yet elapsed — the caller keeps checking each loop.</summary>
    private bool TryBeginTx(
        Ft8PeriodKind period,
        DateTimeOffset start,
        DateTimeOffset utc,
        int slotMs,
        ref int txAt,
        out short[]? txPcm)
    {
        // Predicate and wave are read together under the lock so they belong to the same
        // ArmTransmit call.
        Func<Ft8PeriodKind, bool>? shouldTx;
        lock (_gate)
        {
            shouldTx = _shouldTx;
            txPcm = _txPcm;
        }

        // Nothing due in this period: a PTT held from LeadNextSlot is released, for example after
        // a re-arm for the other period.
        if (shouldTx is null || !shouldTx(period) || txPcm is null || txPcm.Length == 0)
        {
            if (_pttHeld)
                ForcePttOff();

            return false;
        }

        // If the clock is already past the whole wave, for example a 480-sample wave when 960
        // samples have played, it is too late to start.
        if (SamplesPlayed(start, utc) >= txPcm.Length)
        {
            if (_pttHeld)
                ForcePttOff();

            return false;
        }

        // PTT not yet held, so it can be keyed only inside the late window; a slot that missed the
        // lead never starts mid-slot.
        if (!_pttHeld)
        {
            if (!LateTxWindow(start, utc, slotMs))
                return false;

            KeyPtt(utc);
        }

        // Audio waits for both the slot start and the key-up lead. For example, with PTT keyed 150
        // ms before the slot, audio can start 50 ms into it.
        if (utc < start || utc < _pttOnAt + TxPttLead)
            return false;

        try
        {
            FeedTx(txPcm, start, utc, ref txAt);
        }
        catch
        {
        }

        return true;
    }

    /// <summary>Raise <see cref="SlotBeginning"/> once per period.</summary>
    private void BeginSlot(Ft8PeriodKind period)
    {
        // Announcing the same period again is skipped, so a period announced ahead by LeadNextSlot
        // is not raised twice at the slot start.
        if (_begunPeriod == period)
            return;

        try
        {
            SlotBeginning?.Invoke(period);
        }
        catch
        {
        }

        // A throwing subscriber is ignored and the period still counts as begun.
        _begunPeriod = period;
    }

    /// <summary>
    /// While idle, prepares the next slot when the armed predicate accepts its period.
    /// </summary>
    private void LeadNextSlot(Ft8PeriodKind period, DateTimeOffset start, DateTimeOffset utc, int slotMs)
    {
        var nextSlot = start.AddMilliseconds(slotMs);
        var nextPeriod = Ft8SlotClock.Opposite(period);
        Func<Ft8PeriodKind, bool>? shouldTx;
        lock (_gate)
            shouldTx = _shouldTx;

        if (shouldTx is null || !shouldTx(nextPeriod))
            return;

        // 300 ms before the next slot, SlotBeginning is raised for it, so subscribers can react
        // before PTT is keyed.
        if (utc >= nextSlot - TxPttLead - TimeSpan.FromMilliseconds(100)
            && _begunPeriod != nextPeriod)
            BeginSlot(nextPeriod);

        // PTT is keyed only after that announcement, and only once.
        if (_pttHeld || _begunPeriod != nextPeriod)
            return;

        // PTT is keyed within [next slot − 200 ms, next slot); later than that, TryBeginTx's late
        // window handles it instead.
        if (utc < nextSlot - TxPttLead || utc >= nextSlot)
            return;

        KeyPtt(_clock.UtcNow);
    }

    /// <summary>The transmission is over: stop keying.</summary>
    private void DropPtt() => ForcePttOff();

    /// <summary>Stop keying the transmitter when no armed transmission
    /// justifies it: hold only while the armed transmission covers the lead
    /// into the next slot, or the late window of this one.</summary>
    private void ReleaseStrayPtt(Ft8PeriodKind period, DateTimeOffset start, DateTimeOffset utc, int slotMs)
    {
        // Both values are read in one lock so the decision uses a consistent pair.
        bool held;
        Func<Ft8PeriodKind, bool>? shouldTx;
        lock (_gate)
        {
            held = _pttHeld;
            shouldTx = _shouldTx;
        }

        if (!held)
            return;

        // The hold starts 300 ms before the next slot, the same point at which LeadNextSlot
        // announces the next period.
        var nextSlot = start.AddMilliseconds(slotMs) - TxPttLead - TimeSpan.FromMilliseconds(100);
        if (utc >= nextSlot && shouldTx is not null && shouldTx(Ft8SlotClock.Opposite(period)))
            return;

        // Inside the late window, a wave accepted for the current period may still need the key.
        if (LateTxWindow(start, utc, slotMs) && shouldTx is not null && shouldTx(period))
            return;

        ForcePttOff();
    }

    /// <summary>
    /// True when the line might still be keyed even though no transmission holds it.
    /// </summary>
    private bool PttReleasePending()
    {
        lock (_gate) return _pttMayBeOn && !_pttHeld;
    }

    private void KeyPtt(DateTimeOffset utc)
    {
        lock (_gate)
        {
            // The line is marked possibly on before the device call, so a Set that throws partway
            // still leaves a release pending.
            _pttMayBeOn = true;
            _pttOnAt = utc;
        }

        try
        {
            _ptt.Set(true);
            lock (_gate) _pttHeld = true;
        }
        catch
        {
            // A failed key-up is released and rethrown; in Run it reaches the general handler,
            // which reports it and retries the slot.
            ForcePttOff();
            throw;
        }
    }

    private void ForcePttOff()
    {
        // _pttHeld is cleared before any attempt, so the loop stops treating PTT as held even if
        // every release fails.
        lock (_gate) _pttHeld = false;
        // Up to three release attempts; each failure leaves _pttMayBeOn set so the next slot start
        // retries.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                _ptt.Set(false);
                lock (_gate)
                {
                    _pttHeld = false;
                    _pttMayBeOn = false;
                }

                break;
            }
            catch
            {
                lock (_gate) _pttMayBeOn = true;
            }
        }
    }

    /// <summary>
    /// For example, a wave of rate × 12.64 samples counts as finished from 12.68 s into the slot.
    /// </summary>
    private static bool WaveFinished(short[] pcm, DateTimeOffset start, DateTimeOffset utc)
    {
        var elapsed = (utc - start).TotalSeconds;
        var waveEnd = pcm.Length / (double)Ft8Protocol.SampleRate;
        return elapsed >= waveEnd + TxPttTail.TotalSeconds;
    }

    private static bool LateTxWindow(DateTimeOffset start, DateTimeOffset utc, int slotMs)
    {
        var elapsed = (utc - start).TotalSeconds;
        // The late window is 1.2 s for slots no longer than FT4's and 2.0 s otherwise; starts
        // before the slot begins are outside it.
        var window = slotMs <= Ft8SlotClock.Ft4SlotMillis ? 1.2 : 2.0;
        return elapsed >= 0.0 && elapsed < window;
    }

    /// <summary>
    /// Samples the clock says have already played, rounded down to whole chunks. For example, if
    /// the clock gives 1000, the result is 960.
    /// </summary>
    private static int SamplesPlayed(DateTimeOffset start, DateTimeOffset utc)
    {
        var elapsed = (utc - start).TotalSeconds;
        if (elapsed <= 0)
            return 0;

        var n = (int)Math.Floor(elapsed * Ft8Protocol.SampleRate);
        if (n < 0)
            return 0;

        return n - (n % TxChunkSamples);
    }

    /// <summary>
    /// Queues audio from at through the clock position plus the lookahead; at advances past
    /// everything written, so no sample is written twice.
    /// </summary>
    private void FeedTx(short[] pcm, DateTimeOffset start, DateTimeOffset utc, ref int at)
    {
        if (at >= pcm.Length)
            return;

        // Samples whose time has already passed are skipped rather than written late, keeping the
        // audio aligned to the slot clock.
        var played = SamplesPlayed(start, utc);
        if (at < played)
            at = played;

        if (at >= pcm.Length)
            return;

        // For example, with 960 played, the target is 8640. Short of the wave's end, the target is
        // trimmed to a whole chunk; at the wave's end the final partial chunk is kept.
        var target = Math.Min(pcm.Length, played + TxLookaheadSamples);
        if (target < pcm.Length)
        {
            target -= target % TxChunkSamples;
        }

        while (at < target)
        {
            var len = Math.Min(TxChunkSamples, target - at);
            var slice = pcm.AsSpan(at, len);
            WriteTxSlice(slice);
            at += len;
        }
    }

    /// <summary>
    /// Scales a copy of the slice by the current drive level, reports it to the transmit level
    /// path, and writes it to the device.
    /// </summary>
    private void WriteTxSlice(ReadOnlySpan<short> pcm)
    {
        int level;
        lock (_gate)
            level = _txLevel;

        if (_drive.Length < pcm.Length)
            _drive = new short[pcm.Length];

        pcm.CopyTo(_drive);
        var outgoing = _drive.AsSpan(0, pcm.Length);
        Ft8AudioLevel.ApplyTxDrive(outgoing, level);
        NoteTx(outgoing);
        _io.Write(outgoing);
    }

    /// <summary>
    /// The slot is cloned because the caller keeps writing into it.
    /// </summary>
    private void RequestDeep(DateTimeOffset start, Ft8PeriodKind period, short[] slot, int filled, string modeName)
    {
        DeepDecodeRequested?.Invoke(new Ft8SlotCapture
        {
            SlotStart = start,
            Period = period,
            Pcm12k = (short[])slot.Clone(),
            Samples = filled,
            Deep = true,
            Mode = modeName
        });
    }

    /// <summary>
    /// Joins the pending slot with the first DecodeTailSamples of the current one and requests a
    /// deep decode of the joined audio.
    /// </summary>
    private void PublishPendingTail(short[] slot, int filled)
    {
        if (_pendingPcm is null || filled < DecodeTailSamples)
            return;

        var combined = new short[_pendingSamples + DecodeTailSamples];
        Array.Copy(_pendingPcm, combined, _pendingSamples);
        Array.Copy(slot, 0, combined, _pendingSamples, DecodeTailSamples);

        var capture = new Ft8SlotCapture
        {
            SlotStart = _pendingStart,
            Period = _pendingPeriod,
            Pcm12k = combined,
            Samples = _pendingSamples + DecodeTailSamples,
            Deep = true,
            Mode = _mode
        };

        // Cleared before raising the event, so the capture is published only once.
        _pendingPcm = null;
        DeepDecodeRequested?.Invoke(capture);
    }

    /// <summary>
    /// Updates the scope, the spectrogram ring and, at most every 80 ms, one new spectrum row, then
    /// hands the audio to ObserveRx.
    /// </summary>
    private void NoteRx(ReadOnlySpan<short> pcm)
    {
        NoteVu(receive: true, pcm);
        if (pcm.IsEmpty)
            return;

        // A bucket's peak survives to the display.
        var per = Math.Max(1, pcm.Length / 8);
        // The scope takes about eight buckets per call. For example, 240 samples give 30 per
        // bucket, while 5 samples give one bucket per sample.
        var newHop = false;
        lock (_gate)
        {
            // One pass: bucket for the display scope, and the full-rate ring for
            // the spectrogram. Both want the magnitude; compute it once.
            for (var start = 0; start < pcm.Length; start += per)
            {
                var end = Math.Min(pcm.Length, start + per);
                var peak = 0;
                for (var i = start; i < end; i++)
                {
                    var v = pcm[i];
                    var m = v < 0 ? -v : v;
                    if (m > peak) peak = m;
                    _rxRing[_ringAt] = v;
                    _ringAt = (_ringAt + 1) % _rxRing.Length;
                    if (_ringFill < _rxRing.Length) _ringFill++;
                }
                // Peak scaled to 0–100; a full-scale −32768 sample gives magnitude 32768 and maps
                // to 100.
                _rxScope[_scopeAt] = Math.Clamp((int)Math.Round(peak * (100d / 32768)), 0, 100);
                _scopeAt = (_scopeAt + 1) % _rxScope.Length;
            }

            var now = Environment.TickCount64;
            // No row is produced until 256 samples are buffered, and then at most one per 80 ms.
            if (_ringFill >= 256 && now - _wfTick >= 80)
            {
                // Before the ring wraps, its first _ringFill samples are already in time order.
                if (_ringFill < _rxRing.Length)
                {
                    Array.Copy(_rxRing, _rxLinear, _ringFill);
                    Ft8Spectrum.Fill(_rxLinear.AsSpan(0, _ringFill), _rxSpec, _wfAgc);
                }
                else
                {
                    // Once full, _ringAt marks the oldest sample, so the two halves are copied
                    // oldest-first.
                    var tail = _rxRing.Length - _ringAt;
                    Array.Copy(_rxRing, _ringAt, _rxLinear, 0, tail);
                    Array.Copy(_rxRing, 0, _rxLinear, tail, _ringAt);
                    Ft8Spectrum.Fill(_rxLinear, _rxSpec, _wfAgc);
                }
                // The same row is appended to both the short trail and the long history, and each
                // write index wraps independently.
                Array.Copy(_rxSpec, _rxTrail[_trailAt], _rxSpec.Length);
                _trailAt = (_trailAt + 1) % _rxTrail.Length;
                if (_trailFill < _rxTrail.Length) _trailFill++;
                Array.Copy(_rxSpec, _rxHist[_histAt], _rxSpec.Length);
                _histAt = (_histAt + 1) % _rxHist.Length;
                if (_histFill < _rxHist.Length) _histFill++;
                _hopSeq++;
                _wfTick = now;
                newHop = true;
            }
        }

        // LevelsChanged is raised outside the lock so subscribers can read the locked properties.
        if (newHop) LevelsChanged?.Invoke();

        // The delegate is read once, and observers get their own array copy.
        var observe = ObserveRx;
        if (observe is not null && !pcm.IsEmpty)
            observe(pcm.ToArray());
    }

    private void NoteTx(ReadOnlySpan<short> pcm)
    {
        NoteVu(receive: false, pcm);
    }

    /// <summary>
    /// The sample count the clock says should be captured by utc, capped at the slot size and never
    /// below what is already filled.
    /// </summary>
    private static int SamplesThrough(DateTimeOffset start, DateTimeOffset utc, int already, int slotSamples)
    {
        var elapsed = (utc - start).TotalSeconds;
        if (elapsed <= 0)
            return already;

        var needed = (int)Math.Min(slotSamples, Math.Floor(elapsed * Ft8Protocol.SampleRate));
        return Math.Max(already, needed);
    }

    private int ReadDown(short[] scratch, Span<short> dest12k, CancellationToken ct)
    {
        if (dest12k.Length == 0)
            return 0;

        // At the protocol rate, reads go straight into the destination.
        if (_io.SampleRate == Ft8Protocol.SampleRate)
            return _io.Read(dest12k, ct);

        // Raw samples requested are bounded by the scratch buffer and by the destination length
        // times the decimation factor.
        var take = Math.Min(scratch.Length, dest12k.Length * Ft8Protocol.Decimation);
        var got = _io.Read(scratch.AsSpan(0, take), ct);
        // Fewer raw samples than one decimation step cannot produce an output sample, so the read
        // counts as empty.
        if (got < Ft8Protocol.Decimation)
            return 0;

        return Ft8Pcm.Decimate4(scratch.AsSpan(0, got), dest12k);
    }
}
