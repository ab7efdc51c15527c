/*
 * Calls the engine's stand-alone helpers with fixed inputs and asserts their exact outputs, so no
 * fact needs a running engine or radio. Facts share no state, and the journal fact writes only to
 * its own temporary directory. The collection turns off parallel runs, which keeps other tests'
 * work out of the process CPU time that the manual-clock fact measures while it sits idle.
 */
using System.Diagnostics;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Ft8;

namespace Hcc.Module.Tropo.Tests;

/// <summary>The helper classes kept as library calls of the engine; alone, so the clock test can read the process's CPU time.</summary>
[CollectionDefinition(nameof(LibraryTests), DisableParallelization = true), Collection(nameof(LibraryTests))]
public class LibraryTests
{
    /// <summary>
    /// IsNew defaults to true and Id to empty, so most rows need only a message and a slot time.
    /// </summary>
    private static DecodeTick Row(string message, uint timeMs, bool isNew = true, string id = "") =>
        new() { Message = message, TimeMs = timeMs, IsNew = isNew, Id = id };

    [Fact]
    public void Band_activity_refreshes_a_line_in_place_ages_older_slots_and_purges_stale_ones()
    {
        var list = new List<DecodeTick>();
        Assert.True(JtdxBandActivity.Apply(list, Row("CQ K1ABC FN42", 30_000, id: "7")));
        Assert.True(JtdxBandActivity.Apply(list, Row("CQ W9XYZ EN37", 45_000)));
        Assert.False(list[0].IsNew);                                     // an older slot is no longer new
        Assert.False(JtdxBandActivity.Apply(list, Row("CQ K1ABC FN42", 30_000)));
        Assert.Equal(("7", 2), (list[0].Id, list.Count));                // same line, same slot: refreshed, id kept

        // A click is found by id first; the next line finds one by message and time with an empty
        // id.
        Assert.Same(list[0], JtdxBandActivity.PickClicked(list, "7", null, 0, null));
        Assert.Same(list[1], JtdxBandActivity.PickClicked(list, "", "CQ W9XYZ EN37", 45_000, null));
        // At 00:02:10 (130_000 ms into the day) the two rows are 100 s and 85 s old, and only the
        // older one goes.
        Assert.Equal(1, JtdxBandActivity.PurgeStale(list, new DateTimeOffset(2026, 1, 1, 0, 2, 10, TimeSpan.Zero)));
        Assert.Equal("CQ W9XYZ EN37", Assert.Single(list).Message);
        // 86_395_000 ms is 5 s before the 86_400_000 ms day ends, and 5_000 is 5 s after it
        // starts, so the age wraps to 10_000 instead of going negative.
        Assert.Equal(10_000u, JtdxBandActivity.AgeMs(5_000, 86_395_000));   // across midnight
    }

    [Fact]
    public void Auto_setup_picks_lean_settings_on_a_weak_pc_and_the_radio_codec()
    {
        Ft8AudioDevice[] inputs = [new("0", "Built-in Microphone"), new("3", "USB Audio CODEC")];
        // 2L << 30 is 2 GiB of memory and 32L << 30 is 32 GiB. Both audio picks land on id "3",
        // the device whose name carries "USB Audio CODEC".
        var weak = Ft8AutoSetup.Recommend(2, 2L << 30, inputs, inputs);
        Assert.Equal((2, 2500, "first", "3", "3"), (weak.Threads, weak.HighHz, weak.CallPick, weak.AudioIn, weak.AudioOut));
        // The named current input is kept, so AudioIn stays "0" on the strong machine.
        var strong = Ft8AutoSetup.Recommend(16, 32L << 30, inputs, inputs, currentIn: "Built-in Microphone");
        Assert.Equal((15, 3080, "best", "0"), (strong.Threads, strong.HighHz, strong.CallPick, strong.AudioIn));
        Assert.Equal("", Ft8AutoSetup.PickRadioCodec([new("1", "Speakers")], null));
    }

