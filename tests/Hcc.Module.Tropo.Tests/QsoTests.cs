/*
 * Checks the QSO logic at three levels. Ft8Console keeps six transmit messages, a phase and a Tx
 * slot. Ft8Sequencer reacts to decodes and slot starts as caller, CQ station, Hound or Fox, and
 * hands out log drafts. NativeFt8Host reads audio, decodes it and drives a sequencer. Tick builds
 * decodes with a default SNR, offset and time, and extracts the work call the same way the console
 * does; the sequencer tests depend on calling OnDecode, OnSlotStart and NoteTxCompleted in slot
 * order.
 */
using HamCommandCenter.Core;

namespace Hcc.Module.Tropo.Tests;

/// <summary>The QSO rules: the console conductor, the sequencer in every role, and the host around it.</summary>
public class QsoTests
{
    /// <summary>
    /// The defaults are SNR -10, offset 1200 Hz and 45 000 ms; ExtractWorkCall with an empty own
    /// call fills DxCall.
    /// </summary>
    private static DecodeTick Tick(string message, int snr = -10, int df = 1200, uint timeMs = 45_000) =>
        new() { Message = message, Snr = snr, DfHz = df, TimeMs = timeMs, DxCall = Ft8Console.ExtractWorkCall(message, "") };

    [Fact]
    public void Console_work_advances_phase_forward_only_and_logs()
    {
        var c = new Ft8Console();
        // The other station's call and grid come first, then ours; the call is uppercased, the
        // grid trimmed to four characters, and the report -7 written as -07.
        c.StartWork("w9xyz", "EN37xx", "K1ABC", "FN42", -7);
        // TxIndex counts from 1 over the six messages, so 2 selects the report message.
        Assert.Equal(("grid", 2, "EN37"), (c.Phase, c.TxIndex, c.DxGrid));
        Assert.Equal(["W9XYZ K1ABC FN42", "W9XYZ K1ABC -07", "W9XYZ K1ABC R-07", "W9XYZ K1ABC RR73", "W9XYZ K1ABC 73", "CQ DX K1ABC FN42"], c.Messages);

        c.NoteDecode(Tick("K1ABC W9XYZ R-11"), "K1ABC");
        Assert.Equal(("rreport", 4), (c.Phase, c.TxIndex));         // the Tx slot moves with the phase
        c.NoteDecode(Tick("K1ABC W9XYZ -11"), "K1ABC");          // never backwards
        Assert.Equal("rreport", c.Phase);
        c.NoteDecode(Tick("K1ABC G4XYZ RR73"), "K1ABC");         // someone else
        Assert.Equal("rreport", c.Phase);
        c.NoteDecode(Tick("K1ABC W9XYZ RR73"), "K1ABC");
        Assert.Equal(("confirmed", 5), (c.Phase, c.TxIndex));
        // MarkLogged closes the QSO: the phase becomes logged and QsoStarted false.
        c.MarkLogged("W9XYZ");
        Assert.Equal("logged", c.Phase);
        Assert.False(c.QsoStarted);
    }

    [Fact]
    public void Console_cq_and_tx6_free_text()
    {
        var c = new Ft8Console();
        // The tag is uppercased into the sixth message, and TxIndex 6 selects it.
        c.StartCq("K1ABC", "FN42", "pota");
        Assert.Equal(("cq", 6, "CQ POTA K1ABC FN42"), (c.Phase, c.TxIndex, c.Messages[5]));
        // Free text is uppercased and cut to 13 characters: HELLO THERE M.
        c.ApplyTx6("hello there my friend", "K1ABC", "FN42");
        Assert.Equal("HELLO THERE M", c.Messages[5]);
        // A CQ typed as free text resets the activity to NONE and becomes the sixth message as
        // typed.
        c.ApplyTx6("CQ K1ABC FN42", "K1ABC", "FN42");
        Assert.Equal(("NONE", "CQ K1ABC FN42"), (c.Activity, c.Messages[5]));
        Assert.Equal("CQ SO K1ABCD", Ft8Console.BuildCqFreeText("K1ABCD", "SOTA"));
        Assert.Equal("VP2E/K1ABC/P", Ft8Console.BuildCqFreeText("VP2E/K1ABC/P", Ft8Console.NoCqTag));   // too long for CQ: the call alone
    }

