namespace HamCommandCenter.Core;

/// <summary>The engine's audio rates: decoders and transmit audio run at 12 kHz; a 48 kHz codec is decimated by 4.</summary>
public static class Ft8Protocol
{
    public const int SampleRate = 12_000;
    /// <summary>
    /// 48,000 / 4 = 12,000, so one output sample is produced per four codec samples.
    /// </summary>
    public const int Decimation = 4;
}

/// <summary>Sample-rate conversion of the codec's receive audio.</summary>
public static class Ft8Pcm
{
    // Windowed-sinc low-pass at 5 kHz for 48 kHz input: everything above the 6 kHz
    // Nyquist of the 12 kHz output is cut before every fourth sample is kept.
    private static readonly double[] Taps = MakeTaps(31, 5_000.0 / 48_000.0);

    /// <summary>
    /// Hamming-windowed sinc normalised to a DC gain of 1, so the audio level is kept. The cutoff
    /// is a fraction of the input rate (5,000 / 48,000 ≈ 0.104).
    /// </summary>
    private static double[] MakeTaps(int count, double cutoff)
    {
        var taps = new double[count];
        var mid = count / 2;
        var sum = 0.0;
        for (var i = 0; i < count; i++)
        {
            var x = i - mid;
            // At x = 0 the sinc takes its limit value, 2·cutoff.
            var sinc = x == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * x) / (Math.PI * x);
            taps[i] = sinc * (0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (count - 1)));
            sum += taps[i];
        }
        for (var i = 0; i < count; i++) taps[i] /= sum;
        return taps;
    }

    /// <summary>48 kHz → 12 kHz with a low-pass; returns the samples written (at most <c>src.Length / 4</c>).</summary>
    public static int Decimate4(ReadOnlySpan<short> pcm48, Span<short> dest12k)
    {
        var n = Math.Min(dest12k.Length, pcm48.Length / Ft8Protocol.Decimation);
        var mid = Taps.Length / 2;
        for (var o = 0; o < n; o++)
        {
            var centre = o * Ft8Protocol.Decimation;
            var acc = 0.0;
            for (var k = 0; k < Taps.Length; k++)
                acc += Taps[k] * pcm48[Math.Clamp(centre + k - mid, 0, pcm48.Length - 1)];
            // Saturates instead of wrapping on overflow.
            dest12k[o] = (short)Math.Clamp(Math.Round(acc), short.MinValue, short.MaxValue);
        }
        return n;
    }
}

/// <summary>The transmit drive level (0–100) and what it does to the transmit audio.</summary>
public static class Ft8AudioLevel
{
    public static int Clamp(int level) => Math.Clamp(level, 0, 100);

    /// <summary>Scales transmit audio by the level: 100 is the synthesized amplitude, 0 silence.</summary>
    public static void ApplyTxDrive(Span<short> pcm, int level)
    {
        var gain = Clamp(level) / 100.0;
        for (var i = 0; i < pcm.Length; i++)
            pcm[i] = (short)Math.Round(pcm[i] * gain);
    }
}

/// <summary>The receive spectrogram line: 800 bins over 0–5000 Hz, 0–100 after <see cref="Ft8SpectrumAgc"/>.</summary>
public static class Ft8Spectrum
{
    public const double HighHz = 5_000;

    /// <summary>Fills <paramref name="spec"/> from the newest power-of-two run of <paramref name="pcm12k"/> (Hann window, FFT).</summary>
    public static void Fill(ReadOnlySpan<short> pcm12k, int[] spec, Ft8SpectrumAgc agc)
    {
        // Uses the largest power of two that fits. Below 64 samples, or with no display bins, spec
        // is left untouched.
        var n = 1;
        while (n * 2 <= pcm12k.Length) n *= 2;
        if (n < 64 || spec.Length == 0) return;
        var src = pcm12k[^n..];
        var re = new double[n];
        var im = new double[n];
        for (var i = 0; i < n; i++)
            re[i] = src[i] / 32768.0 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)));
        Fft(re, im);

        var db = new double[spec.Length];
        // With the 4,096-sample ring, each FFT bin is ≈2.93 Hz and each of 800 display bins is
        // 6.25 Hz, so roughly two FFT bins fall into each display bin.
        var binHz = (double)Ft8Protocol.SampleRate / n;
        for (var b = 0; b < spec.Length; b++)
        {
            // Peak of the FFT bins that fall into this display bin.
            var from = (int)(b * HighHz / spec.Length / binHz);
            // Every display bin covers at least one FFT bin, even when bins are wider than the
            // display.
            var to = Math.Max(from + 1, (int)((b + 1) * HighHz / spec.Length / binHz));
            var peak = 0.0;
            for (var k = from; k < to && k < n / 2; k++)
                peak = Math.Max(peak, re[k] * re[k] + im[k] * im[k]);
            // The 1e-12 keeps an all-zero bin out of log10(0); such a bin reads -120 dB.
            db[b] = 10 * Math.Log10(peak + 1e-12);
        }
        agc.Scale(db, spec);
    }

    /// <summary>
    /// In-place radix-2 FFT. The length must be a power of two, which Fill guarantees.
    /// </summary>
    private static void Fft(double[] re, double[] im)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2 * Math.PI / len;
            for (var i = 0; i < n; i += len)
                for (var k = 0; k < len / 2; k++)
                {
                    double wr = Math.Cos(ang * k), wi = Math.Sin(ang * k);
                    int a = i + k, b = i + k + len / 2;
                    double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - xr; im[b] = im[a] - xi;
                    re[a] += xr; im[a] += xi;
                }
        }
    }
}

/// <summary>
/// Waterfall AGC: follows the noise floor (the median bin) slowly, so the band noise sits
/// low on the palette and a signal <see cref="RangeDb"/> above it reaches the top.
/// </summary>
public sealed class Ft8SpectrumAgc
{
    public const double RangeDb = 40;
    private double _floor = double.NaN;

    public void Scale(double[] db, int[] levels)
    {
        var sorted = (double[])db.Clone();
        Array.Sort(sorted);
        var median = sorted[sorted.Length / 2];
        // The first call seeds the floor with the median. After that the floor moves 10% of the
        // way toward each new median.
        _floor = double.IsNaN(_floor) ? median : _floor + (median - _floor) * 0.1;
        for (var i = 0; i < db.Length && i < levels.Length; i++)
            levels[i] = (int)Math.Clamp(Math.Round((db[i] - _floor + 5) * 100 / RangeDb), 0, 100);
    }
}