    [Fact]
    public void Tx_level_memories_recall_per_band_and_reject_bad_saves()
    {
        var json = Ft8TxLevelMemory.Remember(null, "20M", 150);
        json = Ft8TxLevelMemory.Remember(json, "6m", 42);
        // A save of 150 comes back as 100. Band keys match regardless of case and outer spaces
        // ("20M" and " 6M "). A band with no save gives the fallback, here 55.
        Assert.Equal((100, 42, 55), (Ft8TxLevelMemory.Resolve(json, "20m", 0), Ft8TxLevelMemory.Resolve(json, " 6M ", 0), Ft8TxLevelMemory.Resolve(json, "2m", 55)));
        Assert.False(Ft8TxLevelMemory.TryGet("not json", "20m", out _));

        var auto = Ft8TxAutoMemory.Remember(null, "2m", new TxAlcRecall { Level = 30, Power = 48.5, Target = double.NaN });
        Assert.True(Ft8TxAutoMemory.TryGet(auto, "2M", out var recall));
        // A NaN target is read back as 0.0.
        Assert.Equal((30, 48.5, 0.0), (recall.Level, recall.Power, recall.Target));
        Assert.False(Ft8TxAutoMemory.TryGet("""{"2m":{"level":2,"power":0}}""", "2m", out _));   // the old 0 W save
        Assert.True(Ft8TxAutoMemory.TryGet("""{"2m":25}""", "2m", out recall));
        Assert.Equal(25, recall.Level);

        // The purge reports true only on its first run and leaves "{}" under ft8.txAutoByBand. The
        // second call finds it already done.
        var store = new Dictionary<string, string?>();
        Assert.True(Ft8TxAutoMemory.PurgeContaminatedOnce(k => store.GetValueOrDefault(k), (k, v) => store[k] = v));
        Assert.False(Ft8TxAutoMemory.PurgeContaminatedOnce(k => store.GetValueOrDefault(k), (k, v) => store[k] = v));
        Assert.Equal("{}", store["ft8.txAutoByBand"]);
        Assert.Equal(2, TxAlcProfile.Local.StepDown(0.9));
        Assert.Equal(16, TxAlcProfile.Scu.StepDown(0.9));
    }