    [Fact]
    public void Console_syncs_the_tx_slot_from_the_radio_status()
    {
        var c = new Ft8Console();
        // Returns true when the console changed; an R-report queued on the radio sets TxIndex 3
        // and phase report.
        var changed = c.SyncFromRadio(new RadioStatus { DxCall = "W9XYZ", TxMessage = "W9XYZ K1ABC R-07", Report = "-07", TxEnabled = true },
            "K1ABC", "FN42", "DX");
        Assert.True(changed);
        Assert.Equal(("W9XYZ", 3, "report"), (c.DxCall, c.TxIndex, c.Phase));

        // Nothing on the air and no QSO under way: a DX call alone does not start one.
        var idle = new Ft8Console();
        idle.SyncFromRadio(new RadioStatus { DxCall = "W9XYZ" }, "K1ABC", "FN42", "DX");
        Assert.Equal(("", "idle"), (idle.DxCall, idle.Phase));
        idle.SyncFromRadio(new RadioStatus { TxMessage = "CQ K1ABC FN42", TxEnabled = true }, "K1ABC", "FN42", "DX");
        Assert.Equal(("cq", "CQ K1ABC FN42"), (idle.Phase, idle.Messages[5]));
        // Calling CQ while the radio already has a directed R-report queued: the slot is the message's.
        idle.SyncFromRadio(new RadioStatus { DxCall = "W9XYZ", TxMessage = "W9XYZ K1ABC R-07", Report = "-07", TxEnabled = true }, "K1ABC", "FN42", "DX");
        Assert.Equal((3, "report"), (idle.TxIndex, idle.Phase));
    }

    [Fact]
    public void Call_rules_read_real_calls_through_hashes_and_modifiers()
    {
        Assert.True(Callsign.IsReal("K1ABC"));
        Assert.True(Callsign.IsReal("<EA8/K1ABC>"));
        Assert.True(Callsign.IsReal("3DA0RU"));
        Assert.False(Callsign.IsReal("FN42"));
        Assert.False(Callsign.IsReal("RR73"));
        Assert.False(Callsign.IsReal("TEST"));
        Assert.True(Ft8Console.SameCall("K1ABC/P", "<K1ABC>"));
        Assert.False(Ft8Console.IsShownDecode("TNX 73 GL"));
        Assert.Equal("W9XYZ", Ft8Console.ExtractWorkCall("CQ POTA W9XYZ EN37", "K1ABC"));
    }

