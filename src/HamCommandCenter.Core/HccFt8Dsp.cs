/*
 * Wraps the native FT8/FT4 and Q65 decoders behind IFt8Dsp. It keeps per-instance settings
 * (protocol, passband, callsigns, Q65 mode, tolerance, drift and averaging) that the setters fill
 * and each decode reads. A DecodeSlot call resolves the budget, takes a static lock and hands the
 * PCM to Decode. Decode routes to DecodeQ65 when a Q65 mode is set, and otherwise tries FT8
 * exports from newest to oldest. A missing library or export yields an empty hit list rather than
 * an exception, and for FT4 it sets Ft4Unsupported. The Q65 accumulator is a native handle that
 * DecodeQ65 creates lazily and SetQ65Average(false) frees.
 */
using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>
/// Default <see cref="IFt8Dsp"/> backed by the native <c>hcc_ft8</c> and
/// <c>hcc_q65</c> libraries.
/// </summary>
public sealed partial class HccFt8Dsp : IFt8Dsp
{
    /// <summary>Maximum hits per decode.</summary>
    public const int DefaultHitCap = 400;
    /// <summary>
    /// LDPC iteration cap passed to every FT8/FT4 native decode entry.
    /// </summary>
    public const int DefaultLdpcIters = 25;
    /// <summary>
    /// Default FT8 budget; ResolveBudgetMs substitutes the stored constructor value when a caller
    /// passes 0.
    /// </summary>
    public const int DefaultBudgetMs = 12000;
    /// <summary>Budget value that requests an unbounded decode.</summary>
    public const int UnboundedBudgetMs = -1;
    /// <summary>Default decode budget for FT4.</summary>
    public const int Ft4DefaultBudgetMs = 4000;

    /// <summary>
    /// A negative constructor argument is clamped to 0 here, so ResolveBudgetMs then resolves a 0
    /// request for FT8 to 0 as well.
    /// </summary>
    private readonly int _budgetMs;
    private Q65Mode? _q65;
    private bool _q65AvgOn;
    /// <summary>
    /// Native accumulator handle, zero when none exists; DecodeQ65 creates it, ClearQ65Average
    /// empties it, and only SetQ65Average(false) frees it, all under _nativeGate.
    /// </summary>
    private nint _q65Avg;
    /// <summary>
    /// Together with _q65FtolHz, this only narrows the search when both values are positive;
    /// otherwise DecodeQ65 passes 0 for both.
    /// </summary>
    private int _q65RxHz;
    private int _q65FtolHz;
    /// <summary>
    /// Passed unchanged to the drift and averaging entries; nothing here reinterprets the -1 start
    /// value.
    /// </summary>
    private int _q65DriftHz = -1;
    private string _myCall = "";
    private string _dxCall = "";

    /// <summary>True after an FT4 decode found the library without the FT4 export; cleared by the next successful FT4 decode.</summary>
    public bool Ft4Unsupported { get; private set; }

    /// <summary>Short reason Ft4 is unsupported for the status line; empty otherwise.</summary>
    public string Status => Ft4Unsupported
        ? DigiText.T("ft8.ft4NeedsDll")
        : "";

    public HccFt8Dsp(int budgetMs = DefaultBudgetMs) => _budgetMs = Math.Max(0, budgetMs);

