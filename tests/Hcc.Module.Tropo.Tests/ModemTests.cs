/*
 * Checks the FT8, FT4 and Q65 signal path end to end. Mix synthesizes messages with Ft8Waveform,
 * sums them and adds seeded Gaussian noise. Dsp builds a decoder set up for one mode, so each test
 * can feed known audio to DecodeSlot and check text, frequency, SNR and timing. The Q65 averaging
 * test relies on the decoder keeping state between DecodeSlot calls. The pipeline test sends a
 * capture through NativeFt8Pipeline, which fills a shared table and raises DecodeReady, and then
 * merges the same hits again.
 */
using HamCommandCenter.Core;

namespace Hcc.Module.Tropo.Tests;

/// <summary>
/// The native stand-ins through the engine's own code: <see cref="Ft8Waveform"/> to audio,
/// <see cref="HccFt8Dsp"/> and <see cref="NativeFt8Pipeline"/> back.
/// </summary>
public class ModemTests
{
    /// <summary>Messages synthesized at their offsets, scaled down and mixed into Gaussian noise at <paramref name="snrDb"/> (2500 Hz).</summary>
    internal static short[] Mix(string mode, int samples, double snrDb, int seed, params (string Msg, int Hz)[] signals)
    {
        // Peak level of each signal and the reference for snrDb: a wave sample is scaled by
        // amplitude/16000, so a wave value of 16000 becomes 800.
        const double amplitude = 800;
        var acc = new double[samples];
        foreach (var (msg, hz) in signals)
        {
            var wave = Ft8Waveform.TrySynthesize(msg, hz, mode)!;
            // Summed in double so overlapping messages cannot overflow before the final clamp; a
            // wave longer than the buffer is cut at samples, and a shorter one leaves silence
            // after it.
            for (var i = 0; i < wave.Length && i < samples; i++) acc[i] += wave[i] * amplitude / 16000;
        }
        // Signal power amplitude²/2 divided by the SNR ratio, then by 2500/6000, because white
        // noise at 12 kHz spans 0–6000 Hz while the SNR is quoted in 2500 Hz. At −10 dB: 320000 /
        // 0.1 / 0.4167 ≈ 7.68e6, so sigma ≈ 2771.
        var sigma = Math.Sqrt(amplitude * amplitude / 2 / Math.Pow(10, snrDb / 10) / (2500.0 / 6000));
        // Seeded, so each run draws the same noise and the SNR bounds the callers assert stay
        // repeatable.
        var rnd = new Random(seed);
        var pcm = new short[samples];
        for (var i = 0; i < samples; i++)
        {
            // Box–Muller gives one standard normal value from two uniform draws; 1 − NextDouble
            // lies in (0, 1], so the logarithm never sees zero.
            var g = Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
            // Clamped before the cast, because a plain cast to short would wrap loud peaks to the
            // opposite sign.
            pcm[i] = (short)Math.Clamp(acc[i] + sigma * g, short.MinValue, short.MaxValue);
        }
        return pcm;
    }

    /// <summary>
    /// Returns a new decoder on every call, so averaged state never carries between tests; the
    /// mode's implementation configures it from the resolved spec before SetLimits is applied.
    /// </summary>
    internal static HccFt8Dsp Dsp(string mode)
    {
        var dsp = new HccFt8Dsp();
        var (impl, spec) = DigiModes.Resolve(mode);
        impl.ApplyDecoder(dsp, spec);
        dsp.SetLimits(200, 3000);
        return dsp;
    }

    [Theory]
    [InlineData("Q65-30A", 3.33)]
    [InlineData("FT8", 6.25)]
    [InlineData("FT4", 20.83)]
    public void Two_signals_in_noise_decode_with_text_frequency_and_snr(string mode, double spacingHz)
    {
        var spec = DigiModes.Resolve(mode).Spec;
        // Both messages go in at −10 dB with seed 7 over exactly one slot; the asserts below allow
        // the decoded SNR ±4 dB and the frequency one tone spacing from the InlineData either
        // side.
        var pcm = Mix(mode, spec.SlotSamples, -10, 7, ("CQ K1ABC FN42", 1200), ("K1ABC W9XYZ -12", 1900));

        var hits = Dsp(mode).DecodeSlot(pcm, 0);

        Assert.Equal(2, hits.Count);
        var cq = Assert.Single(hits, h => h.Message == "CQ K1ABC FN42");
        var report = Assert.Single(hits, h => h.Message == "K1ABC W9XYZ -12");
        Assert.InRange(cq.FreqHz, 1200 - spacingHz, 1200 + spacingHz);
        Assert.InRange(report.FreqHz, 1900 - spacingHz, 1900 + spacingHz);
        Assert.All(hits, h => Assert.InRange(h.Snr, -14, -6));
        Assert.All(hits, h => Assert.InRange(h.Dt, -0.5f, 0.5f));

        // FT8/FT4 signals that start on the boundary of a capture that begins 0.1 s late.
        if (mode != "Q65-30A")
            Assert.Equal(2, Dsp(mode).DecodeSlot(pcm[1200..], 0).Count);
    }

