using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HamCommandCenter.Core;

/// <summary>
/// The standard FT8/FT4 QSO conductor.
///
/// One operation at a time. Picking a station loads the canonical six-message set and
/// starts at Tx2; every decode exchanged with that station advances the phase toward the
/// close. The radio's own state (DX call, queued Tx message, report) is pulled in by
/// <see cref="SyncFromRadio"/>, which keeps the six messages and the current Tx in step
/// with what is actually on the air. CQ and free text live in Tx6.
/// </summary>
public sealed class Ft8Console
{
    /// <summary>
    /// Raised on every Status assignment, including unchanged text. The Apply* helpers compare
    /// first to avoid repeat events.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>CQ activity tag used when the operator wants a plain CQ with nothing between CQ and the call.</summary>
    public const string NoCqTag = "NONE";

    /// <summary>Current phase: idle, cq, calling, grid, report, rreport, confirmed, logged.</summary>
    public string Phase { get; private set; } = "idle";

    /// <summary>The last non-CQ message the radio had queued.</summary>
    public string LastTxMessage { get; private set; } = "";

    public string DxCall { get; private set; } = "";

    public string DxGrid { get; private set; } = "";

    /// <summary>CQ activity being made or last replied to: DX, POTA, SOTA, IOTA, WWFF.</summary>
    public string Activity { get; private set; } = "DX";

    private string _status = DigiText.T("ft8.statusWait");

    public string Status
    {
        get => _status;
        private set
        {
            _status = value;
            StatusChanged?.Invoke(value);
        }
    }

    /// <summary>The committed six copies of the current exchange — exactly TX1..TX6.</summary>
    public string[] Messages { get; private set; } = { "", "", "", "", "", "" };

    /// <summary>True while a real QSO is under way, false in idle / cq / logged.</summary>
    public bool QsoStarted
    {
        get
        {
            string p = Phase;
            return p == "calling" || p == "grid" || p == "report" || p == "rreport" || p == "confirmed";
        }
    }

    /// <summary>True when the current work began from a CQ reply.</summary>
    public bool FromCq { get; private set; }

    /// <summary>Current Tx slot within the committed six messages: 0 when idle, 6 for CQ / free text.</summary>
    public int TxIndex { get; private set; }
    /// <summary>
    /// Back to idle with nothing in the box (station deselected, CQ stopped). Any half-finished QSO
    /// is abandoned — the Tx1..Tx6 are cleared so a leftover T6 (<c>CQ …</c>) can't keep us latched
    /// back into calling CQ on the next underfill.
    /// </summary>
    public void Reset(string? status = null)
    {
        Phase = "idle";
        FromCq = false;
        TxIndex = 0;
        LastTxMessage = "";
        DxCall = "";
        DxGrid = "";
        Messages = new[] { "", "", "", "", "", "" };
        Activity = "DX";
        Status = status ?? DigiText.T("ft8.ready");
    }

    /// <summary>Leave the QSO entirely — the box was cleared, so there's nothing coherent left to hold.</summary>
    public void Abandon(string? status = null)
    {
        // Unlike Reset, this keeps Activity and FromCq.
        Phase = "idle";
        TxIndex = 0;
        LastTxMessage = "";
        DxCall = "";
        DxGrid = "";
        Messages = new[] { "", "", "", "", "", "" };
        Status = status ?? DigiText.T("ft8.ready");
    }

    /// <summary>Begin answering a station. Loads the canonical six-message set and starts at Tx2 unless a Tx is given.</summary>
    public void StartWork(string dxCall, string dxGrid, string myCall, string myGrid, int snr,
        string? status = null, string activity = "DX", bool fromCq = false, int? txIndex = null)
    {
        Activity = NormalizeActivity(activity);
        var call = (dxCall ?? "").Trim().ToUpperInvariant();
        // Tx1 is never an entry point; any lower or missing index starts at Tx2.
        int entry = txIndex ?? 2;
        if (entry < 2) entry = 2;
        // Picking the station already being worked, with no Tx given, keeps its current Tx.
        if (!txIndex.HasValue && SameCall(DxCall, call)
            && TxIndex is >= 2 and <= 5 && Phase is not ("idle" or "cq" or "logged"))
            entry = TxIndex;
        DxCall = call;
        DxGrid = ShortGrid(dxGrid);
        FromCq = fromCq;
        TxIndex = entry;
        // Because >= 5 is tested first, an entry of 6 or more also lands in "confirmed".
        Phase = entry switch
        {
            >= 5 => "confirmed",
            4 => "rreport",
            3 => "report",
            2 => "grid",
            _ => "calling"
        };
        Messages = BuildMessages(DxCall, myCall, myGrid, snr, Activity);
        Status = status ?? (fromCq ? DigiText.T("ft8.autoFor", DxCall) : DigiText.T("ft8.callingFor", DxCall));
    }

    /// <summary>Start calling CQ.</summary>
    public void StartCq(string myCall, string myGrid, string activity = "DX")
    {
        Activity = NormalizeActivity(activity);
        DxCall = ""; DxGrid = "";
        FromCq = false;
        Phase = "cq";
        TxIndex = 6;
        LastTxMessage = "";
        // Only Tx6 is filled, so matching a queued message against this set can only find slot 6.
        Messages = new[] { "", "", "", "", "", BuildCq(myCall, myGrid, Activity) };
        Status = "CQ " + Activity + " · " + Messages[5];
    }

    /// <summary>Mark the QSO with the given station as logged.</summary>
    public void MarkLogged(string dxCall)
    {
        if (string.IsNullOrWhiteSpace(dxCall)) return;
        var call = dxCall.Trim().ToUpperInvariant();
        // Only seal the book we are actually holding.
        if (string.IsNullOrEmpty(DxCall) || SameCall(DxCall, call))
            Phase = "logged";
        // The status reports the log even when a different held call left the phase unchanged.
        Status = DigiText.T("ft8.qsoLoggedFor", call);
    }