    [Fact]
    public void Sequencer_runs_a_qso_from_our_cq_to_the_logged_draft()
    {
        // TxEven puts our transmissions in even slots, so callers are heard in odd ones.
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42", TxEven = true });
        seq.StartCq();
        Assert.Equal("CQ DX K1ABC FN42", seq.CurrentMessage);
        Assert.True(seq.WouldTransmit(Ft8PeriodKind.Even));

        // Answering a caller arms transmit and puts their SNR, -14, into our report.
        var plan = seq.OnDecode(Tick("K1ABC W9XYZ EN37", snr: -14), Ft8PeriodKind.Odd);
        Assert.True(plan.ArmTx);
        seq.OnDecode(Tick("K1ABC G4ABC IO91", snr: -5), Ft8PeriodKind.Odd);     // a second caller waits
        Assert.Equal(("W9XYZ K1ABC -14", "W9XYZ", "EN37"), (seq.CurrentMessage, seq.DxCall, seq.DxGrid));
        Assert.Equal(Ft8PeriodKind.Even, seq.TxPeriod);

        // A slot start sends the current message; their R-09 is then stored as the report
        // received, and our message becomes RR73.
        seq.OnSlotStart(Ft8PeriodKind.Even);
        seq.OnDecode(Tick("K1ABC W9XYZ R-09", snr: -14), Ft8PeriodKind.Odd);
        Assert.Equal(("W9XYZ K1ABC RR73", "-09"), (seq.CurrentMessage, seq.ReportRcvd));
        seq.OnSlotStart(Ft8PeriodKind.Even);                        // RR73 goes out
        seq.OnDecode(Tick("K1ABC W9XYZ 73", snr: -14), Ft8PeriodKind.Odd);    // their 73 before ours: we send 73
        Assert.Equal("W9XYZ K1ABC 73", seq.CurrentMessage);
        // No draft yet: the closing exchange has not been sent.
        Assert.Empty(seq.TakeLoggables());
        seq.OnSlotStart(Ft8PeriodKind.Even);
        // NoteTxCompleted returns true for the 73 just sent.
        Assert.True(seq.NoteTxCompleted());

        // radiated:true releases the single draft with both reports; a later take finds nothing.
        var draft = Assert.Single(seq.TakeLoggables(radiated: true));
        Assert.Equal(("W9XYZ", "EN37", "-14", "-09"), (draft.DxCall, draft.DxGrid, draft.ReportSent, draft.ReportRcvd));
        Assert.Empty(seq.TakeLoggables(leaving: true));

        // The waiting caller, still calling, is worked next; leaving after our 73 still logs it.
        seq.OnDecode(Tick("K1ABC G4ABC IO91", snr: -5), Ft8PeriodKind.Odd);
        seq.OnSlotStart(Ft8PeriodKind.Odd);
        seq.OnSlotStart(Ft8PeriodKind.Even);
        Assert.Equal(("G4ABC", "G4ABC K1ABC -05"), (seq.DxCall, seq.CurrentMessage));
        seq.OnDecode(Tick("K1ABC G4ABC RR73"), Ft8PeriodKind.Odd);
        seq.OnSlotStart(Ft8PeriodKind.Even);
        // An empty DX call leaves the QSO, and the draft is still returned without radiated.
        seq.SetDx("");
        Assert.Equal("G4ABC", Assert.Single(seq.TakeLoggables()).DxCall);
    }

    [Fact]
    public void Sequencer_answers_a_cq_in_the_other_period_and_gives_up_after_the_retries()
    {
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42", MaxRetries = 2, DefaultTxHz = 1500 });
        // An empty string means the reply was accepted; the caller's 1750 Hz replaces the 1500 Hz
        // default, and we answer in the even period.
        Assert.Equal("", seq.Reply(Tick("CQ W9XYZ EN37", snr: 3, df: 1750, timeMs: 15_000)));   // heard odd
        Assert.Equal(("W9XYZ K1ABC +03", Ft8PeriodKind.Even, 1750), (seq.CurrentMessage, seq.TxPeriod, seq.TxAudioHz));
        // A decode that is neither a CQ nor a call to us is refused with a non-empty reason.
        Assert.NotEqual("", seq.Reply(Tick("TNX 73")));

        seq.OnSlotStart(Ft8PeriodKind.Even);
        seq.OnSlotStart(Ft8PeriodKind.Even);
        // With MaxRetries 2, the third even slot start without an answer halts transmit.
        var plan = seq.OnSlotStart(Ft8PeriodKind.Even);
        Assert.True(plan.HaltTx);
        Assert.Equal(("retries", false), (seq.HaltReason, seq.TxEnabled));
        Assert.Empty(seq.TakeLoggables(leaving: true));               // no close was sent: nothing to log
    }

