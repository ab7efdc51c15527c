/*
 * Drives the Tropo module through the calls a desk makes. Page creates a station over a new
 * temporary directory with a captured console, seeds the stored mode, starts and activates the
 * module, then sends JSON ops to HandleAsync and reads Module.Snapshot back as JSON. Each test
 * checks both the reply and the resulting state: snapshot properties, values persisted in the
 * station store, the logbook, the radio's audio, drive and PTT, and lines the desk services print.
 * Deactivation must close the audio and make Snapshot return null, and disposal releases the
 * module before the station.
 */
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.Tropo.Tests;

/// <summary>A Tropo page opened on the stand-in station, as the desk opens it.</summary>
internal sealed class Page : IAsyncDisposable
{
    public readonly DeskStation Station;
    public readonly TropoModule Module = new();
    /// <summary>
    /// Collects everything the station prints; tests search it for tuning and panel lines.
    /// </summary>
    public readonly StringWriter Console;

    private Page(DeskStation station, StringWriter console) => (Station, Console) = (station, console);

    /// <summary>
    /// rx and tx go straight into DeskOptions; the mode is written to the store before StartAsync
    /// runs, and ActivateAsync follows StartAsync.
    /// </summary>
    public static async Task<Page> OpenAsync(string? rx = null, string? tx = null, string mode = "Q65-30A")
    {
        // A new temp subdirectory per page keeps each page's root apart from other tests'.
        var root = Directory.CreateTempSubdirectory("tropo").FullName;
        var console = new StringWriter();
        // The synchronized wrapper serializes writes from other threads, while the unwrapped
        // StringWriter is kept so tests can read it.
        var page = new Page(new DeskStation(new DeskOptions("W9XYZ", "EN37", 0, rx, tx, root), TextWriter.Synchronized(console)), console);
        page.Station.Store.Set("mode", mode);
        await page.Module.StartAsync(page.Station);
        await page.Module.ActivateAsync(ActivationReason.Explicit, CancellationToken.None);
        return page;
    }

    public async Task<ModuleReply> Op(string json)
    {
        // The document stays undisposed until HandleAsync completes, because RootElement is
        // invalid once its JsonDocument is disposed.
        using var doc = JsonDocument.Parse(json);
        return await Module.HandleAsync(doc.RootElement);
    }

    /// <summary>
    /// Serializing lets tests read the snapshot by property name whatever its type.
    /// </summary>
    public JsonElement Snap() => JsonSerializer.SerializeToElement(Module.Snapshot());

    /// <summary>
    /// The cast throws if the radio's Ptt is not a PttArbiter.
    /// </summary>
    public PttArbiter Ptt => (PttArbiter)Station.Radio.Ptt;

    public async ValueTask DisposeAsync()
    {
        // The module is disposed before the station it was started on.
        await Module.DisposeAsync();
        Station.Dispose();
    }
}

public class ModuleTests
{
    [Fact]
    public async Task Opening_tunes_the_band_and_starts_the_engine_leaving_tears_it_down()
    {
        var page = await Page.OpenAsync();
        var snap = page.Snap();
        Assert.True(snap.GetProperty("on").GetBoolean());
        // Opening in the default mode tunes 2 m to 144 180 000 Hz.
        Assert.Equal(("2m", 144_180_000L, "Q65-30A"), (snap.GetProperty("band").GetString(), snap.GetProperty("freq").GetInt64(), snap.GetProperty("mode").GetString()));
        Assert.Equal("hcc_ft8+hcc_q65", snap.GetProperty("engine").GetString());
        Assert.True(page.Station.Radio.Audio.IsOpen);

        // The desk drops a key whose lease ran out and tells the page.
        await page.Ptt.KeyAsync(TropoModule.ModuleId, TimeSpan.FromMilliseconds(50));
        // Polls up to 40 × 100 ms, about 4 s, for the 50 ms lease to expire and the status to
        // change.
        for (var i = 0; i < 40 && page.Snap().GetProperty("status").GetString() != "PTT: lease ran out"; i++) await Task.Delay(100);
        Assert.Equal("PTT: lease ran out", page.Snap().GetProperty("status").GetString());

        await page.Module.DeactivateAsync();
        // After deactivation Snapshot is null and the audio is closed.
        Assert.Null(page.Module.Snapshot());
        Assert.False(page.Station.Radio.Audio.IsOpen);
        await page.DisposeAsync();
        // Read after disposal; the tune line gives the frequency in MHz with six decimals.
        Assert.Contains("[cat] tuned 144.180000 MHz Q65", page.Console.ToString());
    }

