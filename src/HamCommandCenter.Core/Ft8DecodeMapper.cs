using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>One native decode. <paramref name="Payload"/> is the raw
/// 77-bit message (10 bytes); <paramref name="Q65Ap"/> and
/// <paramref name="Q65Avg"/> carry the AP pass and average count of a
/// Q65 decode.</summary>
public readonly record struct Ft8NativeHit(
    string Message,
    float FreqHz,
    float Dt,
    int Snr,
    int LdpcErrors,
    byte[] Payload,
    int Q65Ap = -1,
    int Q65Avg = 1);

/// <summary>Pure projection of native hits into the UI decode model. No P/Invoke and no UI.</summary>
public static class Ft8DecodeMapper
{
    /// <summary>
    /// Build the UI decode model (<see cref="DecodeTick"/>).
    /// <paramref name="slotMs"/> selects the row marker: <c>+</c> for slots
    /// up to 7.5 s, <c>~</c> otherwise; 0 means 15 s. When
    /// <paramref name="engineMode"/> names a non-FTX mode, that mode's glyph
    /// is the row <c>Mode</c>.
    /// </summary>
    public static DecodeTick ToTick(Ft8NativeHit hit, DateTimeOffset utc, string? band = null, int slotMs = 0,
        string? engineMode = null)
    {
        // A null message becomes empty, and trimming happens before call and grid extraction so
        // stray spaces don't reach them.
        var message = (hit.Message ?? "").Trim();
        var call = Ft8Console.ExtractWorkCall(message, "");
        // A zero or negative slot length is taken as 15 s, so such rows get the "~" marker.
        if (slotMs <= 0) slotMs = 15000;
        var known = DigiModes.Find(engineMode);
        // Q65 is kept out of the short-slot "+" marker even when its slot is 7.5 s or less.
        bool q65 = known is { } mode && mode.Impl is Q65DigiMode;
        bool shortSlot = !q65 && slotMs <= Ft8SlotClock.Ft4SlotMillis;
        // A known non-FTX mode shows its own glyph; a null or unrecognised engineMode falls back
        // to the slot marker.
        var kind = known is { } found && !DigiModes.IsFtx(found.Impl) ? found.Spec.Glyph
            : shortSlot ? "+" : "~";
        // Messages are padded to 22 characters so columns line up, and longer ones are kept whole.
        // Q65 rows floor the AP pass at 0 and the average count at 1; other rows get -1 and 0.
        return new DecodeTick
        {
            TimeMs = Ft8SlotClock.TimeMsOfDay(utc),
            Time = Ft8SlotClock.TimeOfSlot(utc, slotMs),
            DfHz = (int)Math.Round(hit.FreqHz),
            Snr = hit.Snr,
            Dt = hit.Dt,
            Mode = kind,
            Message = message.Length <= 22 ? message.PadRight(22) : message,
            DxCall = call,
            Grid = Ft8Expedition.ExtractGrid(message),
            Band = band ?? "",
            IsNew = true,
            LowConfidence = hit.LdpcErrors > 0,
            Q65Ap = q65 ? Math.Max(0, hit.Q65Ap) : -1,
            Q65Avg = q65 ? Math.Max(1, hit.Q65Avg) : 0,
        };
    }

    /// <summary>Inject through the shared activity table (same de-dup as jt9).</summary>
    public static bool Inject(List<DecodeTick> table, DecodeTick tick) => JtdxBandActivity.Apply(table, tick);
}