    /// <summary>
    /// Advance the phase from a decode exchanged between us and the station we are working. The last
    /// token decides: a close, an R-report, a report or a grid. The phase never moves backwards.
    /// </summary>
    public void NoteDecode(DecodeTick tick, string myCall)
    {
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(myCall) || string.IsNullOrEmpty(DxCall)) return;
        // Only a QSO under way advances; a late decode never reopens CQ, idle or a logged QSO.
        if (Phase is "idle" or "cq" or "logged") return;

        var tok = (tick.Message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two calls cannot be an exchange between us and the DX.
        if (tok.Length < 2) return;

        bool atMe = SameCall(tok[0], myCall) && SameCall(tok[1], DxCall);        // DX -> us
        bool fromDx = SameCall(tok[0], DxCall) && SameCall(tok[1], myCall);      // us -> DX
        if (!atMe && !fromDx) return;

        // A line of just two calls has no payload, so none of the tests below match and the phase
        // stays.
        var last = tok.Length >= 3 ? tok[^1] : "";
        if (last is "RR73" or "RRR") { Advance("confirmed", 5, "RR73 · " + DxCall); return; }
        if (last == "73") { Advance("confirmed", 5, "73 · " + DxCall); return; }
        // The R-report test must come before the plain report test, because "R-07" does not start
        // with '-'.
        if (last.StartsWith("R+", StringComparison.Ordinal) || last.StartsWith("R-", StringComparison.Ordinal))
        { Advance("rreport", 4, DigiText.T("ft8.rReportFrom", DxCall)); return; }
        if (last.StartsWith('+') || last.StartsWith('-')) { Advance("report", 3, DigiText.T("ft8.reportFrom", DxCall, last)); return; }
        // LooksGrid rejects "RR73", so a close can never be taken for a grid here.
        if (LooksGrid(last))
        {
            DxGrid = ShortGrid(last);
            Advance("grid", 2, DigiText.T("ft8.gridFrom", DxGrid, DxCall));
        }
    }

    public void SetStatus(string text) => Status = text;

    /// <summary>The worked call out of a decode: <c>DX Me grid</c> → DX, <c>CQ DX grid</c> → DX,
    /// <c>CQ CA DX grid</c> → DX, <c>Me DX grid</c> → DX. Reads past CQ / QRZ and any CQ-activity
    /// word; in a directed line it takes the call that is not mine.</summary>
    public static string ExtractWorkCall(string message, string myCall)
    {
        var tok = (message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length == 0) return "";
        myCall = (myCall ?? "").Trim().ToUpperInvariant();

        if (tok[0] is "CQ" or "QRZ")
        {
            for (int i = 1; i < tok.Length; i++)
            {
                // Look-ahead lets a short call-like word count as a postal only when a call
                // follows it.
                var next = i + 1 < tok.Length ? tok[i + 1] : "";
                if (IsCqDirective(tok[i], next)) continue;        // a CQ postal, not a call
                if (LooksLikeCall(tok[i])) return StripHash(tok[i]);
            }
            return "";
        }

        // Both calls are returned without hash brackets.
        var first = LooksLikeCall(tok[0]) ? StripHash(tok[0]) : "";
        var second = tok.Length >= 2 && LooksLikeCall(tok[1]) ? StripHash(tok[1]) : "";
        if (myCall.Length > 0)
        {
            // One of the pair is me; the other is the station.
            if (first.Length > 0 && SameCall(first, myCall) && second.Length > 0) return second;
            if (second.Length > 0 && SameCall(second, myCall) && first.Length > 0) return first;
        }
        // Neither call is known to be mine, so the second call is preferred.
        if (second.Length > 0) return second;
        if (first.Length > 0) return first;

        // Last resort for a lone call that fails every structural test.
        var lone = StripHash(tok[0]);
        // Only the first token is retried, under Callsign.IsReal's rules rather than
        // LooksLikeCall's.
        return IsRealCall(lone) ? lone : "";
    }

    /// <summary>True for a CQ line carrying my call, or a line directed with my call in second place.</summary>
    public static bool IsOwnTransmit(string message, string myCall)
    {
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        // Anything under 3 characters can never pass LooksLikeCall, so it is rejected up front.
        if (myCall.Length < 3) return false;
        var tok = (message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length == 0) return false;
        if (tok[0] is "CQ" or "QRZ")
            return tok.Any(t => LooksLikeCall(t) && SameCall(t, myCall));
        // In a directed line my own transmission carries my call second, e.g. "K1ABC MYCALL -07".
        return tok.Length >= 2 && LooksLikeCall(tok[1]) && SameCall(tok[1], myCall);
    }

    /// <summary>The canonical six-message QSO set: every Tx we would ever send, in slot order.</summary>
    public static string[] BuildMessages(string dx, string myCall, string myGrid, int snr, string activity = "DX")
    {
        dx = (dx ?? "").Trim().ToUpperInvariant();
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        // With no DX only Tx6 (the CQ) is set, and Tx1..Tx5 stay "".
        if (string.IsNullOrEmpty(dx))
            return new[] { "", "", "", "", "", BuildCq(myCall, myGrid, activity) };
        var grid = ShortGrid(myGrid);
        // Clamped to -50..+49 so the report is always a sign and two digits; for example, 60
        // becomes "+49".
        if (snr > 49) snr = 49;
        if (snr < -50) snr = -50;
        var rst = FormatSnr(snr);
        // Trim drops the trailing space when my grid is empty, e.g. "K1ABC W9XYZ".
        return new[]
        {
            $"{dx} {myCall} {grid}".Trim(),                                  // TX1 OUTGOING CALL
            $"{dx} {myCall} {rst}".Trim(),                                   // TX2 SIGNAL REPORT
            $"{dx} {myCall} R{rst}".Trim(),                                  // TX3 R REPORT
            $"{dx} {myCall} RR73".Trim(),                                    // TX4 FINAL
            $"{dx} {myCall} 73".Trim(),                                      // TX5 END
            BuildCq(myCall, myGrid, activity)                                // TX6 CQ / FREE TEXT
        };
    }

