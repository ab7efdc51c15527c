// STAND-IN for the Ham Command Center desk's radio audio, PTT and audio display (not in this
// repository). Receive audio comes from a WAV file in real time, transmit audio goes to a WAV
// file at the time it would have been on the air, and the PTT key is printed.
using System.Buffers.Binary;

namespace HamCommandCenter.Modules;

/// <summary>
/// The radio's audio on WAV files. RX: a mono 16-bit 12 or 48 kHz file, looped on whole
/// minutes aligned to UTC (sample 0 plays at a minute boundary), delivered as 48 kHz blocks in
/// real time; silence without a file. TX: a 12 kHz file whose sample 0 is the UTC minute
/// before the first transmission, with silence between transmissions, so that one run's TX
/// file is another run's RX file.
/// </summary>
public sealed class WavAudioBus : IAudioBus, IDisposable
{
    private const int Rate = 48_000;
    private readonly short[] _rx48 = [];
    private readonly long _loop = 60L * Rate;
    private readonly string? _txPath;
    private readonly AfFeed _af;
    private readonly TextWriter _log;
    private readonly object _gate = new();
    private readonly string _diag = "";
    private IRxSink? _sink;
    private string _owner = "";
    private Thread? _pump;
    private long _rxAt = -1;
    private FileStream? _tx;
    private DateTimeOffset _txBase;
    private long _txAt;

    public WavAudioBus(string? rxWav, string? txWav, AfFeed af, TextWriter log)
    {
        _txPath = string.IsNullOrWhiteSpace(txWav) ? null : txWav;
        _af = af;
        _log = log;
        if (string.IsNullOrWhiteSpace(rxWav)) return;
        try
        {
            _rx48 = ReadWav(rxWav);
            _loop = Math.Max(1, (_rx48.LongLength + 60L * Rate - 1) / (60L * Rate)) * 60L * Rate;
            log.WriteLine($"[audio] RX {rxWav}: {_rx48.Length / (double)Rate:0.0} s, looped every {_loop / Rate / 60} min");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _diag = "RX audio: " + e.Message;
            log.WriteLine("[audio] " + _diag);
        }
    }

    public bool IsOpen { get { lock (_gate) return _sink is not null; } }

    public string Diag() => _diag;

    public string Attach(string owner, IRxSink sink, bool exclusive)
    {
        lock (_gate)
        {
            _sink = sink;
            _owner = owner;
            if (_pump is not null) return "";
            _rxAt = -1;
            _pump = new Thread(Pump) { IsBackground = true, Name = "desk-rx" };
            _pump.Start();
        }
        return "";
    }

    public void Detach(string owner)
    {
        Thread? pump;
        lock (_gate)
        {
            if (owner != _owner) return;
            _sink = null;
            pump = _pump;
            _pump = null;
        }
        pump?.Join(1000);
    }

    /// <summary>Sends the audio of every 20 ms that passed, as the file plays at this UTC time.</summary>
    private void Pump()
    {
        while (true)
        {
            IRxSink? sink;
            long from, to;
            lock (_gate)
            {
                sink = _sink;
                if (sink is null || _pump != Thread.CurrentThread) return;
                to = (long)DateTimeOffset.UtcNow.TimeOfDay.TotalMilliseconds * (Rate / 1000);
                from = _rxAt < 0 || to - _rxAt > Rate ? to - Rate / 50 : _rxAt;
                _rxAt = to;
            }
            if (to > from)
            {
                var block = new short[to - from];
                for (var i = 0; i < block.Length; i++)
                {
                    var at = (from + i) % _loop;
                    block[i] = at < _rx48.Length ? _rx48[at] : (short)0;
                }
                sink.OnRx(block, RxSource.Input);
                _af.Feed(block);
            }
            Thread.Sleep(20);
        }
    }