    [Fact]
    public void Noise_alone_decodes_nothing()
    {
        foreach (var mode in new[] { "Q65-30A", "FT8", "FT4" })
        {
            var pcm = Mix(mode, DigiModes.Resolve(mode).Spec.SlotSamples, 0, 11, ("CQ K1ABC FN42", 1200));
            Array.Clear(pcm);
            // With no signals at −30 dB, sigma is about 27700, so the buffer is loud noise, much
            // of it clamped at the short limits; any hit would be a false decode.
            var noise = Mix(mode, pcm.Length, -30, 13);
            Assert.Empty(Dsp(mode).DecodeSlot(noise, 0));
        }
    }

    [Fact]
    public void A_text_that_cannot_be_packed_gives_no_wave_and_one_that_can_has_the_mode_length()
    {
        // The ?? [] turns a null result into an empty array, so Assert.Empty passes for either
        // null or an empty wave.
        Assert.Empty(Ft8Waveform.TrySynthesize("CQ K1ABC FN42 AND A LOT MORE", 1000, "Q65-30A") ?? []);
        // A packable text must yield exactly the mode's wave length: Q65-30A here, and FT8 and FT4
        // below, including a portable suffix and a CQ tag.
        Assert.Equal(new Q65Mode(30, 'A').WaveSamples, Ft8Waveform.TrySynthesize("TNX 73 GL", 1000, "Q65-30A")!.Length);
        Assert.Equal(Ft8Frames.WaveformSamples, Ft8Waveform.TrySynthesize("K1ABC/P W9XYZ", 1000, "FT8")!.Length);
        Assert.Equal(Ft8Frames.Ft4WaveformSamples, Ft8Waveform.TrySynthesize("CQ POTA K1ABC FN42", 1000, "FT4")!.Length);
    }

    [Fact]
    public void Q65_averaging_counts_the_slots_it_summed_and_clears()
    {
        // 360 000 samples are 30 s at 12 kHz.
        var pcm = Mix("Q65-30A", 360_000, -12, 5, ("CQ K1ABC FN42", 1500));
        var dsp = Dsp("Q65-30A");
        dsp.SetQ65Average(true);

        // The same decoder is reused, so each DecodeSlot adds the slot to its running average: a
        // count of 1, then 2.
        Assert.Equal(1, Assert.Single(dsp.DecodeSlot(pcm, 0)).Q65Avg);
        Assert.Equal(2, Assert.Single(dsp.DecodeSlot(pcm, 0)).Q65Avg);
        dsp.ClearQ65Average();
        // After ClearQ65Average the count starts again at 1.
        Assert.Equal(1, Assert.Single(dsp.DecodeSlot(pcm, 0)).Q65Avg);
        dsp.SetQ65Average(false);
        // With averaging off the hit reports 1, although the call before had summed a slot.
        Assert.Equal(1, Assert.Single(dsp.DecodeSlot(pcm, 0)).Q65Avg);
    }

    [Fact]
    public void The_pipeline_lists_a_q65_slot_and_merges_a_contest_pass_once()
    {
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "W9XYZ", MyGrid = "EN37" });
        seq.SetMode("Q65-30A");
        var table = new List<DecodeTick>();
        var dsp = Dsp("Q65-30A");
        // The sequencer, the decoder and the table are shared with the pipeline; decoded rows are
        // appended to table and also raised through DecodeReady.
        var pipe = new NativeFt8Pipeline(seq, dsp, table);
        var heard = new List<DecodeTick>();
        pipe.DecodeReady += heard.Add;
        var start = new DateTimeOffset(2026, 12, 10, 12, 0, 30, TimeSpan.Zero);
        var pcm = Mix("Q65-30A", 360_000, -10, 3, ("CQ K1ABC FN42", 1200), ("K1ABC W9XYZ -12", 1900));

        var ticks = pipe.OnDeepDecode(new Ft8SlotCapture
        {
            SlotStart = start, Period = Ft8PeriodKind.Odd, Pcm12k = pcm, Samples = pcm.Length, Deep = true, Mode = "Q65-30A",
        });

        Assert.Equal(2, ticks.Count);
        Assert.Equal(2, table.Count);
        Assert.Equal(2, heard.Count);
        var cq = Assert.Single(table, t => t.Message.Trim() == "CQ K1ABC FN42");
        // For this Q65 row the Mode column holds ':', the call and grid come from the CQ text, and
        // Q65Avg is 1 for a single slot.
        Assert.Equal((":", "K1ABC", "FN42", 1), (cq.Mode, cq.DxCall, cq.Grid, cq.Q65Avg));
        // The row time is the slot start, not the time the decode ran.
        Assert.Equal(new TimeOnly(12, 0, 30), cq.Time);

        // The same slot's hits again: confirmations, nothing new engaged; a new slot engages both.
        var hits = dsp.DecodeSlot(pcm, 0);
        // The same hits merged at the same slot start count 0; one minute later they count 2, and
        // table grows from 2 to 4 rows.
        Assert.Equal(0, pipe.MergeContest(hits, start, Ft8PeriodKind.Odd));
        Assert.Equal(2, pipe.MergeContest(hits, start.AddSeconds(60), Ft8PeriodKind.Odd));
        Assert.Equal(4, table.Count);
    }
}
