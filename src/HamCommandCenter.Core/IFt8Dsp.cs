using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>
/// Seam between callers and the native decoder. The real implementation is
/// <see cref="HccFt8Dsp"/>; <see cref="UnavailableFt8Dsp"/> stands in when
/// the library is absent.
/// </summary>
public interface IFt8Dsp
{
    bool IsAvailable { get; }

    /// <summary>
    /// The only decode member an implementation must supply. The budgeted and protocol overloads
    /// forward here by default, so a minimal implementation ignores budget, protocol and passband.
    /// </summary>
    IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k);

    /// <summary>Name of the decode engine for the status line; empty when absent.</summary>
    string Engine => "";

    /// <summary>Short reason the library is absent, for the status line; empty when available.</summary>
    string Status => "";

    /// <summary>Like [<see cref="DecodeSlot(ReadOnlySpan{short})"/>] with a decode budget of <paramref name="budgetMs"/>.</summary>
    IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs) => DecodeSlot(pcm12k);

    /// <summary>Budgeted decode for <paramref name="protocol"/> restricted to <c>[fMin, fMax]</c> Hz.</summary>
    IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs, FtxProtocol protocol, float fMin, float fMax) => DecodeSlot(pcm12k, budgetMs);

    /// <summary>Set the station callsign used for AP decodes.</summary>
    void Configure(string myCall, string myGrid) { }

    /// <summary>Passband limits in Hz.</summary>
    void SetLimits(int lowHz, int highHz) { }

    /// <summary>Select the protocol used by decodes that don't name one.</summary>
    void SetProtocol(FtxProtocol protocol) { }

    /// <summary>Switch the decoder to a Q65 mode (null = back to FT8).</summary>
    void SetQ65(Q65Mode? mode) { }

    /// <summary>Aim Q65 decoding at <paramref name="rxHz"/> within <paramref name="fTolHz"/> (0 = whole passband), with a drift search of <paramref name="maxDriftHz"/>.</summary>
    void SetQ65Decode(int rxHz, int fTolHz, int maxDriftHz) { }

    /// <summary>Turn Q65 averaging on/off; turning it off frees the accumulator.</summary>
    void SetQ65Average(bool on) { }

    /// <summary>Drop the accumulated spectrum.</summary>
    void ClearQ65Average() { }

    /// <summary>Set the DX callsign used by Q65 AP decodes.</summary>
    void SetDxCall(string call) { }
}

/// <summary>Null collaborator: library absent.</summary>
public sealed class UnavailableFt8Dsp : IFt8Dsp
{
    /// <summary>
    /// Relies on the interface defaults for everything else, so Engine and Status stay empty and
    /// every setter is a no-op.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// Never decodes; callers always get an empty list.
    /// </summary>
    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k)
        => Array.Empty<Ft8NativeHit>();
}