    [Fact]
    public async Task Dx_and_hunt_select_the_station_and_refuse_what_is_not_a_call()
    {
        await using var page = await Page.OpenAsync();
        // A grid in the call field is refused, and so is a valid call paired with an out-of-range
        // grid.
        Assert.False((await page.Op("""{"op":"dx","call":"FN42"}""")).Success);
        Assert.False((await page.Op("""{"op":"dx","call":"K1ABC","grid":"ZZ99"}""")).Success);

        // A lowercase call and grid are accepted and shown uppercase; the phase becomes grid, and
        // the first message carries the default -10 report.
        Assert.True((await page.Op("""{"op":"dx","call":"k1abc","grid":"fn42"}""")).Success);
        var snap = page.Snap();
        Assert.Equal(("K1ABC", "FN42", "grid"), (snap.GetProperty("dxCall").GetString(), snap.GetProperty("dxGrid").GetString(), snap.GetProperty("phase").GetString()));
        Assert.Equal("K1ABC W9XYZ -10", snap.GetProperty("txMessage").GetString());
        // Distance and bearing come from EN37 to FN42: about 1800 km, heading roughly east.
        Assert.InRange(snap.GetProperty("km").GetInt32(), 1700, 1900);
        Assert.InRange(snap.GetProperty("bearing").GetInt32(), 90, 110);

        // A hunt for something that is not a call still replies Ok but leaves the selected call
        // unchanged.
        Assert.Equal(ModuleReply.Ok, await page.Op("""{"op":"hunt","call":"TEST"}"""));
        Assert.Equal("K1ABC", page.Snap().GetProperty("dxCall").GetString());
        // A real call replies with DX and the call, and becomes the selected station.
        Assert.Equal("DX G4XYZ", (await page.Op("""{"op":"hunt","call":"G4XYZ"}""")).Text);
        Assert.Equal("G4XYZ", page.Snap().GetProperty("dxCall").GetString());

        // An empty call clears the selection.
        await page.Op("""{"op":"dx","call":""}""");
        Assert.Equal("", page.Snap().GetProperty("dxCall").GetString());
    }

    [Fact]
    public async Task Cq_and_free_text_arm_the_transmit_message()
    {
        await using var page = await Page.OpenAsync();
        // cq enables transmit and builds a CQ from the station's own call and grid.
        await page.Op("""{"op":"cq"}""");
        var snap = page.Snap();
        Assert.True(snap.GetProperty("txEnabled").GetBoolean());
        Assert.Equal(("CQ W9XYZ EN37", "cq"), (snap.GetProperty("txMessage").GetString(), snap.GetProperty("phase").GetString()));

        // Free text is uppercased and cut to 13 characters for the message, while the store keeps
        // all of it: TNX QSO 73 GL is 13 characters, so ES is dropped.
        await page.Op("""{"op":"tx6","text":"tnx qso 73 gl es"}""");
        Assert.Equal("TNX QSO 73 GL", page.Snap().GetProperty("txMessage").GetString());
        Assert.Equal("TNX QSO 73 GL ES", page.Station.Store.Get("cq", ""));

        // A stored CQ text is what the next CQ sends.
        await page.Op("""{"op":"tx6","text":"CQ TEST W9XYZ EN37"}""");
        await page.Op("""{"op":"cq"}""");
        Assert.Equal("CQ TEST W9XYZ EN37", page.Snap().GetProperty("txMessage").GetString());
    }