    /// <summary>
    /// Only the callsign is kept, and null becomes empty; the result seeds the FT8 AP entry and the
    /// Q65 myCall argument. myGrid is not stored.
    /// </summary>
    public void Configure(string myCall, string myGrid) => _myCall = (myCall ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Calls Ft8LibNative.Probe on every read, and DecodeSlot reads it once per slot.
    /// </summary>
    public bool IsAvailable => Ft8LibNative.Probe();

    /// <summary>Which decode engine produced the hits: the bundled library, or nothing at all when absent.</summary>
    public string Engine => !IsAvailable ? "" : HccQ65Native.Available ? "hcc_ft8+hcc_q65" : "hcc_ft8";

    public FtxProtocol Protocol { get; private set; } = FtxProtocol.Ft8;
    public float FMin { get; private set; } = 50f;
    public float FMax { get; private set; } = 3100f;

    public void SetProtocol(FtxProtocol protocol) => Protocol = protocol;

    public void SetQ65(Q65Mode? mode)
    {
        // Any change of mode, including to or from null, empties the accumulator but keeps its
        // handle; setting the same mode leaves the average intact.
        if (_q65 != mode) ClearQ65Average();
        _q65 = mode;
    }

    public void SetQ65Average(bool on)
    {
        // This is the same lock the decodes hold, so the handle cannot be freed while DecodeQ65 is
        // passing it to native code.
        lock (_nativeGate)
        {
            _q65AvgOn = on;
            if (!on && _q65Avg != nint.Zero)
            {
                // A missing library or export is swallowed, and the handle is zeroed either way so
                // it is never freed twice.
                try { HccQ65Native.AvgFree(_q65Avg); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
                _q65Avg = nint.Zero;
            }
        }
    }

    public void ClearQ65Average()
    {
        lock (_nativeGate)
        {
            // There is nothing to clear until DecodeQ65 has created an accumulator.
            if (_q65Avg == nint.Zero) return;
            try { HccQ65Native.AvgClear(_q65Avg); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }
    }

    public void SetQ65Decode(int rxHz, int fTolHz, int maxDriftHz)
    {
        // Negative inputs clamp to 0, which DecodeQ65 treats as no narrowing; maxDriftHz is stored
        // unclamped.
        _q65RxHz = Math.Max(0, rxHz);
        _q65FtolHz = Math.Max(0, fTolHz);
        _q65DriftHz = maxDriftHz;
    }

    public void SetDxCall(string call) => _dxCall = (call ?? "").Trim().ToUpperInvariant();

    public void SetLimits(int lowHz, int highHz)
    {
        FMin = Math.Max(0, lowHz);
        // An upper limit not above FMin falls back to 3100 Hz. For example, SetLimits(-50, 0)
        // gives FMin 0 and FMax 3100, while SetLimits(200, 2800) is kept as given.
        FMax = highHz > FMin ? highHz : 3100;
    }

    /// <summary>Negative -> 0 (unbounded); 0 -> <see cref="Ft4DefaultBudgetMs"/> for FT4 else <paramref name="defaultFt8Ms"/>; >0 -> explicit.</summary>
    public static int ResolveBudgetMs(int budgetMs, FtxProtocol protocol, int defaultFt8Ms)
        => budgetMs < 0 ? 0
         : budgetMs > 0 ? budgetMs
         : protocol != FtxProtocol.Ft4 ? Math.Max(0, defaultFt8Ms) : Ft4DefaultBudgetMs;

    /// <summary>
    /// Passing 0 asks ResolveBudgetMs for the protocol default; protocol and passband come from the
    /// stored settings.
    /// </summary>
    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k)
        => DecodeSlot(pcm12k, 0, Protocol, FMin, FMax);

    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs)
        => DecodeSlot(pcm12k, budgetMs, Protocol, FMin, FMax);

    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs, FtxProtocol protocol, float fMin, float fMax)
    {
        // Empty input or an absent library returns at once, without taking the lock.
        if (pcm12k.Length == 0 || !IsAvailable) return Array.Empty<Ft8NativeHit>();
        lock (_nativeGate)
        {
            try
            {
                // With budget 0, FT4 resolves to 4000 ms and FT8 to the constructor value (12000
                // ms by default). With a Q65 mode, the raw 0 goes on and DecodeQ65 picks 8000 or
                // 20000 ms.
                int budget = _q65 is null ? ResolveBudgetMs(budgetMs, protocol, _budgetMs) : budgetMs;   // Q65 resolves its own
                return Decode(pcm12k, budget, protocol, fMin, fMax);
            }
            catch (DllNotFoundException) { return Array.Empty<Ft8NativeHit>(); }
            catch (EntryPointNotFoundException)
            {
                // An older DLL without the export marks FT4 unsupported
                if (protocol == FtxProtocol.Ft4) Ft4Unsupported = true;
                // Decode handles its own FT4 and Q65 export failures, so this catch mainly sees
                // DecodePcm missing at the end of the FT8 chain.
                return Array.Empty<Ft8NativeHit>();
            }
        }
    }

    private IReadOnlyList<Ft8NativeHit> Decode(ReadOnlySpan<short> pcm12k, int budgetMs, FtxProtocol protocol, float fMin, float fMax)
    {
        if (_q65 is { } q65) return DecodeQ65(pcm12k, budgetMs, q65, fMin, fMax);
        // A fresh 400-entry buffer is allocated per call and pinned below with fixed, so native
        // code writes hits straight into it.
        var native = new HccFt8Hit[DefaultHitCap];
        unsafe
        {
            fixed (short* pcm = pcm12k)
            fixed (HccFt8Hit* hitsPtr = native)
            {
                int n;
                if (protocol == FtxProtocol.Ft4)
                {
                    // FT4 needs the protocol-aware export; FT8-only DLLs lack it.
                    try
                    {
                        // The protocol goes across as its enum integer; a successful call clears
                        // any earlier Ft4Unsupported.
                        n = HccFt8Native.DecodeFtx(pcm, pcm12k.Length, Ft8Protocol.SampleRate, (int)protocol, fMin, fMax,
                            hitsPtr, native.Length, DefaultLdpcIters, budgetMs);
                        Ft4Unsupported = false;
                    }
                    catch (EntryPointNotFoundException)
                    {
                        Ft4Unsupported = true;
                        return Array.Empty<Ft8NativeHit>();
                    }
                }
                else
                {
                    // FT8 prefers the AP entry and falls back through the
                    // older exports a DLL may still carry.
                    try
                    {
                        // Only this entry receives _myCall, which Configure keeps non-null.
                        n = HccFt8Native.DecodeFtxAp(pcm, pcm12k.Length, Ft8Protocol.SampleRate, (int)protocol, fMin, fMax,
                            hitsPtr, native.Length, DefaultLdpcIters, budgetMs, _myCall);
                    }
                    catch (EntryPointNotFoundException)
                    {
                        try
                        {
                            n = HccFt8Native.DecodeFtx(pcm, pcm12k.Length, Ft8Protocol.SampleRate, (int)protocol, fMin, fMax,
                                hitsPtr, native.Length, DefaultLdpcIters, budgetMs);
                        }
                        catch (EntryPointNotFoundException)
                        {
                            try
                            {
                                // The last two entries take no protocol or passband, so fMin and
                                // fMax have no effect there, and DecodePcm also drops the budget.
                                n = HccFt8Native.DecodePcmBudget(pcm, pcm12k.Length, Ft8Protocol.SampleRate, hitsPtr, native.Length,
                                    DefaultLdpcIters, budgetMs);
                            }
                            catch (EntryPointNotFoundException)
                            {
                                // If this export is missing too, the exception reaches DecodeSlot,
                                // which returns an empty list.
                                n = HccFt8Native.DecodePcm(pcm, pcm12k.Length, Ft8Protocol.SampleRate, hitsPtr, native.Length, DefaultLdpcIters);
                            }
                        }
                    }
                }
                // A zero or negative count is treated as no hits.
                if (n <= 0) return Array.Empty<Ft8NativeHit>();
                var hits = new List<Ft8NativeHit>(n);
                // The i < native.Length bound stops a count larger than the buffer from reading
                // past it.
                for (var i = 0; i < n && i < native.Length; i++) hits.Add(FromNative(native[i]));
                return hits;
            }
        }
    }

