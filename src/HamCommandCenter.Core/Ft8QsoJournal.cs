namespace HamCommandCenter.Core;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;

/// <summary>
/// Engine QSO trace log. Lines go through a bounded queue drained by one
/// background thread, so callers on any thread never do file I/O themselves.
/// One file per UTC day under the data root: log/ft8-qso-YYYYMMDD.log,
/// moved to .prev.log once it grows past the rotation size.
/// Best-effort — never throws into the decode/TX loops.
/// </summary>
public sealed class Ft8QsoJournal : IFt8QsoTrace, IDisposable
{
    /// <summary>
    /// Rotation triggers once the day's file is past 2,000,000 bytes; only one .prev.log is kept
    /// per day, so an older one is overwritten.
    /// </summary>
    private const long RotateBytes = 2_000_000;
    private readonly string _directory;
    private readonly bool   _synchronous;   // write inline, no writer thread
    private readonly Thread? _thread;
    private int             _disposed;      // Interlocked: 0 live / 1 disposed
    private readonly BlockingCollection<string> _lines = new(boundedCapacity: 4096);

    public Ft8QsoJournal(string? directory = null, bool synchronous = false)
    {
        _directory   = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(DigiEngineHost.DataRoot(), "log")
            : directory;
        _synchronous = synchronous;
        // Synchronous mode starts no writer thread and never uses the queue; Note writes on the
        // caller's thread.
        if (_synchronous) return;
        _thread = new Thread(Drain)
        {
            IsBackground = true,
            Name         = "ft8-qso-log",
        };
        _thread.Start();
    }

    /// <summary>Non-blocking, thread-safe, never throws. The bounded queue
    /// only drops lines on sustained backlog (>4096 lines).</summary>
    public void Note(string kind, string detail)
    {
        if (Volatile.Read(ref _disposed) == 1) return;   // post-dispose: no-op
        var line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                   + " " + (kind ?? "").Trim() + " " + (detail ?? "").Trim();
        if (_synchronous)
        {
            Append(line);
            return;
        }
        // TryAdd returns false when 4096 lines are already queued, and the line is dropped
        // silently.
        try { _lines.TryAdd(line); } catch (InvalidOperationException) { }   // Dispose completed the queue meanwhile
    }

    /// <summary>Closes the queue and waits (bounded) for the writer to drain
    /// what is already there.</summary>
    public void Dispose()
    {
        // The exchange makes Dispose run its body only once, even when it is called concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _lines.CompleteAdding();
        // The wait is capped at 2 s, so lines still queued after that are not written. The thread
        // is a background thread and does not hold the process open.
        try { _thread?.Join(TimeSpan.FromSeconds(2)); } catch { }
    }

    private void Drain()
    {
        try
        {
            foreach (var line in _lines.GetConsumingEnumerable())
                Append(line);
        }
        catch { }
    }

    private void Append(string line)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // The day is taken at write time, not from the line's timestamp. A line queued just
            // before midnight UTC can land in the next day's file.
            var day = DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var path = Path.Combine(_directory, $"ft8-qso-{day}.log");
            if (File.Exists(path) && new FileInfo(path).Length > RotateBytes)
            {
                var prev = Path.Combine(_directory, $"ft8-qso-{day}.prev.log");
                // The old .prev.log is deleted first because File.Move fails when the destination
                // exists.
                try { File.Delete(prev); } catch { }
                try { File.Move(path, prev); } catch { }
            }
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { }
    }
}
