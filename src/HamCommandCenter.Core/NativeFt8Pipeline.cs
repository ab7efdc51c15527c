namespace HamCommandCenter.Core;
using System;
using System.Collections.Generic;

/// <summary>
/// Runs captured slots through the FT8 decoders, merges the hits into the band
/// activity table and hands every new decode to the sequencer.
/// </summary>
public sealed class NativeFt8Pipeline
{
    private readonly Ft8Sequencer              _seq;
    private readonly IFt8Dsp                   _dsp;
    private readonly IFt8Dsp                   _preview;
    /// <summary>
    /// When no table is given, the locks below fall back to _gate and nothing is stored or
    /// refreshed.
    /// </summary>
    private readonly List<DecodeTick>?         _table;
    private readonly SuperFoxKeyRing           _sfKeys = new();
    private readonly object                    _gate = new();
    private string                             _band = "";

    public NativeFt8Pipeline(Ft8Sequencer sequencer, IFt8Dsp? dsp = null,
                             List<DecodeTick>? bandActivity = null, IFt8Dsp? preview = null)
    {
        _seq     = sequencer;
        // A missing decoder is replaced here, so _dsp is never null. NativeDsp then reports the
        // replacement's availability.
        _dsp     = dsp ?? new UnavailableFt8Dsp();
        _preview = preview ?? new HccFt8Dsp(HccFt8Dsp.DefaultBudgetMs);
        _table   = bandActivity;
    }

    public event Action<DecodeTick>?     DecodeReady;
    public event Action<Ft8TxPlan>?      TxPlanChanged;

    public Ft8Sequencer Sequencer => _seq;
    /// <summary>True when the native FT8 decoder is available.</summary>
    public bool NativeDsp => _dsp.IsAvailable;

    public void SetBand(string band)
    {
        lock (_gate) _band = band ?? "";
    }

    /// <summary>
    /// Decodes one captured slot. A full (non-early) capture first goes through the
    /// preview decoder when it is a different, available engine; then the mode's
    /// decoder runs a deep pass within the budget and the hits are merged.
    /// </summary>
    public IReadOnlyList<DecodeTick> OnDeepDecode(Ft8SlotCapture capture, int? budgetMs = null)
    {
        string band;
        lock (_gate) band = _band;

        // A negative sample count becomes an empty view. Samples must not exceed the length of
        // Pcm12k, or AsSpan throws.
        int   full   = Math.Max(0, capture.Samples);
        var   view   = capture.Pcm12k.AsSpan(0, full);
        var   merged = new List<DecodeTick>();

        // The preview pass is skipped when it would run the main decoder again (same object or
        // same type) and for early captures. This keeps one engine from decoding the same slot
        // twice.
        if (_preview.IsAvailable && !ReferenceEquals(_preview, _dsp)
            && _preview.GetType() != _dsp.GetType() && !capture.Early)
        {
            // Preview hits go straight through AcceptHits, so they reach the sequencer and the
            // events before the deep pass starts.
            merged.AddRange(AcceptHits(_preview.DecodeSlot(view),
                                       capture.SlotStart, capture.Period, band));
        }

        var mode = DigiModes.Resolve(capture.Mode);
        // The decoder is reconfigured for this capture's mode on every slot, always before the
        // deep pass.
        mode.Impl.ApplyDecoder(_dsp, mode.Spec);

        // An explicit budget overrides the capture's own. Deep hits are merged, so lines the
        // preview already added are refreshed rather than announced twice.
        merged.AddRange(MergeSlot(_dsp.DecodeSlot(view, budgetMs ?? capture.BudgetMs),
                                  capture.SlotStart, capture.Period, band));

        return merged;
    }