    [Fact]
    public void Hound_calls_the_fox_on_odd_above_1000_hz_and_logs_on_the_fox_rr73()
    {
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42", OpMode = Ft8OpMode.Hound, DefaultTxHz = 400 });
        // A Hound cannot enable transmit without a DX call.
        Assert.Equal("hound-need-dx", seq.TryEnableTx(true));
        Assert.True(seq.TxAudioHz > Ft8Expedition.SplitHz);          // hunting: the Hound call frequency
        seq.Reply(Tick("CQ VK0EK QE37", df: 400));
        Assert.Equal((true, Ft8PeriodKind.Odd, 400), (seq.TxEnabled, seq.TxPeriod, seq.TxAudioHz));   // QSY to the Fox's stream
        Assert.False(seq.WouldTransmit(Ft8PeriodKind.Even));

        // Our reply reports the Fox at the tick's default -10 as R-10.
        seq.OnDecode(Tick("K1ABC VK0EK -05", df: 400), Ft8PeriodKind.Even);
        Assert.Equal("VK0EK K1ABC R-10", seq.CurrentMessage);
        // The Fox's combined message carries our RR73, so the QSO ends, DX clears and the
        // sequencer returns to hunting.
        seq.OnDecode(Tick("K1ABC RR73; W9XYZ <VK0EK> -08", df: 400), Ft8PeriodKind.Even);
        Assert.Equal(("", "hound-hunting"), (seq.DxCall, seq.HaltReason));
        Assert.Equal("VK0EK", Assert.Single(seq.TakeLoggables()).DxCall);
        // SpecialOp 1 marks the Hound role in the radio status.
        Assert.Equal(1, seq.ToRadioStatus().SpecialOp);
    }

