/*
 * Runs one end-to-end test of the page. A helper writes 12 kHz mono 16-bit PCM as a WAV file, and
 * the page is opened on that file as its received audio. The test polls snapshots until the CQ
 * decode appears, then works it and waits for PTT to key and then release. Finally it reads back
 * the TX WAV and checks that the answer sits in an odd 15-second period and decodes to the same
 * text.
 */
using System.Buffers.Binary;
using HamCommandCenter.Core;

namespace Hcc.Module.Tropo.Tests;

/// <summary>The page's whole receive-and-answer path on real time: RX audio, decode, work, PTT, TX audio.</summary>
public class ReceiveTests
{
    private static void WriteWav(string path, short[] pcm12k)
    {
        // A 44-byte header followed by two bytes per sample.
        var b = new byte[44 + pcm12k.Length * 2];
        "RIFF"u8.CopyTo(b);
        // The RIFF size counts every byte after the first eight.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), b.Length - 8);
        "WAVEfmt "u8.CopyTo(b.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(22), 1);
        // 12,000 Hz sample rate; the byte rate of 24,000 below is 12,000 × 2 bytes per sample.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(24), 12_000);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(28), 24_000);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(34), 16);
        "data"u8.CopyTo(b.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(40), pcm12k.Length * 2);
        for (var i = 0; i < pcm12k.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(44 + i * 2), pcm12k[i]);
        File.WriteAllBytes(path, b);
    }

    [Fact]
    public async Task A_q65_cq_on_the_air_is_listed_answered_in_the_other_period_and_sent()
    {
        // K1ABC calls CQ in Q65-15A in both even periods of every minute (:00 and :30).
        var dir = Directory.CreateTempSubdirectory("tropo-rx").FullName;
        var cq = Ft8Waveform.TrySynthesize("CQ K1ABC FN42", 1200, "Q65-15A")!;
        // One minute of silence is 720,000 samples at 12 kHz.
        var minute = new short[60 * 12_000];
        cq.CopyTo(minute, 0);
        // 30 s into the minute is the start of the second even period.
        cq.CopyTo(minute, 30 * 12_000);
        WriteWav(Path.Combine(dir, "rx.wav"), minute);
        var txPath = Path.Combine(dir, "tx.wav");
        var page = await Page.OpenAsync(Path.Combine(dir, "rx.wav"), txPath, "Q65-15A");

        string? id = null;
        // Polls for up to 150 × 500 ms = 75 s, so at least one full minute of audio is covered.
        for (var i = 0; i < 150 && id is null; i++)
        {
            await Task.Delay(500);
            id = page.Snap().GetProperty("decodes").EnumerateArray()
                .Where(d => d.GetProperty("message").GetString() == "CQ K1ABC FN42")
                .Select(d => d.GetProperty("id").GetString()).FirstOrDefault();
        }
        Assert.NotNull(id);
        // Row 0 is taken as the CQ, since that is the only signal on the air.
        var row = page.Snap().GetProperty("decodes")[0];
        Assert.Equal(("K1ABC", "FN42", 1200, true), (row.GetProperty("call").GetString(), row.GetProperty("grid").GetString(),
            row.GetProperty("df").GetInt32(), row.GetProperty("looksCq").GetBoolean()));
        Assert.Contains(page.Station.Spots.Heard, h => h.Call == "K1ABC" && h.FreqHz == 144_181_200);
        Assert.Contains(page.Station.Map.Shown, p => p.Label == "K1ABC");
        Assert.Equal(16, page.Snap().GetProperty("waterfall").GetProperty("levels").GetArrayLength());   // AF lines of the RX audio

        Assert.True((await page.Op($$"""{"op":"work","id":"{{id}}"}""")).Success);
        var snap = page.Snap();
        var answer = snap.GetProperty("txMessage").GetString()!;
        Assert.StartsWith("K1ABC W9XYZ +", answer);   // our report of a clean signal
        Assert.False(snap.GetProperty("firstTx").GetBoolean());
        // Waits up to 80 × 250 ms = 20 s for the first keying, then the same again for PTT
        // release.
        for (var i = 0; i < 80 && page.Ptt.Keyings == 0; i++) await Task.Delay(250);
        Assert.Equal(1, page.Ptt.Keyings);
        for (var i = 0; i < 80 && page.Ptt.Owner is not null; i++) await Task.Delay(250);
        Assert.Null(page.Ptt.Owner);

        await page.Op("""{"op":"clear"}""");
        Assert.Equal(0, page.Snap().GetProperty("decodes").GetArrayLength());
        await page.DisposeAsync();

        // The TX file holds the answer at its air time: an odd period, decoding to the answer.
        var bytes = File.ReadAllBytes(txPath);
        // Skips a 44-byte header, assuming the TX file uses the same layout as WriteWav.
        var tx = new short[(bytes.Length - 44) / 2];
        for (var i = 0; i < tx.Length; i++) tx[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(44 + i * 2));
        var first = Array.FindIndex(tx, s => s != 0);
        // 180,000 samples is 15 s, so this rounds the first non-zero sample down to its period
        // start. For example, 190,000 gives 180,000, which is period 1 and therefore odd.
        var slot = first / 180_000 * 180_000;
        Assert.Equal(1, slot / 180_000 % 2);
        var audio = new short[180_000];
        // Math.Min stops the copy at the end of the file if it ends before the period does.
        Array.Copy(tx, slot, audio, 0, Math.Min(audio.Length, tx.Length - slot));
        var hits = ModemTests.Dsp("Q65-15A").DecodeSlot(audio, 0);
        Assert.True(hits.Count == 1, "TX audio in " + txPath);
        var hit = hits[0];
        Assert.Equal(answer, hit.Message);
        // Allows ±5 Hz around the 1200 Hz tone offset of the CQ that was answered.
        Assert.InRange(hit.FreqHz, 1195, 1205);
    }
}