    public void WriteTx12k(ReadOnlySpan<short> pcm12k)
    {
        if (_txPath is null || pcm12k.IsEmpty) return;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (_tx is null)
            {
                _tx = new FileStream(_txPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                _txBase = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, TimeSpan.Zero);
                _log.WriteLine("[audio] TX to " + _txPath + " from " + _txBase.ToString("HH:mm:ss"));
            }
            // The engine writes ahead of the clock; a write behind it (a new transmission, or one
            // the engine resumed after skipping what was already due) goes in at its air time.
            var air = (long)((now - _txBase).TotalSeconds * 12_000);
            if (_txAt < air - 240) _txAt = air;
            var bytes = new byte[pcm12k.Length * 2];
            for (var i = 0; i < pcm12k.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), pcm12k[i]);
            _tx.Position = 44 + _txAt * 2;
            _tx.Write(bytes);
            _txAt += pcm12k.Length;
            WriteHeader(_tx, 12_000, (int)(_tx.Length - 44));
            _tx.Flush();
        }
    }

    /// <summary>Queued transmit audio that has not played yet is dropped from the file.</summary>
    public void CancelTx()
    {
        lock (_gate)
        {
            if (_tx is null) return;
            var air = Math.Max(0, (long)((DateTimeOffset.UtcNow - _txBase).TotalSeconds * 12_000));
            if (_txAt <= air) return;
            _txAt = air;
            _tx.SetLength(44 + air * 2);
            WriteHeader(_tx, 12_000, (int)(air * 2));
            _tx.Flush();
        }
    }

    public void Dispose()
    {
        Detach(_owner);
        lock (_gate) { _tx?.Dispose(); _tx = null; }
    }

    private static void WriteHeader(Stream s, int rate, int dataBytes)
    {
        var h = new byte[44];
        "RIFF"u8.CopyTo(h);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(4), 36 + dataBytes);
        "WAVEfmt "u8.CopyTo(h.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(24), rate);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(28), rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(34), 16);
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(40), dataBytes);
        s.Position = 0;
        s.Write(h);
    }

    /// <summary>A mono 16-bit PCM WAV at 12 or 48 kHz, as 48 kHz samples (12 kHz is interpolated).</summary>
    public static short[] ReadWav(string path)
    {
        var b = File.ReadAllBytes(path);
        if (b.Length < 12 || !b.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !b.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("not a WAV file");
        int rate = 0, at = 12;
        while (at + 8 <= b.Length)
        {
            var id = b.AsSpan(at, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4)), (uint)(b.Length - at - 8));
            var body = b.AsSpan(at + 8, size);
            if (id.SequenceEqual("fmt "u8))
            {
                if (BinaryPrimitives.ReadInt16LittleEndian(body) != 1 || BinaryPrimitives.ReadInt16LittleEndian(body[2..]) != 1
                    || BinaryPrimitives.ReadInt16LittleEndian(body[14..]) != 16)
                    throw new InvalidDataException("not mono 16-bit PCM");
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                if (rate is not (12_000 or 48_000)) throw new InvalidDataException("sample rate " + rate + " (12 or 48 kHz)");
            }
            else if (id.SequenceEqual("data"u8) && rate > 0)
            {
                var n = size / 2;
                var step = Rate / rate;
                var pcm = new short[n * step];
                for (var i = 0; i < n; i++)
                {
                    int x0 = BinaryPrimitives.ReadInt16LittleEndian(body[(i * 2)..]);
                    int x1 = i + 1 < n ? BinaryPrimitives.ReadInt16LittleEndian(body[((i + 1) * 2)..]) : x0;
                    for (var k = 0; k < step; k++) pcm[i * step + k] = (short)(x0 + (x1 - x0) * k / step);
                }
                return pcm;
            }
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException("no audio data");
    }
}

/// <summary>The transmitter key: one owner, a lease, and a drop the desk tells the owner about.</summary>
public sealed class PttArbiter : IPttArbiter, IDisposable
{
    private readonly TextWriter _log;
    private readonly object _gate = new();
    private readonly Timer _watch;
    private DateTimeOffset _until;