    [Fact]
    public void Snr_follows_the_tone_to_noise_ratio()
    {
        var rnd = new Random(1);
        // 13 s of 12 kHz audio (156_000 samples): a 1 kHz sine plus Gaussian noise of deviation
        // 300 built from two uniform draws. Random(1) makes every run the same.
        short[] Tone(double amplitude) => Enumerable.Range(0, 12_000 * 13).Select(i =>
            (short)(amplitude * Math.Sin(2 * Math.PI * 1000 * i / 12_000) + 300 * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble()))).ToArray();
        var weak = Ft8Snr.FromPcm(Tone(30), 12_000, 1000, 0);
        var strong = Ft8Snr.FromPcm(Tone(300), 12_000, 1000, 0);
        // Amplitudes 30 and 300 differ tenfold, which is 20 dB, and the range allows 5 dB either
        // way.
        Assert.InRange(strong - weak, 15, 25);
        // Silence does not fail; it reports the floor of -21.
        Assert.Equal(-21, Ft8Snr.FromPcm(new short[100], 12_000, 1000, 0));
    }

    [Fact]
    public void Clear_tone_steps_away_from_occupied_frequencies_within_bounds()
    {
        Assert.Equal(1500, Ft8ClearTone.Pick([800, 2000]));
        Assert.Equal(1600, Ft8ClearTone.Pick([1500]));
        Assert.Equal(2700, Ft8ClearTone.Pick([], 3500));
        // When no candidate between the bounds is clear, the preferred tone (300) is returned.
        Assert.Equal(300, Ft8ClearTone.Pick([300, 350, 400], 300, 300, 400));   // nothing clear: the preference
        // A signal exactly GuardHz away does not block the tone.
        Assert.True(Ft8ClearTone.IsClear(1500, [50, 1500 + Ft8ClearTone.GuardHz, 4500]));
    }

    [Fact]
    public void Pad_slot_fits_the_capture_to_the_protocol_slot()
    {
        // 180_000 samples is one 15 s slot at 12 kHz. A short capture is padded up to that length.
        Assert.Equal(180_000, Ft8DecodeLimits.PadSlot(new short[1000]).Length);
        var ft4 = Ft8DecodeLimits.PadSlot(Enumerable.Repeat((short)7, 100_000).ToArray(), "FT4");
        // 90_000 is 7.5 s at 12 kHz. The last sample is still 7, so the long capture was cut to
        // length and keeps real data at its end.
        Assert.Equal((90_000, (short)7), (ft4.Length, ft4[^1]));
    }

    [Fact]
    public void Waterfall_palette_maps_levels_and_samples_the_spectrum()
    {
        // Levels outside -1..1 map to the palette's ends: dark blue below and white at the top.
        Assert.Equal(((byte)0, (byte)0, (byte)40), WaterfallPalette.Rgb(-1));
        Assert.Equal(((byte)255, (byte)255, (byte)255), WaterfallPalette.Rgb(1));
        Assert.Equal(((byte)255, (byte)255, (byte)0), WaterfallPalette.Rgb(0.84));
        int[] spec = [0, 100, 50, 0];
        Assert.Equal(0.5, WaterfallPalette.Sample(spec, 625), 3);
        Assert.Equal(0.75, WaterfallPalette.Sample(spec, 1875), 3);
    }

    [Fact]
    public void Slot_clock_frames_ft8_ft4_and_q65_slots_and_their_decode_times()
    {
        // t is 10:00:41.300. Slot starts follow from 41.3 s modulo 15 s (11.3), 7.5 s (3.8) and 60
        // s (41.3).
        var t = new DateTimeOffset(2026, 12, 10, 10, 0, 41, 300, TimeSpan.Zero);
        Assert.Equal(t.AddMilliseconds(-11_300), Ft8SlotClock.SlotStart(t, Ft8SlotClock.SlotMillis("FT8")));
        Assert.Equal(t.AddMilliseconds(-3_800), Ft8SlotClock.SlotStart(t, Ft8SlotClock.SlotMillis("FT4")));
        Assert.Equal(t.AddMilliseconds(-41_300), Ft8SlotClock.SlotStart(t, Ft8SlotClock.SlotMillis("Q65-60A")));
        var slot = Ft8SlotClock.SlotStart(t, 15_000);
        // Deep decode times are slot start plus 15 s for FT8, 6.8 s for FT4, 26.8 s for Q65-30A
        // and 52.3 s for Q65-60A.
        Assert.Equal(slot.AddSeconds(15), Ft8SlotClock.DeepDecodeUtc(slot, 15_000, "FT8"), TimeSpan.FromMilliseconds(1));
        Assert.Equal(slot.AddMilliseconds(6_800), Ft8SlotClock.DeepDecodeUtc(slot, 7_500, "FT4"), TimeSpan.FromMilliseconds(1));
        Assert.Equal(slot.AddMilliseconds(26_800), Ft8SlotClock.DeepDecodeUtc(slot, 30_000, "Q65-30A"), TimeSpan.FromMilliseconds(1));
        Assert.Equal(t.AddMilliseconds(-41_300 + 52_300), Ft8SlotClock.DeepDecodeUtc(slot, 60_000, null), TimeSpan.FromMilliseconds(1));   // a 60 s slot is Q65-60A's
        // The 15 s slot starting at :30 is index 2 (even). The 30 s slot starting at :30 is index
        // 1 (odd). 41_300 / 7_500 falls in slot 5 (odd).
        Assert.Equal((Ft8PeriodKind.Even, Ft8PeriodKind.Odd), (Ft8SlotClock.PeriodOf(t), Ft8SlotClock.PeriodOf(t, 30_000)));
        Assert.Equal(Ft8PeriodKind.Odd, Ft8SlotClock.PeriodOfTimeMs(41_300, 7_500));
        // 3.7 s later is the next 15 s boundary, 10:00:45.
        Assert.Equal(t.AddMilliseconds(3_700), Ft8SlotClock.NextSlotStart(t));
        Assert.Null(DigiModes.Find("JT65"));
        // An unknown mode is not found but resolves to FT8; a bare "q65" resolves to Q65-30A.
        Assert.Equal("FT8", DigiModes.Resolve("JT65").Spec.Name);
        Assert.Equal("Q65-30A", DigiModes.Resolve("q65").Spec.Name);
    }

    [Fact]
    public async Task Manual_clock_wakes_a_delay_only_at_its_deadline()
    {
        var clock = new ManualFt8Clock(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var wait = clock.Delay(TimeSpan.FromSeconds(10), CancellationToken.None);
        // Advancing half the delay must leave the wait pending; the 50 ms pause gives a wrongly
        // woken task time to finish.
        clock.Advance(TimeSpan.FromSeconds(5));
        await Task.Delay(50);
        Assert.False(wait.IsCompleted);
        clock.Advance(TimeSpan.FromSeconds(5));
        await wait.WaitAsync(TimeSpan.FromSeconds(5));

        using var cancel = new CancellationTokenSource();                // one waiter cancels, the other waits idle
        var cancelled = clock.Delay(TimeSpan.FromSeconds(10), cancel.Token);
        var other = clock.Delay(TimeSpan.FromSeconds(10), CancellationToken.None);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        // 250 ms of CPU over 500 ms of waiting would mean the pending delay spins instead of
        // sleeping.
        var cpu = Process.GetCurrentProcess().TotalProcessorTime;
        await Task.Delay(500);
        cpu = Process.GetCurrentProcess().TotalProcessorTime - cpu;
        clock.Advance(TimeSpan.FromSeconds(10));
        await other.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(cpu < TimeSpan.FromMilliseconds(250), $"{cpu.TotalMilliseconds} ms of CPU while idle");
    }

    [Fact]
    public void Journal_writes_one_file_per_utc_day_in_either_mode()
    {
        var dir = Directory.CreateTempSubdirectory("journal").FullName;
        // The file name carries the current UTC date, so the synchronous and queued writers both
        // append to this one file.
        var day = Path.Combine(dir, $"ft8-qso-{DateTime.UtcNow:yyyyMMdd}.log");
        using (var sync = new Ft8QsoJournal(dir, synchronous: true))
            sync.Note("arm", " reply W9XYZ tx2 ");
        // The note's text is trimmed before it is written after the tag.
        Assert.EndsWith(" arm reply W9XYZ tx2", File.ReadAllLines(day).Single());

        var queued = new Ft8QsoJournal(dir);
        queued.Note("park", "W9XYZ");
        queued.Dispose();
        queued.Note("late", "dropped");
        // Dispose flushes the queued "park" line, and a note after Dispose adds nothing, leaving
        // two lines.
        Assert.Equal(2, File.ReadAllLines(day).Length);
    }

    [Fact]
    public void Super_fox_key_ring_answers_no_key_failed_or_unverified()
    {
        var ring = new SuperFoxKeyRing();
        var frame = new SuperFoxSignature("vk0ek", new byte[] { 1, 2 }, new byte[] { 3 });
        // With no key loaded, the frame's call finds nothing.
        Assert.Equal(SuperFoxTrust.NoKey, ring.Verify(frame).Trust);
        Assert.False(ring.TryLoadLine("VK0EK,not-hex"));
        Assert.True(ring.TryLoadLine("VK0EK, 0A0B0C"));
        // The loaded "VK0EK" key matches the lowercase "vk0ek" of the frame, so the call is no
        // longer NoKey.
        Assert.Equal(SuperFoxTrust.Unknown, ring.Verify(frame).Trust);                 // no Ed25519 verifier here
        // An empty signature fails outright even though a key is present.
        Assert.Equal(SuperFoxTrust.Failed, ring.Verify(frame with { Signature = ReadOnlyMemory<byte>.Empty }).Trust);
    }
}