    /// <summary>A TX6 edit: empty text or <c>CQ …</c> is CQ (with the activity postal it names); any other
    /// text is free text, used as-is. FT8/FT4 free text is ≤ 13 chars, so longer free text is cut.</summary>
    public void ApplyTx6(string text, string myCall, string myGrid)
    {
        text = (text ?? "").Trim().ToUpperInvariant();
        if (text.Length == 0 || LooksCq(text))
        {
            // Empty text names no tag, so the current Activity carries over. A typed CQ line
            // always yields a tag, "DX" when none is named.
            StartCq(myCall, myGrid, ParseCqTag(text, myCall) is { Length: > 0 } p ? p : Activity);
            if (text.Length > 0) Messages[5] = text;                        // keep the tag the operator typed
            Status = "CQ " + Activity + " · " + Messages[5];
            return;
        }
        // Free text is cut to its first 13 characters. Activity is left as it was.
        if (text.Length > 13) text = text[..13];
        DxCall = ""; DxGrid = "";
        FromCq = false;
        Phase = "cq";
        TxIndex = 6;
        LastTxMessage = "";
        Messages = new[] { "", "", "", "", "", text };
        Status = text;
    }

    // ---- CQ postal -----------------------------------------------------

    /// <summary>
    /// The activity postal out of a CQ line: <c>CQ DX CALL GRID</c> → "DX", <c>CQ POTA CALL GRID</c> →
    /// "POTA", <c>CQ MYCALL GRID</c> → "NONE", <c>CQ DE CALL GRID</c> → "DX". A call leads the exchange, so
    /// nothing after it is a postal. Not a CQ line → "".
    /// </summary>
    public static string ParseCqTag(string text, string myCall)
    {
        var tok = (text ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length == 0 || tok[0] is not ("CQ" or "QRZ")) return "";
        myCall = (myCall ?? "").Trim().ToUpperInvariant();

        for (int i = 1; i < tok.Length; i++)
        {
            var call = StripHash(tok[i]);
            var next = i + 1 < tok.Length ? tok[i + 1] : "";
            // A grid ends the search, since a postal must come before the grid.
            if (LooksGrid(call)) break;
            // My own call as the first word after CQ means no postal at all: "CQ MYCALL FN42"
            // gives NONE.
            if (i == 1 && myCall.Length > 0 && LooksLikeCall(call) && SameCall(call, myCall)) return NoCqTag;
            // With no own call known, any call-like word ends the search.
            if (LooksLikeCall(call) && (myCall.Length == 0 || SameCall(call, myCall))) break;
            // NormalizeActivity caps the tag at four characters and turns non-alphanumeric tags
            // into "DX".
            if (IsCqDirective(call, next)) return NormalizeActivity(call);
            if (LooksLikeCall(call)) break;                      // someone else's call came first: no postal named
        }
        // No postal found, including "CQ" alone, reads as DX.
        return "DX";
    }

    /// <summary>TX6 on the air for a CQ: NONE => <c>CQ &lt;call&gt; grid</c>; otherwise <c>CQ &lt;postal&gt; &lt;call&gt; grid</c>.</summary>
    public static string BuildCq(string myCall, string myGrid, string activity = "DX")
    {
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        activity = NormalizeActivity(activity);
        var grid = ShortGrid(myGrid);
        // NONE leaves the postal out entirely. Empty parts are omitted rather than left as double
        // spaces.
        if (activity == NoCqTag)
            return myCall.Length == 0 ? "CQ"
                : grid.Length == 0 ? $"CQ {myCall}"
                : $"CQ {myCall} {grid}";
        return myCall.Length == 0 ? $"CQ {activity}"
             : grid.Length == 0 ? $"CQ {activity} {myCall}"
             : $"CQ {activity} {myCall} {grid}";
    }

    /// <summary>
    /// A CQ as free text of at most 13 characters: the grid is dropped and the postal is shortened
    /// (or left out) until <c>CQ &lt;postal&gt; &lt;call&gt;</c> fits. A call that never fits is sent alone.
    /// </summary>
    public static string BuildCqFreeText(string myCall, string activity = "DX")
    {
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        activity = NormalizeActivity(activity);
        // An 11-character call gives "CQ " plus 11, which is 14 characters, so the call is sent
        // alone.
        if (activity == NoCqTag)
            return Fit13(myCall.Length == 0 ? "CQ" : $"CQ {myCall}", myCall);
        if (myCall.Length == 0) return Fit13($"CQ {activity}", "CQ");
        // Worked example: POTA with W1ABC/P gives "CQ POTA W1ABC/P" (15 characters, too long),
        // then "CQ PO W1ABC/P" (13 characters, fits).
        foreach (var tag in FreeTextTags(activity))
        {
            var text = tag.Length == 0 ? $"CQ {myCall}" : $"CQ {tag} {myCall}";
            if (text.Length <= 13) return text;
        }
        return myCall;                                  // an over-long call leaves no room for "CQ"
    }

    /// <summary>Postals offered for one contact, longest first, ending at the bare call.</summary>
    private static IEnumerable<string> FreeTextTags(string activity)
    {
        yield return activity;
        // Tags of one or two characters get no shortened form and go straight to the bare call.
        if (activity == "POTA") yield return "PO";
        else if (activity == "SOTA") yield return "SO";
        else if (activity == "IOTA") yield return "IO";
        else if (activity == "WWFF") yield return "WW";
        else if (activity.Length > 2) yield return activity[..2];
        yield return "";
    }

    private static string Fit13(string preferred, string fallback) =>
        preferred.Length <= 13 ? preferred : fallback;

    // ---- helpers -------------------------------------------------------

    /// <summary>Free-text postal after CQ, used when TX6 is edited or a call is worked from a CQ line.</summary>
    public static bool IsCqDirective(string token) => IsCqDirective(token, null);

