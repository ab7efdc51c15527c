using System;
using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

/// <summary>
/// P/Invoke surface for the native FT8 DSP library (<c>hcc_ft8</c>). The
/// library is referenced by its plain name; the resolver bound in the static
/// constructor maps that to the platform file next to the running assembly.
/// </summary>
public static partial class HccFt8Native
{
    /// <summary>
    /// Plain name; the resolver bound in the static constructor maps it to the platform file.
    /// </summary>
    public const string LibraryName = "hcc_ft8";

    /// <summary>Mirrors <c>hcc_ft8_hit_t.message</c> size.</summary>
    public const int HitMessageChars = 36;

    public const int Ok = 0;

    /// <summary>
    /// Negative like other failure counts, which HccFt8Dsp treats as no hits.
    /// </summary>
    public const int NotLinked = -1;

    /// <summary>
    /// The message buffer is UTF-8 bytes with capacity messageCap; HitMessageChars mirrors the
    /// native hit's message size.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_unpack77", StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial int Unpack77(byte* payload10, byte* message, int messageCap);

    /// <summary>
    /// The output buffer must hold 79 tones for FT8; the FT4 variant needs 105.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_encode_tones")]
    public static unsafe partial int EncodeTones(byte* payload10, byte* tones79);

    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_encode_tones_ft4")]
    public static unsafe partial int EncodeTonesFt4(byte* payload10, byte* tones105);

    /// <summary>
    /// pcmCap is the output capacity in samples.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_synthesize")]
    public static unsafe partial int Synthesize(
        byte* tones79, float freqHz, int sampleRate, short* pcm, int pcmCap);

    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_synthesize_ft4")]
    public static unsafe partial int SynthesizeFt4(
        byte* tones105, float freqHz, int sampleRate, short* pcm, int pcmCap);

    /// <summary>
    /// Oldest entry: FT8 only, with no budget, protocol or passband. It is the last fallback in
    /// HccFt8Dsp.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_decode_pcm")]
    public static unsafe partial int DecodePcm(
        short* pcm, int samples, int sampleRate,
        HccFt8Hit* hits, int hitCap, int maxLdpcIters);

    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_decode_pcm_budget")]
    public static unsafe partial int DecodePcmBudget(
        short* pcm, int samples, int sampleRate,
        HccFt8Hit* hits, int hitCap, int maxLdpcIters, int budgetMs);

    /// <summary>
    /// Protocol-aware decode. On a library without the <c>hcc_ftx_decode_pcm</c>
    /// export the <c>EntryPointNotFoundException</c> surfaces here and
    /// <see cref="HccFt8Dsp"/> reports FT4 as unsupported.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_ftx_decode_pcm")]
    public static unsafe partial int DecodeFtx(
        short* pcm, int samples, int sampleRate,
        int protocol, float fMin, float fMax,
        HccFt8Hit* hits, int hitCap, int maxLdpcIters, int budgetMs);

    /// <summary>
    /// Verify a SuperFox signature over <paramref name="payload"/> against the
    /// Fox's <paramref name="publicKey"/>; the fox callsign is written to <paramref name="foxCall"/>.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_sf_verify")]
    public static unsafe partial int SuperFoxVerify(
        byte* payload, int payloadLen, byte* signature, int signatureLen,
        byte* publicKey, int publicKeyLen, byte* foxCall, int foxCallCap);

    /// <summary>FT8 pack77 reference (tests & the message builder).</summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_ft8_pack77")]
    internal static unsafe partial int Pack77Ref(byte* message, byte* payload10);

    /// <summary>
    /// Protocol-aware decode with AP hypotheses seeded from
    /// <paramref name="ourCall"/>. On an older library without the export the
    /// caller degrades to <see cref="HccFt8Native.DecodeFtx"/>.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "hcc_ftx_decode_pcm_ap", StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial int DecodeFtxAp(
        short* pcm, int samples, int sampleRate,
        int protocol, float fMin, float fMax,
        HccFt8Hit* hits, int hitCap, int maxLdpcIters, int budgetMs,
        string? ourCall);

    /// <summary>
    /// Runs before the first call through any import here, so the resolver is bound before the
    /// library is resolved.
    /// </summary>
    static HccFt8Native()
    {
        Ft8LibNative.BindResolver();
    }
}
