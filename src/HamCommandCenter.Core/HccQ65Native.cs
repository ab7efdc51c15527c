/*
 * Declares the P/Invoke entry points of the native hcc_q65 library: message pack and unpack, tone
 * encoding, waveform synthesis, three slot decoders, and an accumulator handle with create, clear
 * and free calls. The static constructor binds the shared resolver before any import stub runs,
 * and Available probes the library once and caches the answer. Handles returned by AvgNew belong
 * to the caller until passed to AvgFree; HccFt8Dsp does this under its lock.
 */
using System;
using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

/// <summary>P/Invoke surface for the native Q65 decoder (<c>hcc_q65</c>).</summary>
public static partial class HccQ65Native
{
    /// <summary>
    /// Plain library name, which the resolver bound in the static constructor resolves to a file.
    /// </summary>
    public const string LibraryName = "hcc_q65";
    public const int HitMessageChars = 36;
    /// <summary>
    /// Tone count per Q65 transmission, the size of the tones85 buffers that EncodeTones fills and
    /// Synthesize reads.
    /// </summary>
    public const int Symbols = 85;

    public const int Ok = 0;

    private static int _available = -1; // -1 unknown, 0 absent, 1 present

    /// <summary>
    /// An explicit static constructor runs before the first use of any static member, so the
    /// resolver is bound before an import stub first loads the library.
    /// </summary>
    static HccQ65Native()
    {
        Ft8LibNative.BindResolver();
    }

    public static bool Available
    {
        get
        {
            // After the first probe the answer is fixed, so a failed load stays reported as absent
            // for the life of the process.
            if (_available >= 0) return _available == 1;
            // Only success matters here; both out values are discarded.
            var ok = Ft8LibNative.TryLoad(LibraryName, out _, out _);
            _available = ok ? 1 : 0;
            return ok;
        }
    }

    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_unpack77", StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial int Unpack77(byte* payload10, byte* message, int messageCap);

    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_encode_tones")]
    public static unsafe partial int EncodeTones(byte* payload10, byte* tones85);

    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_synthesize")]
    public static unsafe partial int Synthesize(
        byte* tones85, int periodS, int submodeLetter, float freqHz, int sampleRate, short* pcm, int pcmCap);

    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_wave_samples")]
    public static partial int WaveSamples(int periodS, int submodeLetter);

    /// <summary>
    /// HccFt8Dsp treats a zero handle as no accumulator and then decodes without averaging.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_avg_new")]
    public static partial nint AvgNew();

    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_avg_free")]
    public static partial void AvgFree(nint avg);

    /// <summary>
    /// Empties the accumulated spectrum but keeps the handle valid; AvgFree releases it.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_avg_clear")]
    public static partial void AvgClear(nint avg);

    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_selftest")]
    public static partial int SelfTest();

    /// <summary>Q65 pack77 reference.</summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_pack77")]
    internal static unsafe partial int Pack77Ref(byte* message, byte* payload10);

    /// <summary>
    /// Base decoder with no drift search or accumulator; both callsigns are marshalled as UTF-8.
    /// HccFt8Dsp falls back to it when the drift or averaging export is missing.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_decode_pcm", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int DecodePcm(
        short* pcm, int samples, int sampleRate, int periodS, int submodeLetter,
        float fMin, float fMax, float rxHz, float fTol,
        string myCall, string dxCall, HccQ65Hit* hits, int hitCap, int budgetMs);

    /// <summary>
    /// Like [<see cref="DecodePcm"/>] but sums each slot into the accumulation
    /// buffer <paramref name="avg"/> (from [<see cref="AvgNew"/>]) and decodes
    /// from that buffer.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_decode_pcm_avg", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int DecodePcmAvg(
        short* pcm, int samples, int sampleRate, int periodS, int submodeLetter,
        float fMin, float fMax, float rxHz, float fTol, float maxDrift, nint avg,
        string myCall, string dxCall, HccQ65Hit* hits, int hitCap, int budgetMs);

    /// <summary>
    /// Like [<see cref="DecodePcm"/>] plus a frequency-drift search bounded by
    /// <paramref name="maxDrift"/>.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_q65_decode_pcm_drift", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int DecodePcmDrift(
        short* pcm, int samples, int sampleRate, int periodS, int submodeLetter,
        float fMin, float fMax, float rxHz, float fTol, float maxDrift,
        string myCall, string dxCall, HccQ65Hit* hits, int hitCap, int budgetMs);
}