    [Fact]
    public async Task Transmit_control_ops_change_the_sequencer_and_the_store()
    {
        await using var page = await Page.OpenAsync();
        await page.Op("""{"op":"dx","call":"K1ABC"}""");
        // stop and halt both turn transmit off but leave different statuses; enable turns it back
        // on.
        await page.Op("""{"op":"stop"}""");
        Assert.False(page.Snap().GetProperty("txEnabled").GetBoolean());
        Assert.Equal("Tx off", page.Snap().GetProperty("status").GetString());
        Assert.True((await page.Op("""{"op":"enable"}""")).Success);
        Assert.True(page.Snap().GetProperty("txEnabled").GetBoolean());
        await page.Op("""{"op":"halt"}""");
        Assert.False(page.Snap().GetProperty("txEnabled").GetBoolean());
        Assert.Equal("Tx halted", page.Snap().GetProperty("status").GetString());

        // Each setting op changes the snapshot and is also persisted, with booleans stored as 0 or
        // 1.
        await page.Op("""{"op":"txfirst","first":false}""");
        await page.Op("""{"op":"txdf","hz":1500}""");
        await page.Op("""{"op":"holdtx","on":true}""");
        await page.Op("""{"op":"skiptx1","on":false}""");
        await page.Op("""{"op":"callpick","pick":"best"}""");
        var snap = page.Snap();
        Assert.False(snap.GetProperty("firstTx").GetBoolean());
        Assert.Equal(1500, snap.GetProperty("txHz").GetInt32());
        Assert.True(snap.GetProperty("holdTx").GetBoolean());
        Assert.False(snap.GetProperty("skipTx1").GetBoolean());
        Assert.Equal("best", snap.GetProperty("callPick").GetString());
        Assert.Equal(("0", "1500", "1", "0", "best"), (page.Station.Store.Get("txEven", ""), page.Station.Store.Get("txDf", ""),
            page.Station.Store.Get("holdTx", ""), page.Station.Store.Get("skipTx1", ""), page.Station.Store.Get("callPick", "")));

        // A TX offset past the mode's band is kept where every tone stays in audio.
        await page.Op("""{"op":"txdf","hz":2990}""");
        // 2990 Hz is past Q65-30A's top base frequency, so txHz is clamped to MaxBaseHz rather
        // than refused.
        Assert.Equal(new Q65Mode(30, 'A').MaxBaseHz, page.Snap().GetProperty("txHz").GetInt32());
        // Without hz the op fails.
        Assert.False((await page.Op("""{"op":"txdf"}""")).Success);
    }

    [Fact]
    public async Task Log_writes_the_selected_qso_to_the_logbook()
    {
        await using var page = await Page.OpenAsync();
        // With no station selected there is nothing to log.
        Assert.False((await page.Op("""{"op":"log"}""")).Success);
        await page.Op("""{"op":"dx","call":"K1ABC","grid":"FN42"}""");
        Assert.True((await page.Op("""{"op":"log"}""")).Success);
        // The logbook entry appears asynchronously, so this polls up to 50 × 20 ms.
        for (var i = 0; i < 50 && page.Station.Book.Qsos.Count == 0; i++) await Task.Delay(20);

        var qso = Assert.Single(page.Station.Book.Qsos);
        // The record carries the selection's default -10 report sent, propagation mode TR and the
        // 2 m dial frequency.
        Assert.Equal(("K1ABC", "FN42", "Q65-30A", "-10", "TR", 144_180_000L), (qso.Call, qso.Grid, qso.Mode, qso.RstSent, qso.PropMode, qso.FreqHz));
        Assert.Equal("K1ABC", page.Snap().GetProperty("lastLogged").GetString());
        // Worked before on this band is answered from the logbook.
        Assert.True(page.Station.Book.Worked("K1ABC", "2m", "Q65"));
    }