    [Fact]
    public void Fox_sends_below_1000_hz_on_even_and_hands_rr73_to_the_next_caller()
    {
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "VK0EK", MyGrid = "QE37", OpMode = Ft8OpMode.Fox, TxEven = false });
        // The Fox ignores both the 1500 Hz request and the odd setting: it sends in the even
        // period at FoxBaseHz.
        seq.SetTxHz(1500);
        seq.StartCq();
        Assert.Equal((Ft8PeriodKind.Even, Ft8Expedition.FoxBaseHz), (seq.TxPeriod, seq.TxAudioHz));

        seq.OnDecode(Tick("VK0EK W9XYZ EN37", snr: -12), Ft8PeriodKind.Odd);
        Assert.Equal("W9XYZ VK0EK -12", seq.CurrentMessage);
        seq.OnDecode(Tick("VK0EK K1ABC FN42", snr: -6), Ft8PeriodKind.Odd);   // queued behind W9XYZ
        Assert.Equal("W9XYZ", seq.DxCall);
        seq.OnDecode(Tick("VK0EK W9XYZ R-03"), Ft8PeriodKind.Odd);
        // Their R-03 is answered with RR73, combined with the -06 report for the next queued
        // caller.
        Assert.Equal("W9XYZ RR73; K1ABC -06", seq.CurrentMessage);
        Assert.Equal(2, seq.ToRadioStatus().SpecialOp);
        foreach (var mode in new[] { "FT8", "FT4" })   // the hand-off goes on the air as one message
        {
            // The combined message is mixed at -5 dB in each mode, and it must decode as one
            // message with the same text.
            var pcm = ModemTests.Mix(mode, DigiModes.Resolve(mode).Spec.SlotSamples, -5, 1, (seq.CurrentMessage, seq.TxAudioHz));
            Assert.Equal(seq.CurrentMessage, Assert.Single(ModemTests.Dsp(mode).DecodeSlot(pcm, 0)).Message);
        }
    }

    [Fact]
    public void Fox_roster_gives_a_new_stream_a_free_frequency_after_eviction_and_removal()
    {
        var roster = new Ft8FoxRoster();
        foreach (var call in new[] { "W1AA", "W2BB", "W3CC", "W4DD", "W5EE", "W6FF", "W7GG" })
            roster.Assign(call, 0, -10);
        roster.Remove("W5EE");
        roster.Assign("W8HH", 0, -10);
        // After seven assignments, one removal and a new call, the streams use five distinct audio
        // frequencies.
        Assert.Equal(5, roster.Streams.Select(s => s.AudioHz).Distinct().Count());
    }

    /// <summary>Receive audio of a slot-aligned signal repeated in every slot, read as the wall clock plays it.</summary>
    private sealed class SlotAudio(short[] wave, int slotSamples) : IFt8AudioIo
    {
        /// <summary>
        /// Next sample to hand out, counted in 12 kHz samples since UTC midnight; -1 until the
        /// first Read.
        /// </summary>
        private long _at = -1;
        public readonly List<short> Sent = [];
        public int SampleRate => 12_000;
        public string Hint => "";
        public bool TryStart(out string error) { error = ""; return true; }
        public void Stop() { }
        public void CancelTx() { }
        /// <summary>
        /// Sent is locked so that writes and reads from different threads do not interleave.
        /// </summary>
        public void Write(ReadOnlySpan<short> pcm12k) { lock (Sent) Sent.AddRange(pcm12k.ToArray()); }

        public int Read(Span<short> dest, CancellationToken ct)
        {
            // Milliseconds since UTC midnight times 12 give the current sample number at 12 kHz.
            var now = (long)DateTimeOffset.UtcNow.TimeOfDay.TotalMilliseconds * 12;
            // The first read starts one buffer behind now, so it fills the whole buffer at once.
            if (_at < 0) _at = now - dest.Length;
            // Only samples the clock has reached are returned, capped at the buffer length; a read
            // that comes too soon returns 0.
            var n = (int)Math.Clamp(now - _at, 0, dest.Length);
            for (var i = 0; i < n; i++, _at++)
            {
                // Position within the slot: the wave plays from each slot boundary, silence fills
                // the rest, and dividing by 20 lowers its level.
                var k = (int)(_at % slotSamples);
                dest[i] = k < wave.Length ? (short)(wave[k] / 20) : (short)0;
            }
            return n;
        }
    }

    [Fact]
    public async Task Host_decodes_ft4_off_the_air_and_answers_in_ft8_and_the_hound_role()
    {
        var ft4 = Ft8Waveform.TrySynthesize("CQ W9XYZ EN37", 1000, "FT4")!;
        var audio = new SlotAudio(ft4, Ft8Frames.Ft4SlotSamples);
        var table = new List<DecodeTick>();
        // The host reads SlotAudio, decodes into table and raises DecodeReady; the using disposes
        // it when the test ends.
        using var host = new NativeFt8Host(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42" }, table, audio);
        // RunContinuationsAsynchronously keeps the awaiting test from running inside the host's
        // event on its decode thread.
        var heard = new TaskCompletionSource<DecodeTick>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.DecodeReady += t => heard.TrySetResult(t);
        host.SetMode("FT4");
        host.ApplyDecodeLimits(1, 200, 3000);
        host.Start();
        // TrPeriod reads 7 in FT4 and 15 after the switch to FT8.
        Assert.Equal((7u, "FT4"), (host.ToRadioStatus(0, "").TrPeriod, host.Mode));

        // Waits at most 25 s for the first FT4 decode played against the live clock.
        var tick = await heard.Task.WaitAsync(TimeSpan.FromSeconds(25));
        Assert.Equal(("CQ W9XYZ EN37", "+", "W9XYZ"), (tick.Message.Trim(), tick.Mode, tick.DxCall));
        // An empty result means Work accepted the decode; the reply carries the decoded SNR as
        // FormatSnr writes it.
        Assert.Equal("", host.Work(tick));
        Assert.Equal("W9XYZ K1ABC " + Ft8Console.FormatSnr(tick.Snr), host.Sequencer.CurrentMessage);

        host.SetMode("FT8");
        Assert.Equal(15u, host.ToRadioStatus(0, "").TrPeriod);
        // In Hound mode the status shows TxFirst false, SpecialOp 1 and a transmit offset above
        // SplitHz, and it echoes the dial and mode passed in.
        host.SetOpMode(Ft8OpMode.Hound);
        var status = host.ToRadioStatus(144_174_000, "USB");
        Assert.Equal((false, (byte)1, "FT8", 144_174_000UL), (status.TxFirst, status.SpecialOp, status.TxMode, status.DialFrequencyHz));
        Assert.True(status.TxDf > Ft8Expedition.SplitHz);
    }
}
