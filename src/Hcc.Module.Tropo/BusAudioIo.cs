using System;
using System.Threading;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.Tropo;

/// <summary>The rig's RX, resampled 48 k -> 12 k, with TX going back out the same codec.</summary>
public sealed class BusAudioIo : IFt8AudioIo, IDisposable, IRxSink
{
    private readonly IAudioBus _bus;
    private readonly string _owner;
    /// <summary>
    /// This caps the queue at 48 000 samples, which is 4 s at 12 kHz. Overflow drops the oldest
    /// samples.
    /// </summary>
    private const int MaxQueued = 48000;
    private readonly object _gate = new();
    private readonly Queue<short> _rx = new();
    private short[] _scratch = new short[1024];
    private bool _started;
    /// <summary>
    /// Starting far in the past lets data-channel audio through until the input tee first reports.
    /// Using half of MinValue keeps now - _lastTee from overflowing.
    /// </summary>
    private long _lastTee = long.MinValue / 2;
    private const int TeeAliveMs = 1000;

    public BusAudioIo(IAudioBus bus, string owner) { _bus = bus; _owner = owner; }

    public int SampleRate => Ft8Protocol.SampleRate;
    public string Hint => _bus.Diag();

    /// <summary>
    /// _started is set before Attach so blocks arriving during attach are kept. It stays true when
    /// attach fails, so Ensure retries the attach.
    /// </summary>
    public bool TryStart(out string error) { _started = true; error = _bus.Attach(_owner, this, true); return error.Length == 0; }

    /// <summary>Re-attach if something dropped the data channel.</summary>
    public string Ensure() => _started && !_bus.IsOpen ? _bus.Attach(_owner, this, true) : "";

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _bus.CancelTx(); _bus.Detach(_owner);
        // PulseAll wakes a Read that is waiting, so it returns at once with an empty queue.
        lock (_gate) { _rx.Clear(); Monitor.PulseAll(_gate); }
    }

    public void OnRx(ReadOnlySpan<short> pcm48, RxSource source)
    {
        // Fewer than 4 input samples would yield no 12 kHz sample.
        if (!_started || pcm48.Length < 4) return;
        var now = Environment.TickCount64;
        if (source == RxSource.Input) _lastTee = now;
        // While the input tee is live, data-channel blocks are dropped so the two sources never both feed _rx.
        else if (source == RxSource.DataChannel && now - _lastTee < TeeAliveMs) return;
        // Decimating by 4 turns, for example, 960 samples at 48 kHz into 240 samples at 12 kHz.
        int mono = pcm48.Length / 4;
        lock (_gate)
        {
            // The scratch buffer only grows and is reused under the lock.
            if (_scratch.Length < mono) _scratch = new short[mono];
            int n = Ft8Pcm.Decimate4(pcm48, _scratch.AsSpan(0, mono));
            for (int i = 0; i < n; i++) _rx.Enqueue(_scratch[i]);
            while (_rx.Count > MaxQueued) _rx.Dequeue();
            Monitor.PulseAll(_gate);
        }
    }

    public int Read(Span<short> dest, CancellationToken ct)
    {
        if (dest.Length == 0) return 0;
        lock (_gate)
        {
            // Read waits at most once, for 40 ms, and returns 0 if the queue is still empty.
            if (_rx.Count == 0 && _started && !ct.IsCancellationRequested)
                Monitor.Wait(_gate, 40);
            int got = 0;
            while (got < dest.Length && _rx.Count > 0) dest[got++] = _rx.Dequeue();
            return got;
        }
    }

    public void Write(ReadOnlySpan<short> pcm12k)
    {
        if (!_started) return;
        _bus.WriteTx12k(pcm12k);
    }

    public void CancelTx() => _bus.CancelTx();
    /// <summary>Detach and drain.</summary>
    public void Dispose() => Stop();
}

/// <summary>PTT through the shared PTT arbiter, keyed and released on one worker.</summary>
public sealed class BusPtt : IFt8Ptt
{
    private readonly IPttArbiter _ptt;
    private readonly string _owner;
    private readonly Action<string> _failed;
    private readonly object _gate = new();
    private bool _want;
    private int _busy;

    public BusPtt(IPttArbiter ptt, string owner, Action<string> failed)
    { _ptt = ptt; _owner = owner; _failed = failed; }

    public void Set(bool transmit)
    {
        // The wish is stored before a worker is claimed, so a running worker always reads the
        // latest value.
        lock (_gate) _want = transmit;
        // One worker only: transitions are applied in order and the last one requested wins.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(_ => Drain());
    }

    private void Drain()
    {
        try
        {
            for (;;)
            {
                bool want;
                lock (_gate) want = _want;
                // Each call is awaited synchronously on the pool thread, which keeps the key and
                // release calls strictly in order.
                string err = want
                    ? _ptt.KeyAsync(_owner, Lease).GetAwaiter().GetResult()
                    : _ptt.ReleaseAsync(_owner).GetAwaiter().GetResult();
                if (err.Length > 0) Report((want ? "PTT ON: " : "PTT OFF: ") + err);
                lock (_gate)
                {
                    // _busy is cleared inside the gate. A Set that lands afterwards therefore sees
                    // 0 and starts a new worker, so no request is lost.
                    if (_want == want) { Interlocked.Exchange(ref _busy, 0); return; }
                    // Requested while that call was in flight; run it too.
                }
            }
        }
        catch (Exception e) { Interlocked.Exchange(ref _busy, 0); Report("PTT: " + e.Message); }
    }

    private void Report(string error) { try { _failed(error); } catch { /* a failing callback must not kill the worker */ } }

    /// <summary>
    /// Every key request asks the arbiter for a 300 s lease.
    /// </summary>
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(300);
}