    /// <summary>Drive the core's Q65 entries: single slot, or the accumulation entry when averaging is on.</summary>
    private IReadOnlyList<Ft8NativeHit> DecodeQ65(ReadOnlySpan<short> pcm12k, int budgetMs, Q65Mode mode, float fMin, float fMax)
    {
        // Without the Q65 library there is nothing to decode.
        if (!HccQ65Native.Available) return Array.Empty<Ft8NativeHit>();
        // Min(400, 32) gives a 32-entry buffer for Q65.
        var native = new HccQ65Hit[Math.Min(DefaultHitCap, 32)];
        // Negative gives 0, a positive value is kept, and 0 becomes 8000 ms for periods up to 60 s
        // or 20000 ms for longer ones (for example 120 s).
        int budget = budgetMs < 0 ? 0 : budgetMs > 0 ? budgetMs : (mode.PeriodSeconds <= 60 ? 8000 : 20000);
        // For example, rx 1500 with tol 0 sends rx 0 and tol 0, so the whole fMin–fMax band is
        // searched.
        int ftol = _q65FtolHz > 0 && _q65RxHz > 0 ? _q65FtolHz : 0;
        unsafe
        {
            fixed (short* pcm = pcm12k)
            fixed (HccQ65Hit* hitsPtr = native)
            {
                int n;
                try
                {
                    // The accumulator is created on the first averaged decode. If AvgNew is
                    // missing, the handle stays zero and the single-slot drift entry runs instead.
                    if (_q65AvgOn && _q65Avg == nint.Zero)
                    {
                        try { _q65Avg = HccQ65Native.AvgNew(); }
                        catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
                    }
                    try
                    {
                        if (_q65AvgOn && _q65Avg != nint.Zero)
                            n = HccQ65Native.DecodePcmAvg(pcm, pcm12k.Length, Ft8Protocol.SampleRate, mode.PeriodSeconds, mode.Letter,
                                fMin, fMax, ftol > 0 ? _q65RxHz : 0f, ftol, _q65DriftHz, _q65Avg, _myCall, _dxCall, hitsPtr, native.Length, budget);
                        else
                            n = HccQ65Native.DecodePcmDrift(pcm, pcm12k.Length, Ft8Protocol.SampleRate, mode.PeriodSeconds, mode.Letter,
                                fMin, fMax, ftol > 0 ? _q65RxHz : 0f, ftol, _q65DriftHz, _myCall, _dxCall, hitsPtr, native.Length, budget);
                    }
                    catch (EntryPointNotFoundException)
                    {
                        // This oldest entry takes neither drift nor accumulator, so on the
                        // fallback each slot is decoded alone, without a drift search.
                        n = HccQ65Native.DecodePcm(pcm, pcm12k.Length, Ft8Protocol.SampleRate, mode.PeriodSeconds, mode.Letter,
                            fMin, fMax, ftol > 0 ? _q65RxHz : 0f, ftol, _myCall, _dxCall, hitsPtr, native.Length, budget);
                    }
                }
                catch (DllNotFoundException) { return Array.Empty<Ft8NativeHit>(); }
                catch (EntryPointNotFoundException) { return Array.Empty<Ft8NativeHit>(); }
                if (n <= 0) return Array.Empty<Ft8NativeHit>();
                var hits = new List<Ft8NativeHit>(n);
                // As in the FT8 path, the bound keeps an oversized native count inside the
                // 32-entry buffer.
                for (var i = 0; i < n && i < native.Length; i++) hits.Add(FromQ65(native[i]));
                return hits;
            }
        }
    }

    /// <summary>
    /// The lock is static, so every instance shares it and all native decode and accumulator calls
    /// in the process run one at a time.
    /// </summary>
    private static readonly object _nativeGate = new();
}
