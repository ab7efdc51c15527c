/*
 * Maps UTC instants onto fixed-length transmit slots counted from UTC midnight. With no slot
 * length given it uses FT8's 15 s slot, and any non-positive length is replaced by 15 000 ms.
 * SlotStart floors the time of day to a multiple of the slot length, and NextSlotStart,
 * DeepDecodeUtc, TimeOfSlot and the Until* helpers all build on that floored start. Even/odd
 * parity comes from the slot index, and PeriodOfTimeMs does the same for millisecond-of-day
 * counters. SystemFt8Clock supplies real time to callers of IFt8Clock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core
{
    public static class Ft8SlotClock
    {
        /// <summary>
        /// FT8 slot length in seconds; every overload without a slot length uses it as 15 000 ms.
        /// </summary>
        public const int SlotSeconds = 15;
        public const int Ft4SlotMillis = 7500;
        public const double DeepDecodeOffsetSeconds = 15.0;
        /// <summary>
        /// DeepDecodeUtc uses this offset for any slot of 7 500 ms or less, not only FT4.
        /// </summary>
        public const double Ft4DeepDecodeOffsetSeconds = 6.8;
        public const int SlotsPerMinute = 4;

        /// <summary>
        /// Case-insensitive substring match, so any mode id that contains "FT4" counts; null or
        /// blank gives false.
        /// </summary>
        public static bool IsFt4(string? mode) =>
            !string.IsNullOrWhiteSpace(mode) &&
            mode.Contains("FT4", StringComparison.OrdinalIgnoreCase);

        public static bool IsFt2(string? mode) =>
            !string.IsNullOrWhiteSpace(mode) &&
            mode.Contains("FT2", StringComparison.OrdinalIgnoreCase);

        public static bool IsNativeMode(string? mode) => DigiModes.IsNative(mode);

        /// <summary>Slot length for mode id; defaults to FT8 (15 s).</summary>
        public static int SlotMillis(string? mode) => DigiModes.Resolve(mode).Spec.SlotMillis;

        /// <summary>UTC start of the containing slot.</summary>
        public static DateTimeOffset SlotStart(DateTimeOffset utc) => SlotStart(utc, SlotSeconds * 1000);

        public static DateTimeOffset SlotStart(DateTimeOffset utc, int slotMs)
        {
            if (slotMs <= 0) slotMs = SlotSeconds * 1000;
            utc = utc.ToUniversalTime();
            long ms = (long)utc.TimeOfDay.TotalMilliseconds;
            // Integer division floors to the slot boundary: 00:00:37.200 gives ms = 37 200, and
            // with a 15 000 ms slot 37 200 / 15 000 = 2, so start = 30 000, which is 00:00:30.
            long start = (ms / slotMs) * slotMs;
            return new DateTimeOffset(utc.Date.AddMilliseconds(start), TimeSpan.Zero);
        }

        public static DateTimeOffset NextSlotStart(DateTimeOffset utc) => NextSlotStart(utc, SlotSeconds * 1000);

        public static DateTimeOffset NextSlotStart(DateTimeOffset utc, int slotMs)
        {
            if (slotMs <= 0) slotMs = SlotSeconds * 1000;
            var start = SlotStart(utc, slotMs);
            // The floored start is never later than utc, so this yields start + slotMs: 00:00:37.2
            // gives 00:00:45, and exactly 00:00:30 also gives 00:00:45, never the current
            // boundary.
            return utc < start ? start : start.AddMilliseconds(slotMs);
        }

        /// <summary>Deep decode time (t0+15 s FT8, t0+6.8 s FT4).</summary>
        public static DateTimeOffset DeepDecodeUtc(DateTimeOffset slotStart) =>
            DeepDecodeUtc(slotStart, SlotSeconds * 1000);

        public static DateTimeOffset DeepDecodeUtc(DateTimeOffset slotStart, int slotMs) =>
            DeepDecodeUtc(slotStart, slotMs, null);

        public static DateTimeOffset DeepDecodeUtc(DateTimeOffset slotStart, int slotMs, string? mode)
        {
            // A mode found by DigiModes whose implementation is not FTX uses its own slot length
            // and decode offset, and the slotMs argument is ignored.
            var registered = DigiModes.Find(mode);
            if (registered is { } reg && !DigiModes.IsFtx(reg.Impl))
                return SlotStart(slotStart, reg.Spec.SlotMillis).AddSeconds(reg.Spec.DecodeAtSeconds);

            // Otherwise the offset depends only on the slot length: 7 500 ms or less gives 6.8 s,
            // exactly 15 000 ms gives 15 s, a length that Q65Mode recognises gives that mode's
            // decode offset, and anything else gives 15 s.
            double offsetSec = slotMs <= Ft4SlotMillis ? Ft4DeepDecodeOffsetSeconds
                : slotMs == SlotSeconds * 1000 ? DeepDecodeOffsetSeconds
                : Q65Mode.TryFromSlotMs(slotMs, out var q65) ? q65.DecodeAtSeconds
                : DeepDecodeOffsetSeconds;
            // slotStart is floored again, so any time inside the slot works: 00:00:33 with 7 500
            // ms floors to 00:00:30 and returns 00:00:36.8.
            return SlotStart(slotStart, slotMs).AddSeconds(offsetSec);
        }

        /// <summary>Even/odd slot index (0=even, 1=odd) for a UTC time.</summary>
        public static int SlotIndex(DateTimeOffset utc) => SlotIndex(utc, SlotSeconds * 1000);

        public static int SlotIndex(DateTimeOffset utc, int slotMs)
        {
            if (slotMs <= 0) slotMs = SlotSeconds * 1000;
            utc = utc.ToUniversalTime();
            // This is the position inside the minute: 15 000 ms gives 4 slots, so 00:00:37 is
            // index 2 and 7 500 ms gives 8 slots; for slots longer than a minute 60000 / slotMs is
            // 0, so the index is always 0.
            int slotsPerGlobalMinute = Math.Max(1, 60000 / slotMs);
            return (int)(utc.TimeOfDay.TotalMilliseconds / slotMs) % slotsPerGlobalMinute;
        }

        public static Ft8PeriodKind PeriodOf(DateTimeOffset utc) => PeriodOf(utc, SlotSeconds * 1000);

        public static Ft8PeriodKind PeriodOf(DateTimeOffset utc, int slotMs)
        {
            if (slotMs <= 0) slotMs = SlotSeconds * 1000;
            utc = utc.ToUniversalTime();
            // Parity comes from the slot count since midnight, not from the position in the
            // minute; for 15 s slots both give the same answer because a minute holds an even
            // number of slots.
            int idx = (int)(utc.TimeOfDay.TotalMilliseconds / slotMs);
            return (idx & 1) == 0 ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd;
        }

        /// <summary>Even/Odd kind for an in-process FT8 <c>time_ms</c> (ms from UTC midnight).</summary>
        public static Ft8PeriodKind PeriodOfTimeMs(uint timeMs) => PeriodOfTimeMs(timeMs, SlotSeconds * 1000);

        public static Ft8PeriodKind PeriodOfTimeMs(uint timeMs, int slotMs)
        {
            if (slotMs <= 0) slotMs = SlotSeconds * 1000;
            // A zero timeMs counts as unset, so the result is the parity opposite to the current
            // wall-clock period, which is that of the slot just before it.
            if (timeMs == 0) return Opposite(PeriodOf(DateTimeOffset.UtcNow, slotMs));
            // Slots shorter than a minute are counted within the minute and longer ones within the
            // day: 45 000 ms with 15 000 ms slots gives 45 000 / 15 000 = 3, so Odd.
            uint cycle = slotMs >= 60000 ? 86_400_000u : 60000u;
            int idx = (int)(timeMs % cycle) / slotMs;
            return (idx & 1) == 0 ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd;
        }

        /// <summary>True when the slot starting at <paramref name="utc"/> is an even-second slot (:00, :30, …).</summary>
        public static bool IsEven(DateTimeOffset utc) => PeriodOf(utc) == Ft8PeriodKind.Even;

        public static Ft8PeriodKind Opposite(Ft8PeriodKind period) =>
            period == Ft8PeriodKind.Even ? Ft8PeriodKind.Odd : Ft8PeriodKind.Even;

        public static bool ShouldTransmit(bool txEven, Ft8PeriodKind upcoming)
        {
            var want = txEven ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd;
            return upcoming == want;
        }

        public static TimeSpan UntilDeepDecode(DateTimeOffset utc)
        {
            // Always uses 15 s slots with the 15 s offset, so the deep decode falls on the next
            // boundary: at 00:00:37.2 it is 00:00:45, a wait of 7.8 s, clamped to zero if it has
            // already passed.
            var deep = DeepDecodeUtc(SlotStart(utc));
            var span = deep - utc.ToUniversalTime();
            return span < TimeSpan.Zero ? TimeSpan.Zero : span;
        }

        public static TimeSpan UntilNextSlot(DateTimeOffset utc)
        {
            // Same 15 s default: at 00:00:37.2 the wait is 7.8 s, and exactly on a boundary it is
            // a full 15 s.
            var next = NextSlotStart(utc);
            var span = next - utc.ToUniversalTime();
            return span < TimeSpan.Zero ? TimeSpan.Zero : span;
        }

        /// <summary>UTC time-of-day in ms.</summary>
        public static uint TimeMsOfDay(DateTimeOffset utc)
        {
            const long MsPerDay = 86_400_000;
            var ms = (long)utc.ToUniversalTime().TimeOfDay.TotalMilliseconds;
            if (ms < 0) ms = 0;
            // A UTC TimeOfDay stays below one day, so the value fits in uint as milliseconds since
            // midnight.
            return (uint)(ms % MsPerDay);
        }

        public static TimeOnly TimeOfSlot(DateTimeOffset utc) => TimeOfSlot(utc, SlotSeconds * 1000);

        public static TimeOnly TimeOfSlot(DateTimeOffset utc, int slotMs)
        {
            var start = SlotStart(utc, slotMs);
            // Only the time of day of the slot start is kept; the date is dropped.
            return TimeOnly.FromTimeSpan(start.TimeOfDay);
        }
    }

    /// <summary>System clock: UTC now, delay → <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.</summary>
    public sealed class SystemFt8Clock : IFt8Clock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        /// <summary>
        /// A zero or negative delay completes at once, so negative spans, which Task.Delay rejects
        /// except for its infinite value, never reach it.
        /// </summary>
        public Task Delay(TimeSpan delay, CancellationToken ct) =>
            delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, ct);
    }
}