    /// <summary>
    /// A word after <c>CQ</c> that names an activity rather than a station. One or two characters, the
    /// known postals (QRP, ANT, POTA, SOTA, IOTA, WWFF, BOTA, COTA, TEST) and any short word that does not
    /// look like a call qualify; a short call-like word counts only when a call follows it.
    /// Five characters or more never do.
    /// </summary>
    public static bool IsCqDirective(string token, string? next)
    {
        token = StripHash(token);
        // Empty tokens and words of five or more characters are never postals. Words of one or two
        // characters always are.
        if (token.Length is > 4 or 0) return false;
        if (token.Length <= 2) return true;
        switch (token)
        {
            case "QRP": case "ANT": case "POTA": case "SOTA": case "IOTA": case "WWFF":
            case "BOTA": case "COTA": case "TEST":
                return true;
        }
        // A word that is not call-shaped, such as one with no digit, is taken as a postal.
        if (!LooksLikeCall(token)) return true;
        // "CQ K1A W9XYZ" makes K1A a postal, while "CQ K1A FN42" leaves K1A as the calling
        // station.
        return LooksLikeCall(next);                      // a postal precedes the call it names
    }

    /// <summary>An activity tag to trust: short, all-alphanumeric, and not one of the words CQ itself carries.</summary>
    public static string NormalizeActivity(string? activity)
    {
        activity = (activity ?? "DX").Trim().ToUpperInvariant();
        // Words that CQ itself carries are not activities and fall back to DX.
        if (activity.Length == 0 || activity is "CQ" or "QRZ" or "DE") return "DX";
        // Longer tags are cut, so "POTAX" becomes "POTA".
        if (activity.Length > 4) activity = activity[..4];
        // Any punctuation, such as "P/T", rejects the whole tag in favour of DX.
        foreach (var c in activity)
            if (!char.IsLetterOrDigit(c)) return "DX";
        return activity;
    }

    public static string ShortGrid(string? grid)
    {
        grid = (grid ?? "").Trim().ToUpperInvariant();
        // "FN42AB" becomes "FN42". A shorter value such as "FN" is returned unchanged, not
        // rejected.
        return grid.Length < 4 ? grid : grid[..4];
    }

    public static bool SameGrid4(string? a, string? b)
    {
        var x = ShortGrid(a ?? string.Empty);
        var y = ShortGrid(b ?? string.Empty);
        // Both values need a full four-character square, so two empty or short grids never count
        // as equal.
        return x.Length >= 4 && y.Length >= 4 && x == y;
    }

    /// <summary>
    /// Remote grid for distance / merge: the last grid on the message first, then the tick grid,
    /// skipping any that equals my own grid.
    /// </summary>
    public static string RemoteGrid(string message, string tickGrid, string myGrid)
    {
        var myGrid4 = ShortGrid(myGrid ?? string.Empty);

        // The grid in the message wins over the tick grid. Candidates shorter than four characters
        // are skipped.
        foreach (var candidate in new[] { LastGridToken(message), tickGrid })
        {
            var grid4 = ShortGrid(candidate ?? string.Empty);
            if (grid4.Length < 4) continue;
            // Our own grid is skipped, so a line echoing it never yields a distance to ourselves.
            if (myGrid4.Length >= 4 && grid4 == myGrid4) continue;
            return grid4;
        }

        return "";
    }

    /// <summary>
    /// Effective DX target for live distances / route paint: nothing while calling CQ; the work call
    /// during a QSO; otherwise the call in a directed message on the air, the last work call, or the
    /// radio's DX call.
    /// </summary>
    public static string LiveDxCall(
        string me,
        string ft8Dx,
        bool qsoStarted,
        string txMessage,
        bool onAir,
        string lastWork,
        string radioDx)
    {
        ft8Dx = (ft8Dx ?? "").Trim().ToUpperInvariant();
        lastWork = (lastWork ?? "").Trim().ToUpperInvariant();
        radioDx = (radioDx ?? "").Trim().ToUpperInvariant();
        if (txMessage is null) txMessage = "";

        // CQ — never distance to anyone, even with a stale work call.
        if (LooksCq(txMessage)) return "";

        // Normal case: the session already has the work call.
        if (qsoStarted && ft8Dx.Length >= 3) return ft8Dx;

        // A directed message on the air names the station.
        if (onAir && LooksDirected(txMessage))
        {
            var work = ExtractWorkCall(txMessage, me);
            if (work.Length >= 3) return work;
        }

        // The length of 3 in these tests is the shortest length LooksLikeCall accepts.
        if (ft8Dx.Length >= 3) return ft8Dx;

        // The last work call only counts inside a QSO, and the radio's DX field only while a
        // directed line is on the air.
        if (qsoStarted && lastWork.Length >= 3) return lastWork;
        if (onAir && LooksDirected(txMessage) && radioDx.Length >= 3) return radioDx;

        return "";
    }

