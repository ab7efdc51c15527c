// The desk's part for one page: builds the stand-in station, starts and activates the Tropo
// module, polls its snapshot once a second as the desk does, and passes typed ops to it.
using System.Text.Json;
using Hcc.Module.Tropo;
using HamCommandCenter.Modules;

// Reads paired command-line options, requires a call and a grid, and starts and activates the
// Tropo module against a DeskStation built from them. A background task polls the module's
// snapshot once a second and prints status changes and decodes it has not shown yet. Meanwhile the
// main loop reads console lines and passes each JSON op to HandleAsync. On quit or end of input,
// the poller is cancelled and awaited before the module is deactivated and disposed.
var opts = new Dictionary<string, string>();
// Options are taken in pairs with leading dashes stripped, so "--dial 14074000" sets opts["dial"].
// A trailing unpaired argument is ignored, and a repeated name keeps its last value.
for (var i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name) => opts.TryGetValue(name, out var v) ? v : "";
if (Opt("call").Length == 0 || Opt("grid").Length == 0)
{
    Console.Error.WriteLine("usage: --call CALL --grid GRID [--dial HZ] [--rx rx.wav] [--tx tx.wav] [--data DIR]");
    Console.Error.WriteLine("missing " + (Opt("call").Length == 0 ? "--call" : "--grid"));
    return 2;
}

// The log is synchronized because the poll task and the input loop write to it concurrently.
var log = TextWriter.Synchronized(Console.Out);
var json = new JsonSerializerOptions { WriteIndented = true };
using var station = new DeskStation(new DeskOptions(Opt("call"), Opt("grid"),
    long.TryParse(Opt("dial"), out var dial) ? dial : 0, Opt("rx"), Opt("tx"), Opt("data")), log);
var module = new TropoModule();
await module.StartAsync(station);
await module.ActivateAsync(ActivationReason.Explicit, CancellationToken.None);
log.WriteLine("[desk] Tropo page open as " + station.Info.MyCall + " " + station.Info.MyGrid +
              "; type a JSON op, 'snapshot' or 'quit'");

// The desk polls the page; new decodes and status lines are printed as they appear.
using var stop = new CancellationTokenSource();
var poll = Task.Run(async () =>
{
    var shown = new HashSet<string>();
    var status = "";
    while (!stop.IsCancellationRequested)
    {
        var snap = JsonSerializer.SerializeToElement(module.Snapshot());
        if (snap.ValueKind == JsonValueKind.Object)
        {
            if (snap.TryGetProperty("status", out var s) && s.GetString() is { } text && text != status)
                log.WriteLine("[page] " + (status = text));
            if (snap.TryGetProperty("decodes", out var rows))
                foreach (var row in rows.EnumerateArray())
                    if (shown.Add(row.GetProperty("id").GetString() + row.GetProperty("message").GetString()))
                        log.WriteLine($"[decode] id={row.GetProperty("id")} {row.GetProperty("time")} {row.GetProperty("snr")} dB " +
                                      $"{row.GetProperty("dt")} s {row.GetProperty("df")} Hz  {row.GetProperty("message")}");
        }
        // Cancelling during the delay is swallowed, so the loop ends through its own check and the
        // task does not fault.
        try { await Task.Delay(1000, stop.Token); } catch (OperationCanceledException) { }
    }
});

while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line == "quit") break;
    if (line == "snapshot")
    {
        log.WriteLine(JsonSerializer.Serialize(module.Snapshot(), json));
        continue;
    }
    try
    {
        using var doc = JsonDocument.Parse(line);
        var reply = await module.HandleAsync(doc.RootElement);
        log.WriteLine((reply.Success ? "[ok] " : "[fail] ") + reply.Text);
    }
    catch (JsonException e)
    {
        log.WriteLine("[fail] not a JSON op: " + e.Message);
    }
}

// The poller is stopped and awaited first, so Snapshot is not called once deactivation or disposal
// begins.
stop.Cancel();
await poll;
await module.DeactivateAsync();
await module.DisposeAsync();
return 0;