    [Fact]
    public async Task Decoder_settings_reach_the_engine()
    {
        await using var page = await Page.OpenAsync();
        // A full mode name is accepted in any case.
        Assert.Equal("Q65-60B", (await page.Op("""{"op":"q65-mode","mode":"q65-60b"}""")).Text);
        // A letter alone keeps the current period.
        Assert.Equal("Q65-60C", (await page.Op("""{"op":"q65-mode","letter":"C"}""")).Text);
        // With period 15 and letter E the reply is Q65-15C: the period is applied and the letter
        // stays C.
        Assert.Equal("Q65-15C", (await page.Op("""{"op":"q65-mode","period":15,"letter":"E"}""")).Text);
        // An unsupported period is refused, and the mode stays as it was.
        Assert.False((await page.Op("""{"op":"q65-mode","mode":"Q65-45A"}""")).Success);
        var snap = page.Snap();
        Assert.Equal(("Q65-15C", 15, "C"), (snap.GetProperty("mode").GetString(), snap.GetProperty("period").GetInt32(), snap.GetProperty("slotLetter").GetString()));
        // The chosen mode is persisted in the store.
        Assert.Equal("Q65-15C", page.Station.Store.Get("mode", ""));

        await page.Op("""{"op":"listen","df":1500}""");
        await page.Op("""{"op":"q65tol","ftol":50}""");
        await page.Op("""{"op":"q65avg","on":true}""");
        await page.Op("""{"op":"deep"}""");
        snap = page.Snap();
        // 1500 Hz is past Q65-15C's band: the decode centre stays where every tone is in audio.
        Assert.Equal((new Q65Mode(15, 'C').MaxBaseHz, 50, -1), (snap.GetProperty("rxDf").GetInt32(), snap.GetProperty("q65ftol").GetInt32(), snap.GetProperty("q65drift").GetInt32()));
        Assert.True(snap.GetProperty("q65avg").GetBoolean());
        Assert.True(snap.GetProperty("deep").GetBoolean());
        // clear:true empties the average and replies AVG CLR.
        Assert.Equal("AVG CLR", (await page.Op("""{"op":"q65avg","clear":true}""")).Text);
        // rxdf without a value fails.
        Assert.False((await page.Op("""{"op":"rxdf"}""")).Success);
    }

    [Fact]
    public async Task Band_and_station_ops_drive_the_desk_services()
    {
        await using var page = await Page.OpenAsync();
        // A band op tunes the dial, replies with mode, band and kHz, and prints a panel line to
        // the console.
        Assert.Equal("Q65 6m 50275.000", (await page.Op("""{"op":"band","band":"6m"}""")).Text);
        Assert.Equal("6m", page.Snap().GetProperty("band").GetString());
        Assert.Contains("[panel] atr", page.Console.ToString());
        // 20m is refused by this module.
        Assert.False((await page.Op("""{"op":"band","band":"20m"}""")).Success);
        // qsy-band takes an explicit carrier and stores the band.
        Assert.Equal("Q65 70cm 432100.000", (await page.Op("""{"op":"qsy-band","band":"70cm","carrier":432100000}""")).Text);
        Assert.Equal("70cm", page.Station.Store.Get("band", ""));

        // Drive above 100 is clamped to 100.
        await page.Op("""{"op":"txlevel","level":140}""");
        Assert.Equal(100, page.Station.Radio.TxDrive.Level);
        Assert.Equal("AUTO PWR", (await page.Op("""{"op":"txauto","on":true}""")).Text);
        // rot replies with the azimuth; 400° is outside the accepted range and fails.
        Assert.Equal("ROT 135°", (await page.Op("""{"op":"rot","az":135,"el":5}""")).Text);
        Assert.Equal(135, page.Snap().GetProperty("rotorDeg").GetInt32());
        Assert.False((await page.Op("""{"op":"rot","az":400}""")).Success);
        Assert.False((await page.Op("""{"op":"prop","mode":"XX"}""")).Success);
        // Propagation modes are uppercased; an unknown one fails.
        await page.Op("""{"op":"prop","mode":"eme"}""");
        Assert.Equal("EME", page.Snap().GetProperty("propMode").GetString());
        await page.Op("""{"op":"wf","on":false}""");
        Assert.False(page.Snap().GetProperty("wf").GetBoolean());

        // After lang es the status texts come in Spanish.
        await page.Op("""{"op":"lang","lang":"es"}""");
        await page.Op("""{"op":"stop"}""");
        Assert.Equal("Tx desactivado", page.Snap().GetProperty("status").GetString());
        // Unknown ops fail.
        Assert.False((await page.Op("""{"op":"nonsense"}""")).Success);
    }

    [Fact]
    public async Task Clear_rx_ends_the_qso()
    {
        await using var page = await Page.OpenAsync();
        await page.Op("""{"op":"dx","call":"K1ABC","grid":"FN42"}""");
        // clear-rx drops the call, returns the phase to idle and turns transmit off.
        await page.Op("""{"op":"clear-rx"}""");
        var snap = page.Snap();
        Assert.Equal(("", "idle", false), (snap.GetProperty("dxCall").GetString(), snap.GetProperty("phase").GetString(), snap.GetProperty("txEnabled").GetBoolean()));
    }
}