    /// <summary>Rightmost grid locator (4- or 6-char) on a decode line, or "" when there is none.</summary>
    private static string LastGridToken(string message)
    {
        var tok = (message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        for (int i = tok.Length - 1; i >= 0; i--)
            if (LooksGrid(tok[i])) return tok[i];
        return "";
    }

    /// <summary>True for the tokens that end a QSO on the air: RR73, RRR and 73.</summary>
    public static bool IsCloseToken(string token)
    {
        var t = (token ?? "").Trim().ToUpperInvariant();
        return t is "RR73" or "RRR" or "73";
    }

    /// <summary>Case-insensitive, and tolerant of the <c>&lt;...&gt;</c> brackets hashed calls arrive in.</summary>
    public static bool SameCall(string a, string b)
    {
        a = StripHash(a);
        b = StripHash(b);
        // An empty side never matches, even when both sides are empty.
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;

        // One station's call comes in several shapes (CALL, CALL/P, CALL/7): the base call
        // is the callsign, the part after the slash a modifier.
        var ca = Callsign.Canonical(a);
        var cb = Callsign.Canonical(b);
        // Both canonical forms must be non-empty to match.
        if (ca.Length > 0 && ca == cb) return true;

        var ha = HomeCall(a);
        var hb = HomeCall(b);
        // Example: "W1ABC/P" and "W1ABC" share the home call W1ABC. Home calls under three
        // characters never match.
        return ha.Length >= 3 && ha == hb;
    }

    /// <summary>A callsign shape: 3..12 letters and digits (slashes allowed) with at least one of each,
    /// and not a grid or a CQ / close word.</summary>
    public static bool LooksLikeCall(string token)
    {
        token = StripHash(token);
        if (token.Length is < 3 or > 12) return false;
        if (token is "CQ" or "QRZ" or "DE" or "RR73" or "RRR" or "73") return false;
        // Grids such as "FN42" have letters and digits, so they must be excluded before the shape
        // test.
        if (LooksGrid(token)) return false;

        bool hasLetter = false, hasDigit = false;
        foreach (var c in token)
        {
            // Slashes count toward the 3..12 length but not toward the letter and digit
            // requirement.
            if (c == '/') continue;
            if (char.IsLetter(c)) hasLetter = true;
            else if (char.IsDigit(c)) hasDigit = true;
            else return false;
        }
        return hasLetter && hasDigit;
    }

    public static bool IsRealCall(string token) => Callsign.IsReal(token);

    /// <summary>True when the decode line carries at least one real call.</summary>
    public static bool IsShownDecode(string message)
    {
        foreach (var raw in (message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
        {
            var t = raw.Trim().TrimEnd(';', ',', '.');
            if (IsRealCall(t)) return true;
        }
        return false;
    }

    /// <summary>A hashed call back to the plain form: <c>&lt;CALL/P&gt;</c> → <c>CALL/P</c>.</summary>
    public static string PlainCall(string call) => StripHash(call);

    private static string StripHash(string token) => Callsign.StripHash(token);

    /// <summary>The home call of a modified one: the longest call-like part around the slashes
    /// (<c>CALL/P</c> → CALL). A bare call is its own home call.</summary>
    private static string HomeCall(string call)
    {
        if (!call.Contains('/')) return call;
        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? best = null;
        foreach (var p in parts)
        {
            if (!LooksLikeCall(p)) continue;
            // Example: "VE3/W1ABC" gives W1ABC. On a tie in length, the first part wins.
            if (best is null || p.Length > best.Length) best = p;     // the longest call is the home call
        }
        // When no part looks like a call, the canonical form is used instead.
        return best ?? Callsign.Canonical(call);
    }

    /// <summary>A close line between us and another station: <c>&lt;theirs&gt; &lt;mine&gt; RR73 / RRR / 73</c>.</summary>
    public static bool TryCloseQso(string message, string myCall, out string dx, out string token)
    {
        dx = ""; token = "";
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        var tok = (message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length < 3 || string.IsNullOrEmpty(myCall)) return false;
        if (!IsCloseToken(tok[^1])) return false;

        token = tok[^1];
        // dx is returned exactly as it arrives, hash brackets included.
        if (SameCall(tok[1], myCall) && LooksLikeCall(tok[0])) { dx = tok[0]; return true; }
        if (SameCall(tok[0], myCall) && LooksLikeCall(tok[1])) { dx = tok[1]; return true; }
        return false;
    }

    /// <summary>
    /// A decode aimed at us: <c>&lt;me&gt; &lt;them&gt; [report]</c>, not a close.
    /// </summary>
    public static bool TryParseAnswerToMe(string message, string myCall, out string theirCall, out string extra)
    {
        theirCall = ""; extra = "";
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        var tok = (message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length < 2 || string.IsNullOrEmpty(myCall)) return false;
        if (tok[0] is "CQ" or "QRZ" or "DE") return false;
        if (!SameCall(tok[0], myCall)) return false;
        if (!LooksLikeCall(tok[1]) || SameCall(tok[1], myCall)) return false;
        if (tok.Length >= 3 && IsCloseToken(tok[^1])) return false;     // a close, not an exchange

        theirCall = tok[1];
        // Only the third token is kept: "ME DX R-07" gives "R-07", and any fourth token is
        // ignored.
        extra = tok.Length >= 3 ? tok[2] : "";
        return true;
    }

    /// <summary>True when we are calling CQ (phase or on-the-air text) and the decode answers us.</summary>
    public static bool ShouldLatchCqAnswer(string phase, string txMessage, string decode, string myCall)
    {
        // Either our phase or the text on the air being CQ is enough to count as calling CQ.
        if (!string.Equals(phase, "cq", StringComparison.OrdinalIgnoreCase) && !LooksCq(txMessage))
            return false;
        return TryParseAnswerToMe(decode, myCall ?? "", out _, out _);
    }

    /// <summary>
    /// Prefix test: any text starting with "CQ" counts, including a bare "CQ".
    /// </summary>
    public static bool LooksCq(string message) =>
        (message ?? "").Trim().ToUpperInvariant().StartsWith("CQ", StringComparison.Ordinal);

    /// <summary>
    /// True when a decode's time of day (ms since UTC midnight) is no more than <paramref name="slackMs"/>
    /// behind <paramref name="utcNow"/>; 20 s when no slack is given. Wraps midnight.
    /// </summary>
    public static bool IsLiveDecode(uint timeMs, DateTime utcNow, int slackMs)
    {
        if (slackMs <= 0) slackMs = 20000;
        long nowMs = (long)utcNow.TimeOfDay.TotalMilliseconds;
        // Times past one day are folded back into a single day.
        long decMs = timeMs % 86_400_000u;
        long age = nowMs - decMs;
        // Example: now is 00:00:05 (5000) and the decode is at 23:59:55 (86,395,000). The age
        // wraps to 10,000 ms, so the decode is live. A decode even 1 s in the future wraps to
        // about a day old and is not live.
        if (age < 0) age += 86_400_000L;
        return age <= slackMs;
    }

    // ---- report / rprt arithmetic --------------------------------------

    /// <summary>The number behind a FT8 report: <c>-12</c> → -12, <c>R-07</c> → -7, <c>+05</c> → 5, <c>RR73</c> → 0.</summary>
    public static int ParseReportSnr(string report)
    {
        var r = (report ?? "").Trim().ToUpperInvariant();
        if (r.Length == 0 || IsCloseToken(r)) return 0;
        // A lone "R" stays "R", fails to parse, and gives 0.
        if (r.StartsWith('R') && r.Length > 1) r = r[1..];
        if (int.TryParse(r, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int v))
        {
            if (v > 49) v = 49;
            if (v < -50) v = -50;
            return v;
        }
        return 0;
    }

    /// <summary>How a number prints as a report on its own: <c>-15</c>, <c>+04</c>, <c>+12</c>.</summary>
    public static string FormatSnr(int snr)
    {
        if (snr > 49) snr = 49;
        if (snr < -50) snr = -50;
        // The "+00;-00" format prints zero with the first section: 0 gives "+00", 4 gives "+04",
        // -15 gives "-15".
        return snr.ToString("+00;-00", CultureInfo.InvariantCulture);
    }

    /// <summary>A signal token: <c>-15</c>, <c>+05</c>, <c>R-07</c>, but not a grid and not a close.</summary>
    public static bool LooksReport(string token)
    {
        var t = (token ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0 || IsCloseToken(t)) return false;
        // Grids and call-like words fail the integer parse. A bare number such as "1" still counts
        // as a report.
        if (t.StartsWith('R') && t.Length > 1) t = t[1..];
        return int.TryParse(t, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out _);
    }

    // ---- radio -> session ----------------------------------------------

    /// <summary>
    /// Pull the radio's conversation state into the six-message plan. Precedence:
    ///
    ///   1. A CQ queued on the radio (or our CQ with nothing directed queued) → CQ.
    ///   2. A logged QSO with the same (or no) DX call → only overlay the queued Tx.
    ///   3. A DX call in the box or a directed message queued → work that station, matching the
    ///      queued Tx message against the canonical set to find the Tx slot.
    ///   4. Otherwise → overlay the queued Tx on the current set.
    ///
    /// Returns true when anything visible changed.
    /// </summary>
    public bool SyncFromRadio(RadioStatus st, string myCall, string myGrid, string activity)
    {
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        // Without our own grid, the radio's DE grid is used instead.
        if (string.IsNullOrWhiteSpace(myGrid)) myGrid = st.DeGrid;
        activity = NormalizeActivity(activity);

        var dx = (st.DxCall ?? "").Trim().ToUpperInvariant();
        // A DX field holding our own call is treated as empty.
        if (SameCall(dx, myCall)) dx = "";

        // tx keeps the radio's case here; the matchers uppercase it themselves.
        var tx = (st.TxMessage ?? "").Trim();
        var report = (st.Report ?? "").Trim();
        var grid = ShortGrid(st.DxGrid);

        // ---- 1. CQ on the air -------------------------------------------
        if (LooksCq(tx))
            return ApplyCqFromRadio(tx, myCall, myGrid, activity, st);

        // While our CQ runs, a blank or non-directed queued message keeps our Tx6 line rather than
        // the built CQ.
        if (Phase == "cq" && !LooksDirected(tx))
        {
            var cqLine = Messages.Length > 5 && !string.IsNullOrWhiteSpace(Messages[5])
                ? Messages[5]
                : BuildCq(myCall, myGrid, activity);
            return ApplyCqFromRadio(cqLine, myCall, myGrid, activity, st);
        }

        // ---- 2. QSO closed ------------------------------------------------
        if (Phase == "logged")
        {
            // Logged with a different DX call falls through to step 3 and starts work with the new
            // station.
            if (string.IsNullOrEmpty(dx) || SameCall(dx, DxCall))
            {
                var advanced = OverlayCurrentTx(tx, report);
                return ApplyChipStatus(st) || advanced;
            }
        }

        // ---- 3. A conversation in the box / on the air -----------------
        // A directed message on the air names the station even if the radio field is blank.
        if (!string.IsNullOrEmpty(dx) || LooksDirected(tx))
        {
            // Directed text on the air takes precedence over the radio's DX field.
            var workDx = LooksDirected(tx) ? ExtractWorkCall(tx, myCall) : dx;
            if (string.IsNullOrEmpty(workDx)) workDx = dx;
            if (string.IsNullOrEmpty(workDx))
            {
                // Directed line without DX in the field and no inferable call: keep CQ.
                if (Phase == "cq") return ApplyChipStatus(st);
                var advanced = OverlayCurrentTx(tx, report);
                return ApplyChipStatus(st) || advanced;
            }

            // Transmitting or merely enabled both count as on the air.
            var onAir = st.Transmitting || st.TxEnabled;
            var sessionWorkingDx = !string.IsNullOrEmpty(DxCall)
                && Phase is not ("idle" or "cq" or "logged");
            var dxFieldDrivesWork = Phase == "cq" && LooksDirected(tx);
            // Off the air, this only refreshes the chip, unless it confirms the station already
            // being worked.
            if (!onAir && !dxFieldDrivesWork)
            {
                // Their call is in the box but nothing on air and no inferable CQ work.
                if (!sessionWorkingDx || !SameCall(workDx, DxCall))
                    return ApplyChipStatus(st);
            }

            // A QSO that began from our CQ is still FromCq until we log it.
            var fromCq = Phase == "cq" || FromCq;
            return ApplyWorkFromRadio(workDx, grid, myCall, myGrid, report, tx, activity, fromCq, st);
        }

        // ---- 4. Free text / idle / logged overlay -----------------------
        if (Phase == "cq")                                       // free-text CQ, empty box
            return ApplyChipStatus(st);
        var appliedOverlay = OverlayCurrentTx(tx, report);
        return ApplyChipStatus(st) || appliedOverlay;
    }

    private bool ApplyCqFromRadio(string txMsg, string myCall, string myGrid, string activity, RadioStatus st)
    {
        var cq = txMsg.ToUpperInvariant();
        // An ordinal comparison is enough because cq is already uppercase.
        bool same = Phase == "cq" && string.Equals(Messages[5], cq, StringComparison.Ordinal);
        if (!same)
        {
            // StartCq clears the DX state; Tx6 is then overwritten with the radio's exact line.
            StartCq(myCall, myGrid, activity);
            Messages[5] = cq;
        }
        var want = ChipStatus(st, "CQ " + Activity + " · " + cq);
        // Returns false only when both the CQ line and the chip are unchanged.
        if (same && want == Status) return false;
        Status = want;
        return true;
    }

    private bool ApplyChipStatus(RadioStatus st)
    {
        var want = ChipStatus(st, Status);
        if (want == Status) return false;
        Status = want;
        return true;
    }

    /// <summary>The chip: the message the radio actually has loaded, with whether it is on the air.</summary>
    public static string ChipStatus(RadioStatus st, string fallback)
    {
        var tx = (st.TxMessage ?? "").Trim();
        // Transmitting takes precedence over TxEnabled.
        if (st.Transmitting) return string.IsNullOrEmpty(tx) ? "TX" : "TX · " + tx;
        if (st.TxEnabled) return string.IsNullOrEmpty(tx) ? DigiText.T("ft8.enableTx") : DigiText.T("ft8.enableTxFor", tx);
        return fallback;
    }

    /// <summary>True when any token in a decode line is the station we are working.</summary>
    public bool MessageMentionsDx(string message)
    {
        if (string.IsNullOrEmpty(DxCall)) return false;
        foreach (var tok in (message ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
        {
            if (SameCall(tok, DxCall)) return true;
        }
        return false;
    }

    private bool ApplyWorkFromRadio(string dx, string dxGrid, string myCall, string myGrid,
        string report, string txMsg, string activity, bool fromCq, RadioStatus st)
    {
        var snr = ParseReportSnr(report);
        string[] msgs = BuildMessages(dx, myCall, myGrid, snr, activity);
        int matched = MatchTxIndex(msgs, txMsg, report);
        // The radio's exact text replaces the canonical line, so a different report number shows
        // as queued.
        if (matched is >= 1 and <= 6 && !string.IsNullOrEmpty(txMsg))
            msgs[matched - 1] = txMsg.Trim().ToUpperInvariant();
        // Recorded before the fallback below, so a directed queued line also serves as its own
        // last message.
        RememberTxMessage(txMsg);

        int idx = TxIndex;
        if (matched > 0) idx = matched;
        else if (!string.IsNullOrEmpty(LastTxMessage))
        {
            // Nothing queued matched: the last message the radio had queued still names the Tx slot.
            int lastMatched = MatchTxIndex(msgs, LastTxMessage, report);
            if (lastMatched > 0) idx = lastMatched;
        }
        if (idx <= 0 || idx == 6 || (Phase == "cq" && matched <= 0)) idx = 2;      // Tx6 FREE TEXT / CQ
        if (idx == 1) idx = 2;                                    // TX1 never sent in a standard QSO

        var dxChanged = !SameCall(dx, DxCall);
        var nextPhase = PhaseFromTxIndex(idx, fromCq);
        var txLabel = dx + (idx > 0 ? " · Tx" + idx : "");
        var wantStatus = ChipStatus(st, txLabel);
        // Returns false only when no visible field would change, which avoids repeat status
        // events.
        if (!dxChanged && Messages.Length == 6 && msgs.SequenceEqual(Messages, StringComparer.Ordinal)
            && idx == TxIndex && nextPhase == Phase
            && (string.IsNullOrEmpty(dxGrid) || dxGrid == DxGrid)
            && wantStatus == Status)
            return false;

        Activity = activity;
        DxCall = dx;
        // An empty grid from the radio keeps the grid already known.
        if (!string.IsNullOrEmpty(dxGrid)) DxGrid = dxGrid;
        FromCq = fromCq;
        Messages = msgs;
        TxIndex = idx;
        if (!string.IsNullOrEmpty(txMsg))
        {
            Phase = nextPhase;
            // Runs after Phase is set, so its idle, cq and logged guard sees the new phase.
            InferPhaseFromTx(txMsg, report);
        }
        else Phase = nextPhase;
        Status = ChipStatus(st, DxCall + (TxIndex > 0 ? " · Tx" + TxIndex : ""));
        return true;
    }

    /// <summary>
    /// Overlay the radio's queued Tx onto the current six-message set and phase so TxIndex matches it,
    /// without restarting.
    /// </summary>
    private bool OverlayCurrentTx(string txMsg, string report)
    {
        RememberTxMessage(txMsg);
        // With nothing queued, the last remembered message is used, so TxIndex survives a blank
        // queue between slots.
        var probe = string.IsNullOrEmpty(txMsg) ? LastTxMessage : txMsg;
        int idx = MatchTxIndex(Messages, probe, report);
        // No queued text, no remembered text and no report match: nothing to change.
        if (idx <= 0 && string.IsNullOrEmpty(probe)) return false;

        bool changed = false;
        // The comparison ignores case, so a case-only difference is not reported as a change.
        if (!string.IsNullOrEmpty(txMsg) && idx >= 1 && idx <= Messages.Length
            && !string.Equals(Messages[idx - 1], txMsg.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Messages[idx - 1] = txMsg.Trim().ToUpperInvariant();
            changed = true;
        }

        if (idx > 0)
        {
            int next = idx == 1 ? 2 : idx;                       // TX1 never sent in a standard QSO
            if (next != TxIndex) { TxIndex = next; changed = true; }
        }

        // Runs even without a match, since InferPhaseFromTx returns early on its own when nothing
        // matches.
        InferPhaseFromTx(probe, report);
        return changed;
    }

    private void RememberTxMessage(string txMsg)
    {
        var t = (txMsg ?? "").Trim();
        // CQ lines are never stored, so LastTxMessage only holds directed or free text.
        if (t.Length == 0 || LooksCq(t)) return;
        LastTxMessage = t.ToUpperInvariant();
    }

    public static bool LooksDirected(string txMsg)
    {
        if (string.IsNullOrWhiteSpace(txMsg) || LooksCq(txMsg)) return false;
        var tok = txMsg.Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // The first two tokens must both be call-like, e.g. "K1ABC W9XYZ -07".
        return tok.Length >= 2 && LooksLikeCall(tok[0]) && LooksLikeCall(tok[1]);
    }

    private static bool LooksDirected(string txMsg, string dx, string myCall)
    {
        if (!LooksDirected(txMsg)) return false;
        foreach (var t in txMsg.Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
        {
            if (SameCall(t, dx) || SameCall(t, myCall)) return true;
        }
        return false;
    }

    /// <summary>
    /// Next standard Tx after a decode addressed to us: a close → 5, an R-report → 4, a report → 3,
    /// a grid → 2; anything else (CQ, not addressed to us) → 1, or 2 when Tx1 is skipped.
    /// </summary>
    public static int NextTxAfter(string message, string myCall, bool skipTx1)
    {
        var tx = (message ?? "").Trim().ToUpperInvariant();
        if (tx.Length == 0 || LooksCq(tx)) return skipTx1 ? 2 : 1;
        myCall = (myCall ?? "").Trim().ToUpperInvariant();
        var tok = tx.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // Only lines whose first token is my call count as addressed to me.
        if (myCall.Length <= 0 || tok.Length < 2 || !SameCall(tok[0], myCall))
            return skipTx1 ? 2 : 1;

        var last = tok[^1];
        // Example: "ME DX R-07" gives 4, and "ME DX RR73" gives 5.
        if (last is "RR73" or "RRR" or "73") return 5;
        if (last.StartsWith("R+", StringComparison.Ordinal) || last.StartsWith("R-", StringComparison.Ordinal)) return 4;
        if (last.StartsWith('+') || last.StartsWith('-')) return 3;
        if (LooksGrid(last)) return 2;
        return skipTx1 ? 2 : 1;
    }

    /// <summary>Which committed Tx message matches what the radio has queued (TxMessage first, report as fallback).</summary>
    public static int MatchTxIndex(IReadOnlyList<string>? msgs, string txMsg, string report)
    {
        var tx = (txMsg ?? "").Trim().ToUpperInvariant();
        if (tx.Length > 0)
        {
            // A CQ is slot 6 whatever the committed set holds.
            if (LooksCq(tx)) return 6;
            if (msgs is not null)
            {
                // An exact text match comes first, and only the first six entries are searched.
                for (int i = 0; i < msgs.Count && i < 6; i++)
                    if (string.Equals((msgs[i] ?? "").Trim(), tx, StringComparison.OrdinalIgnoreCase))
                        return i + 1;
            }
            // Falls back to the shape of the last token, e.g. "K1ABC W9XYZ -03" with a different
            // report than the set still gives 2.
            var ttok = tx.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            var tlast = ttok.Length > 0 ? ttok[^1] : "";
            if (tlast is "RR73" or "RRR") return 4;        // Tx4 ends in RR73, Tx5 in 73
            if (tlast == "73") return 5;
            if (tlast.StartsWith("R+", StringComparison.Ordinal) || tlast.StartsWith("R-", StringComparison.Ordinal)) return 3;
            if (tlast.StartsWith('+') || tlast.StartsWith('-')) return 2;
            if (LooksGrid(tlast)) return 1;
        }
        // The report alone is used only when tx is empty or its shape is unknown. A plain "+05"
        // gives 0 here.
        var r = (report ?? "").Trim().ToUpperInvariant();
        if (r.Length == 0) return 0;
        if (r is "RR73" or "RRR") return 4;
        if (r == "73") return 5;
        if (r.StartsWith("R+", StringComparison.Ordinal) || r.StartsWith("R-", StringComparison.Ordinal)) return 3;
        return 0;
    }

    private void InferPhaseFromTx(string txMsg, string report)
    {
        int idx = MatchTxIndex(Messages, txMsg, report);
        // Tx6 and no match leave the phase alone, as do idle, cq and logged.
        if (idx <= 0 || Phase is "idle" or "cq" or "logged") return;
        if (idx == 1) idx = 2;                      // TX1 never enters the auto exchange
        Phase = PhaseFromTxIndex(idx, FromCq);
    }

    /// <summary>
    /// Unknown indexes fall back to grid for a QSO that began from CQ, and to calling otherwise.
    /// </summary>
    private static string PhaseFromTxIndex(int idx, bool fromCq) => idx switch
    {
        1 => "calling",
        2 => "grid",
        3 => "report",
        4 => "rreport",
        5 => "confirmed",
        6 => "cq",
        _ => fromCq ? "grid" : "calling",
    };
    private void Advance(string phase, int txIndex, string status)
    {
        // An equal rank still passes, so a repeat decode refreshes TxIndex and the status.
        if (Rank(phase) < Rank(Phase)) return;
        Phase = phase;
        TxIndex = txIndex;
        Status = status;
    }

    private static int Rank(string phase) => phase switch
    {
        "idle" => 0,
        "cq" => 1,                 // a reply to CQ outranks CQ; a fresh CQ does not outrank a QSO
        "calling" => 2,
        "grid" => 3,
        "report" => 4,
        "rreport" => 5,
        "confirmed" => 6,
        "logged" => 7,
        _ => 0,
    };

    public static bool LooksGrid(string token)
    {
        // Case-sensitive: callers uppercase first, and "fn42" fails. For six-character grids only
        // the first four characters are checked.
        if (token.Length is 4 or 6)
        {
            char c0 = token[0];
            if (c0 is >= 'A' and <= 'R')
            {
                char c1 = token[1];
                // "RR73" fits the letter-letter-digit-digit shape, so it is excluded by name.
                if (c1 is >= 'A' and <= 'R' && char.IsDigit(token[2]) && char.IsDigit(token[3]))
                    return token != "RR73";
            }
        }
        return false;
    }
}