    /// <summary>
    /// Merge a completed slot: lines already on the band table are refreshed in
    /// place; every other shown decode runs the AcceptHits path.
    /// </summary>
    private List<DecodeTick> MergeSlot(IReadOnlyList<Ft8NativeHit> hits, DateTimeOffset utc,
                                       Ft8PeriodKind period, string band)
    {
        var added = new List<DecodeTick>(hits.Count);
        foreach (var h in hits)
        {
            if (!Ft8Console.IsShownDecode(h.Message)) continue;
            var tick = Ft8DecodeMapper.ToTick(h, utc, band, Ft8SlotClock.SlotMillis(_seq.Mode), _seq.Mode);
            bool known;
            // Locking the table itself, when there is one, serialises the lookup and the refresh
            // with anyone else holding it.
            lock (_table ?? _gate)   // the owner of the table clears it under the same lock
            {
                known = _table is not null && JtdxBandActivity.IndexOfLine(_table, tick) >= 0;
                if (known)
                {
                    tick.IsNew = false;
                    JtdxBandActivity.Apply(_table!, tick);
                }
            }
            // A known line is returned refreshed with IsNew false. It is never handed to the
            // sequencer and raises no event.
            if (known) { added.Add(tick); continue; }
            added.AddRange(AcceptHits(new[] { h }, utc, period, band));
        }
        return added;
    }

    /// <summary>
    /// Contest/DX answer-all merge: every shown decode that is not already on the
    /// band table runs the AcceptHits path. Returns how many did.
    /// </summary>
    public int MergeContest(IReadOnlyList<Ft8NativeHit> hits, DateTimeOffset utc,
                            Ft8PeriodKind period, string? band = null)
    {
        // Null or empty input engages nothing and returns 0.
        if (hits is null || hits.Count == 0) return 0;
        var engaged = 0;
        foreach (var h in hits)
        {
            if (!Ft8Console.IsShownDecode(h.Message)) continue;
            var tick = Ft8DecodeMapper.ToTick(h, utc, band, Ft8SlotClock.SlotMillis(_seq.Mode), _seq.Mode);
            bool known;
            lock (_table ?? _gate)
            {
                known = _table is not null && JtdxBandActivity.IndexOfLine(_table, tick) >= 0;
                if (known)
                {
                    tick.IsNew = false;
                    JtdxBandActivity.Apply(_table!, tick);
                }
            }
            if (known) continue;   // confirmation hit — line already on the table

            // The returned ticks are not used; engaged counts hits passed on, not rows added.
            AcceptHits(new List<Ft8NativeHit> { h }, utc, period, band);
            engaged++;
        }
        return engaged;
    }

    /// <summary>Adds shown decodes to the band table, passes each to the sequencer
    /// and raises DecodeReady and TxPlanChanged for it.</summary>
    public IReadOnlyList<DecodeTick> AcceptHits(IReadOnlyList<Ft8NativeHit> hits,
                                                DateTimeOffset utc, Ft8PeriodKind period,
                                                string? band = null)
    {
        var added = new List<DecodeTick>(hits.Count);
        foreach (var h in hits)
        {
            if (!Ft8Console.IsShownDecode(h.Message)) continue;
            var tick = Ft8DecodeMapper.ToTick(h, utc, band, Ft8SlotClock.SlotMillis(_seq.Mode), _seq.Mode);
            // Every shown hit is applied to the table, including lines that are already on it.
            lock (_table ?? _gate) { if (_table is not null) JtdxBandActivity.Apply(_table, tick); }
            added.Add(tick);
            // SuperHound: a verified Fox signature marks the Fox as heard before OnDecode.
            if (_seq.OpMode == Ft8OpMode.SuperHound && h.Payload is { Length: > 0 })
            {
                // The sequencer's DX call is used when it has at least 3 characters. Otherwise the
                // call from this decode is used.
                var foxCall = _seq.DxCall.Length >= 3 ? _seq.DxCall : tick.DxCall;
                var trust = _sfKeys.Verify(new SuperFoxSignature(foxCall, h.Payload, ReadOnlyMemory<byte>.Empty)).Trust;
                // Only a Verified result marks the Fox as heard. Any other trust leaves the
                // sequencer's Fox state unchanged.
                if (trust == SuperFoxTrust.Verified) _seq.NoteFoxHeard(SuperFoxTrust.Verified);
            }
            // For each tick the sequencer runs first, then DecodeReady, then TxPlanChanged, all on
            // the caller's thread.
            var plan = _seq.OnDecode(tick, period);
            DecodeReady?.Invoke(tick);
            TxPlanChanged?.Invoke(plan);
        }
        return added;
    }
}