    public PttArbiter(TextWriter log)
    {
        _log = log;
        _watch = new Timer(_ => Expire(), null, 250, 250);
    }

    public event Action<string, string>? Dropped;

    /// <summary>Who holds the key; null while the transmitter is off.</summary>
    public string? Owner { get; private set; }

    /// <summary>How many times the transmitter was keyed.</summary>
    public int Keyings { get; private set; }

    public Task<string> KeyAsync(string owner, TimeSpan lease)
    {
        lock (_gate)
        {
            if (Owner is not null && Owner != owner) return Task.FromResult("PTT held by " + Owner);
            if (Owner is null) { Keyings++; _log.WriteLine("[ptt] ON " + owner); }
            Owner = owner;
            _until = DateTimeOffset.UtcNow + lease;
        }
        return Task.FromResult("");
    }

    public Task<string> ReleaseAsync(string owner)
    {
        lock (_gate)
        {
            if (Owner != owner) return Task.FromResult("");
            Owner = null;
        }
        _log.WriteLine("[ptt] OFF " + owner);
        return Task.FromResult("");
    }

    private void Expire()
    {
        string? owner;
        lock (_gate)
        {
            owner = Owner;
            if (owner is null || DateTimeOffset.UtcNow < _until) return;
            Owner = null;
        }
        _log.WriteLine("[ptt] dropped " + owner + ": lease ran out");
        Dropped?.Invoke(owner, "lease ran out");
    }

    public void Dispose() => _watch.Dispose();
}

/// <summary>The audio display: 400 levels over 0–4 kHz four times a second, while requested.</summary>
public sealed class AfFeed : IAfFeed
{
    private const int Bins = 400, HighHz = 4000, Window = 1200, Hop = 3000;
    private readonly object _gate = new();
    private readonly List<AfLine> _lines = [];
    private readonly short[] _ring = new short[Window];
    private int _fill, _sinceLine, _requests;
    private long _seq;

    public AfLine? Latest { get { lock (_gate) return _lines.Count > 0 ? _lines[^1] : null; } }

    public IDisposable Request(string owner)
    {
        lock (_gate) _requests++;
        return new Release(this);
    }

    public IReadOnlyList<AfLine> Since(long seq, int max)
    {
        lock (_gate) return _lines.Where(l => l.Seq > seq).TakeLast(max).ToArray();
    }

    /// <summary>48 kHz receive audio; every fourth sample feeds the 12 kHz display analysis.</summary>
    internal void Feed(ReadOnlySpan<short> pcm48)
    {
        lock (_gate)
        {
            if (_requests == 0) return;
            for (var i = 0; i < pcm48.Length; i += 4)
            {
                _ring[_fill++ % Window] = pcm48[i];
                if (++_sinceLine < Hop || _fill < Window) continue;
                _sinceLine = 0;
                _lines.Add(new AfLine(++_seq, Line(_fill % Window), HighHz));
                if (_lines.Count > 64) _lines.RemoveAt(0);
            }
        }
    }

    /// <summary>Goertzel power at each bin centre over the last <see cref="Window"/> samples, in dB mapped to 0–255.</summary>
    private byte[] Line(int start)
    {
        var level = new byte[Bins];
        for (var b = 0; b < Bins; b++)
        {
            var w = 2 * Math.PI * (b + 0.5) * HighHz / Bins / 12_000;
            double coeff = 2 * Math.Cos(w), s1 = 0, s2 = 0;
            for (var i = 0; i < Window; i++)
            {
                var s = _ring[(start + i) % Window] / 32768.0 + coeff * s1 - s2;
                s2 = s1;
                s1 = s;
            }
            var db = 10 * Math.Log10((s1 * s1 + s2 * s2 - coeff * s1 * s2) / Window + 1e-12);
            level[b] = (byte)Math.Clamp((db + 90) * 255 / 90, 0, 255);
        }
        return level;
    }

    private sealed class Release(AfFeed feed) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0)
                lock (feed._gate) feed._requests--;
        }
    }
}
