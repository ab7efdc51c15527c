/*
 * Estimates a decode's SNR in whole dB from 16-bit PCM audio. FromPcm places up to four
 * 2048-sample windows between the decode's time offset and 12.64 s into the buffer. WindowDb
 * compares Goertzel power at the decode frequency with the median power of probe frequencies from
 * 300 to 2500 Hz. The ratio is scaled to the 2500 Hz reference bandwidth, the window values are
 * averaged, and the result is clamped to [-24, 49]. When there is too little audio or noise the
 * code returns -21 dB.
 */
using System;

namespace HamCommandCenter.Core
{
    /// <summary>
    /// FT8-style SNR (dB) for a decode: ratio of tone power at dt/freq to noise scaled to 2500 Hz.
    /// WSJT reports ~[-24 .. +49] dB. Uses Goertzel over up to four windows and the median noise probe.
    /// </summary>
    public static class Ft8Snr
    {
        /// <summary>JT reference bandwidth for SNR (Hz).</summary>
        public const double RefBwHz = 2500;
        public const int MinDb = -24;
        public const int MaxDb = 49;

        public static int FromPcm(ReadOnlySpan<short> pcm, int sampleRate, float freqHz, float dtSec)
        {
            if (pcm.Length < 512 || sampleRate < 1000)
                return -21;

            // Values out of the range are pulled into 100..3100 Hz before any window is placed.
            freqHz = Math.Clamp(freqHz, 100f, 3100f);

            int seg = 2048;
            int start = (int)Math.Round(dtSec * sampleRate);
            if (start < 0) start = 0;
            int end = Math.Min(pcm.Length, (int)(12.64 * sampleRate));
            // When the decode offset leaves less than 512 samples before the 12.64 s limit, start
            // moves back so that a full 2048-sample window ends at that limit.
            if (start > end - 512)
                start = Math.Max(0, end - seg);
            int take = Math.Min(seg, end - start);
            // If audio still runs out, which happens with very short buffers, the window falls
            // back to the start of the buffer.
            if (take < 512)
            {
                start = 0;
                take = Math.Min(seg, pcm.Length);
            }
            if (take < 512)
                return -21;

            int nWin = Math.Min(4, Math.Max(1, (end - start) / take));
            // With 12 kHz audio, dt 0.5 s and a 15 s buffer: start = 6 000, end = 151 680, nWin =
            // 4, step = (145 680 - 2 048) / 3 = 47 877, giving windows at 6 000, 53 877, 101 754
            // and 149 631, the last ending just before end.
            var step = nWin <= 1 ? 0 : Math.Max(0, (end - start - take) / (nWin - 1));
            double sum = 0;
            int n = 0;
            for (int w = 0; w < nWin; w++)
            {
                int off = start + w * step;
                // Guards the fallback case, where end minus start can exceed the real buffer
                // length.
                if (off + take > pcm.Length) break;
                sum += WindowDb(pcm.Slice(off, take), sampleRate, freqHz);
                n++;
            }

            if (n == 0)
                return -21;

            double db = sum / n;
            return (int)Math.Clamp(Math.Round(db), MinDb, MaxDb);
        }

        private static double WindowDb(ReadOnlySpan<short> pcm, int sampleRate, double freqHz)
        {
            double tone = TonePower(pcm, sampleRate, freqHz);
            var noise = new List<double>(24);
            // The probes run 300, 390, …, 2460 Hz, 25 frequencies in all.
            for (double f = 300; f <= RefBwHz; f += 90)
            {
                // Probes within 80 Hz of the signal are skipped so the tone is not counted as
                // noise; with 90 Hz spacing at most two are dropped.
                if (Math.Abs(f - freqHz) < 80) continue;
                noise.Add(TonePower(pcm, sampleRate, f));
            }

            if (noise.Count < 4 || tone <= 1e-20)
                return -21;

            noise.Sort();
            // For an even count this takes the upper of the two middle values.
            double noiseMedian = noise[noise.Count / 2];
            if (noiseMedian <= 1e-20) noiseMedian = 1e-20;
            double binHz = (double)sampleRate / pcm.Length;
            // Converts the Goertzel bin width to the 2500 Hz reference: 12 000 / 2048 ≈ 5.86 Hz
            // gives 10·log10(2500 / 5.86) ≈ 26.3 dB; the 3 Hz floor caps the factor at about 29.2
            // dB.
            double refFactor = 10 * Math.Log10(RefBwHz / Math.Max(3.0, binHz));
            double db = 10 * Math.Log10(tone / noiseMedian) - refFactor;
            return db;
        }

        /// <summary>Hann-windowed Goertzel tone power (unnormalized energy).</summary>
        private static double TonePower(ReadOnlySpan<short> pcm, int sampleRate, double freq)
        {
            int n = pcm.Length;
            double w = 2.0 * Math.PI * freq / sampleRate;
            double coeff = 2 * Math.Cos(w);
            double s1 = 0, s2 = 0;
            int N = Math.Max(1, n - 1);
            for (int i = 0; i < n; i++)
            {
                // The Hann weight is applied to each sample as it enters the recurrence; N = n - 1
                // makes the weight zero at both ends, and Math.Max keeps a one-sample window from
                // dividing by zero.
                double win = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N);
                double x = (pcm[i] / 32768.0) * win + coeff * s1 - s2;
                s2 = s1;
                s1 = x;
            }

            // The squared Goertzel magnitude at freq, with samples scaled to ±1; only ratios of
            // these values are used, so no further normalisation is needed.
            double re = s1 * s1 + s2 * s2 - coeff * s1 * s2;
            return re;
        }
    }
}
