/*
 * Keeps the rolling list of decodes in arrival order, with the oldest rows first, and finds rows
 * in it. Apply merges a decode into an existing row when both the trailing-trimmed message and the
 * time of day match, and appends it otherwise. AgeNewFlag clears the new flag on rows from other
 * times, and the list is capped at 1000 rows by dropping from the front. PurgeStale removes rows
 * by age with midnight wrap-around, and DeskWindow returns the newest rows. The pickers scan from
 * the end, so the newest match wins, to resolve clicked rows and the row for the current QSO.
 */
using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core
{
    /// <summary>
    /// JTDX-style band activity: bounded rolling log, even/odd replace, stale purge, displayed window.
    /// </summary>
    public static class JtdxBandActivity
    {
        public const int MaxLines = 1000;
        public const int DeskLines = 400;
        public const int StaleMs = 90_000;

        public static List<DecodeTick> DeskWindow(IReadOnlyList<DecodeTick>? list, int? maxLines = null)
        {
            int max = maxLines ?? DeskLines;
            if (max < 1) max = 1;
            // The window is clamped to 1..1000, so with 1 200 rows and the default 400, start =
            // 800 and the last 400 rows are copied; the result is a new list holding the same
            // DecodeTick objects.
            if (max > MaxLines) max = MaxLines;
            if (list == null || list.Count == 0)
                return new List<DecodeTick>();

            int start = Math.Max(0, list.Count - max);
            var result = new List<DecodeTick>(list.Count - start);
            for (int i = start; i < list.Count; i++)
                result.Add(list[i]);
            return result;
        }

        public static int PurgeStale(List<DecodeTick> list, DateTimeOffset utc, int maxAgeMs = StaleMs)
        {
            if (list == null || list.Count == 0) return 0;
            uint nowMs = Ft8SlotClock.TimeMsOfDay(utc);
            // Ages below 15 s are raised to 15 s, so a purge never removes rows from the slot in
            // progress.
            int maxAge = maxAgeMs < 15_000 ? 15_000 : maxAgeMs;
            int removed = 0;
            // Iterating backwards keeps RemoveAt from shifting rows that have not been checked
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                uint age = AgeMs(nowMs, list[i].TimeMs);
                if (age <= (uint)maxAge) continue;
                list.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        /// <summary>Wrap-safe clock ms elapsed since <paramref name="thenMs"/>.</summary>
        public static uint AgeMs(uint nowMs, uint thenMs)
        {
            const uint day = 86_400_000u;
            nowMs %= day;
            thenMs %= day;
            // Handles midnight: now 30 000 (00:00:30) and then 86 340 000 (23:59:00) give 30 000 +
            // 86 400 000 - 86 340 000 = 90 000 ms, which is still kept under the default 90 000.
            return nowMs >= thenMs ? nowMs - thenMs : nowMs + day - thenMs;
        }

        public static List<DecodeTick> OrderBySnrDescending(IReadOnlyList<DecodeTick>? rows)
        {
            if (rows == null || rows.Count == 0)
                return new List<DecodeTick>();

            var copy = new List<DecodeTick>(rows);
            // Highest SNR first, with ties broken by the later TimeMs; List.Sort is not stable, so
            // rows equal on both keys may come out in any order.
            copy.Sort((a, b) =>
            {
                int c = b.Snr.CompareTo(a.Snr);
                return c != 0 ? c : b.TimeMs.CompareTo(a.TimeMs);
            });
            return copy;
        }

        /// <summary>
        /// Rolling log append: same decode line (same slot) updates <see cref="DecodeTick.IsNew"/> in place.
        /// New lines append; the oldest lines drop beyond <see cref="MaxLines"/>.
        /// </summary>
        public static bool Apply(List<DecodeTick> list, DecodeTick tick)
        {
            // A match needs the same TimeMs modulo one day and the same trailing-trimmed text, so
            // a repeated message in another slot is appended, not merged.
            int existing = IndexOfLine(list, tick);
            if (existing >= 0)
            {
                var old = list[existing];
                // Captured before IsNew is copied from the old row, so only a decode that arrives
                // flagged new ages the rows from other times.
                bool newFlag = tick.IsNew;
                // The incoming object replaces the old one but keeps its Id, keeps its Band when
                // the new band is blank, and keeps its new flag unless the incoming flag is
                // already set. The return value is false for an update and true for an append.
                tick.Id = old.Id;
                if (string.IsNullOrWhiteSpace(tick.Band))
                    tick.Band = old.Band;
                if (!tick.IsNew)
                    tick.IsNew = old.IsNew;
                list[existing] = tick;
                if (newFlag)
                    AgeNewFlag(list, tick);
                return false;
            }

            list.Add(tick);
            if (tick.IsNew)
                AgeNewFlag(list, tick);
            // Rows are appended at the end, so removing from index 0 drops the oldest.
            if (list.Count > MaxLines)
                list.RemoveRange(0, list.Count - MaxLines);
            return true;
        }

        public static int IndexOfLine(IReadOnlyList<DecodeTick> list, DecodeTick tick)
        {
            string key = LineKey(tick.Message);
            uint slot = tick.TimeMs % 86_400_000u;
            // Searching from the end returns the newest duplicate if several match.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var old = list[i];
                if (old.TimeMs % 86_400_000u != slot) continue;
                if (!string.Equals(LineKey(old.Message), key, StringComparison.Ordinal))
                    continue;
                return i;
            }
            return -1;
        }

        public static string LineKey(string? message) => (message ?? "").TrimEnd();

        /// <summary>
        /// Match a decode row on the desk. Prefer exact <see cref="DecodeTick.Id"/>, then normalized
        /// message line + <paramref name="timeMs"/> (same slot), then message + optional DF.
        /// </summary>
        public static DecodeTick? PickClicked(
            IReadOnlyList<DecodeTick>? list,
            string? id,
            string? message,
            uint timeMs,
            int? dfHz)
        {
            if (list == null || list.Count == 0) return null;

            if (!string.IsNullOrWhiteSpace(id))
            {
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Id == id)
                        return list[i];
                }
            }

            // After an Id match, the search tries text plus time, and then text alone. An empty or
            // blank message returns null once the Id search fails.
            string key = LineKey(message);
            uint slot = timeMs % 86_400_000u;
            // A time of zero modulo one day counts as unknown and skips the time tier. Among rows
            // matching on time and text, an exact DF wins, otherwise the newest.
            if (slot != 0 && key.Length > 0)
            {
                DecodeTick? fallback = null;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var d = list[i];
                    if (d.TimeMs % 86_400_000u != slot) continue;
                    if (!string.Equals(LineKey(d.Message), key, StringComparison.Ordinal)) continue;
                    if (dfHz.HasValue && d.DfHz == dfHz.Value)
                        return d;
                    fallback ??= d;
                }
                if (fallback != null)
                    return fallback;
            }

            if (key.Length > 0)
            {
                // Without a usable time, a row with matching text and DF comes first, then the
                // newest row with matching text.
                if (dfHz.HasValue)
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var d = list[i];
                        if (d.DfHz == dfHz.Value &&
                            string.Equals(LineKey(d.Message), key, StringComparison.Ordinal))
                            return d;
                    }
                }

                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(LineKey(list[i].Message), key, StringComparison.Ordinal))
                        return list[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Prefer the line from <paramref name="listed"/> when its message still matches
        /// <paramref name="clicked"/>; otherwise use the click snapshot.
        /// </summary>
        public static DecodeTick? PreferClicked(DecodeTick? listed, DecodeTick? clicked)
        {
            if (clicked == null) return listed;
            if (listed == null) return clicked;
            // Only the trailing-trimmed text is compared, so the listed row is kept even if its
            // SNR or DF changed.
            if (string.Equals(LineKey(listed.Message), LineKey(clicked.Message), StringComparison.Ordinal))
                return listed;
            return clicked;
        }

        /// <summary>
        /// Newest tick for the active QSO. Prefer <paramref name="lastWork"/>'s call whenever it matches
        /// the call in our directed TX line; otherwise look up the TX line's call.
        /// </summary>
        public static DecodeTick? PickWorkTick(
            IReadOnlyList<DecodeTick>? list,
            DecodeTick? lastWork,
            string? dxCall,
            string? txLine,
            string? myCall)
        {
            myCall = (myCall ?? "").Trim().ToUpperInvariant();
            // A call is taken from our own TX line only when it looks directed and is not a CQ;
            // otherwise txDx stays empty.
            string txDx = Ft8Console.LooksDirected(txLine) && !Ft8Console.LooksCq(txLine)
                ? Ft8Console.ExtractWorkCall(txLine ?? "", myCall)
                : "";

            // Calls shorter than three characters count as absent throughout this method.
            string dx = txDx.Length >= 3 ? txDx : (dxCall ?? "").Trim().ToUpperInvariant();
            if (lastWork != null)
            {
                string lastCall = Ft8Console.ExtractWorkCall(lastWork.Message, myCall);
                // With no usable TX call, or when lastWork names the same station, the search uses
                // lastWork's call, or dx if that call is too short. In every branch that has a
                // lastWork, lastWork is returned when the list has no match.
                if (txDx.Length < 3 || Ft8Console.SameCall(lastCall, txDx))
                    return PickForDx(list, lastCall.Length >= 3 ? lastCall : dx, myCall)
                        ?? lastWork;
                // lastWork.dx drifted while we still TX to the QSO partner.
                return PickForDx(list, txDx, myCall) ?? lastWork;
            }

            if (dx.Length < 3) return null;
            return PickForDx(list, dx, myCall);
        }

        /// <summary>
        /// Latest decode for <paramref name="dx"/>: a CQ in its exchange first, then its other exchange
        /// lines, then any line naming it.
        /// </summary>
        public static DecodeTick? PickForDx(
            IReadOnlyList<DecodeTick>? list,
            string? dx,
            string? myCall)
        {
            dx = (dx ?? "").Trim().ToUpperInvariant();
            if (list == null || list.Count == 0 || dx.Length < 3)
                return null;

            DecodeTick? cq = null;
            DecodeTick? inbound = null;
            DecodeTick? mention = null;
            // A single newest-first pass keeps the first exchange CQ, the first other exchange row
            // (which can be an older CQ), and the first row that only mentions the call; the
            // result takes them in that order.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var d = list[i];
                string work = Ft8Console.ExtractWorkCall(d.Message, myCall);
                bool exchange = Ft8Console.SameCall(work, dx) ||
                                Ft8Console.SameCall(d.DxCall, dx);
                if (exchange)
                {
                    if (cq == null && Ft8Console.LooksCq(d.Message))
                        cq = d;
                    else if (inbound == null)
                        inbound = d;
                }
                else if (mention == null && MessageHasCall(d.Message, dx))
                    mention = d;
            }

            return cq ?? inbound ?? mention;
        }

        private static bool MessageHasCall(string message, string dx)
        {
            // A null separator splits on any whitespace, and each upper-cased word is compared
            // with SameCall.
            var words = (message ?? "").Trim().ToUpperInvariant().Split(
                (char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var w in words)
            {
                if (Ft8Console.SameCall(w, dx)) return true;
            }
            return false;
        }

        internal static void AgeNewFlag(List<DecodeTick> list, DecodeTick incoming)
        {
            uint slot = incoming.TimeMs % 86_400_000u;
            foreach (var d in list)
            {
                // Every row with a different TimeMs loses its new flag, while rows from the same
                // time, including the incoming one, keep theirs.
                if (d.TimeMs % 86_400_000u != slot)
                    d.IsNew = false;
            }
        }
    }
}
