/*
 * Runs the transmit side of an FT8/FT4 contact as a state machine behind one lock. It tracks a
 * current partner, a 1-based slot index into six prepared messages, and flags for whether our
 * roger and close have gone out. OnDecode, or Reply for a chosen line, arms a partner, advances or
 * holds the slot, or halts. OnSlotStart runs before each period: it ages callers, walks the roger
 * and close steps, and returns a plan saying whether to transmit and what. ParkCurrentLocked
 * queues each contact that qualifies, TakeLoggable(s) drains that queue, and TakeConfirmed logs
 * once NoteTxCompleted has seen the close finish. Hound and Fox roles pin the period and audio
 * frequency, and callers heard while we are busy are kept so the strongest can be worked next.
 */
namespace HamCommandCenter.Core;

/// <summary>
/// FT8 transmit sequencer — native two-slot QSO model for CQ, QSO and DXpedition (Fox/Hound) work.
/// </summary>
public sealed class Ft8Sequencer
{
    /// <summary>
    /// Guards all mutable state. Apart from the constructor, the private helpers run only while a
    /// caller already holds this lock, which is why they can read and write fields directly.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A private copy made by Clone, so later changes to the caller's options object don't reach
    /// the sequencer. Setters such as HoldTx and SetTxHz change this copy.
    /// </summary>
    private Ft8SequencerOptions _opt;
    // Message Tx1..Tx6 — index 0..5; empty = unused.
    private string[] _msgs = new[] { "", "", "", "", "", "" };
    /// <summary>
    /// Slot 1..6 into _msgs, where LiveMessage reads _msgs[_txIndex - 1]. Zero means nothing is
    /// armed and gives an empty message. Slot 6 holds CQ or free text, and slots 4 and 5 are the
    /// roger and close steps.
    /// </summary>
    private int _txIndex;
    /// <summary>
    /// Counts transmissions at slots 1 to 3 for the current exchange. OnSlotStart halts with
    /// "retries" once it exceeds MaxRetries. ArmWorkLocked resets it whenever the partner or slot
    /// changes.
    /// </summary>
    private int _retries;
    private string _dx = "";
    private string _dxGrid = "";
    /// <summary>
    /// The report we send. ArmWorkLocked stores it clamped to -50..49, and it stays -10 until the
    /// first partner is armed.
    /// </summary>
    private int _snr = -10;
    /// <summary>
    /// Set when a new partner is armed. If it is still default, DraftLocked and TakeConfirmed fall
    /// back to the current time.
    /// </summary>
    private DateTimeOffset _qsoStart;
    /// <summary>
    /// Formatted copy of the report token taken from the partner's message. It is cleared only when
    /// a different partner is armed.
    /// </summary>
    private string _rptRcvd = "";
    private bool _txEnabled;
    /// <summary>
    /// Empty means running. Any text names why TX stopped, for example "retries", "no-fox",
    /// "hound-need-dx", "hound-hunting" or "rx-rr73". WouldTransmitLocked refuses every slot while
    /// it is non-empty.
    /// </summary>
    private string _halt = "";
    /// <summary>True when we started from CQ (our CQ or their decoded CQ).</summary>
    private bool _fromCq;
    /// <summary>
    /// Set in OnSlotStart when a close slot is sent: slot 5 in Normal mode, slot 4 or 5 in the
    /// other roles. NoteTxCompleted and TakeConfirmed both require it.
    /// </summary>
    private bool _sentClose;
    /// <summary>The close message has finished on air (TxDone).</summary>
    private bool _closeOnAir;
    /// <summary>Normal mode: our RR73 went out at least once.</summary>
    private bool _rr73Out;
    /// <summary>
    /// Once true, neither ParkCurrentLocked nor TakeConfirmed yields another draft for this
    /// partner, so a contact is logged at most once. Arming a different partner clears it, except
    /// when the late repeat re-opens the contact that was just logged.
    /// </summary>
    private bool _logTaken;
    /// <summary>Last QSO partner until we armed the next contact — re-open RR73 on their late repeat.</summary>
    private string _resendDx = "";
    /// <summary>Finished QSOs waiting to be logged.</summary>
    private readonly Queue<NativeQsoDraft> _done = new();
    /// <summary>Pileup cache — calls we heard calling us.</summary>
    private readonly List<(string Call, int Snr, string Grid, DecodeTick Tick, Ft8PeriodKind Heard, int Cycle)> _callers = new();
    /// <summary>Fox: queue of new callers while we are busy.</summary>
    private readonly List<(string Call, int Snr, string Grid, DecodeTick Tick, Ft8PeriodKind Heard)> _foxQueue = new();
    /// <summary>Our close went out; waiting for one listen period.</summary>
    private bool _awaitListen;
    /// <summary>A listen period passed after our close.</summary>
    private bool _listenedAfterClose;
    /// <summary>DX repeated their report after we moved to RR73 — re-send roger exchange.</summary>
    private bool _repeatReport;
    /// <summary>
    /// Extra roger resends granted for this contact. Both resend branches in OnSlotStart require it
    /// to be below 1, so a contact gets at most one resend.
    /// </summary>
    private int _rr73Extra;
    /// <summary>
    /// Roger or close transmissions since the last reset. Two sends let OnSlotStart advance even
    /// when no listen period was recorded after the close.
    /// </summary>
    private int _closeSends;
    /// <summary>
    /// SuperHound transmit is refused until this is true. It is set by NoteFoxHeard, by Reply in a
    /// Hound role, and by a Fox message directed at us.
    /// </summary>
    private bool _foxHeard;
    /// <summary>When set, decodes are only listened to and never acted on.</summary>
    private bool _quietListen;
    /// <summary>
    /// Last non-Unknown trust passed to NoteFoxHeard. SetOpMode resets it to Unknown when the mode
    /// is anything other than SuperHound.
    /// </summary>
    private SuperFoxTrust _foxTrust = SuperFoxTrust.Unknown;
    /// <summary>
    /// Advanced once per OnSlotStart. Each caller entry records the cycle it was last heard in, and
    /// ExpireCallersLocked drops entries older than two cycles.
    /// </summary>
    private int _cycle;

    /// <summary>
    /// Optional sink for "rx", "arm", "slot", "park" and "plan" notes. When it is null, the ?.
    /// calls skip every note.
    /// </summary>
    public IFt8QsoTrace? Trace { get; set; }

    public Ft8Sequencer(Ft8SequencerOptions? options = null)
    {
        // Clone normalises the supplied options: upper-case call, short grid, MaxRetries at least
        // 1, SlotMs defaulting to 15000, and mode FT8 or FT4. Role locks then force the period and
        // frequency for Hound and Fox.
        _opt = Clone(options ?? new Ft8SequencerOptions());
        ApplyRoleLocksLocked();
    }

    public Ft8OpMode OpMode { get { lock (_gate) return _opt.OpMode; } }
    public bool TxEnabled { get { lock (_gate) return _txEnabled; } }
    public int TxIndex { get { lock (_gate) return _txIndex; } }

    public string DxCall { get { lock (_gate) return _dx; } }
    public string DxGrid { get { lock (_gate) return _dxGrid; } }

    public IReadOnlyList<HunterCaller> PendingCallers()
    {
        lock (_gate)
        {
            // Expiry runs first so stale callers are not listed. While a QSO is open and the close
            // is not yet sent, nothing expires.
            ExpireCallersLocked();
            if (_callers.Count == 0) return Array.Empty<HunterCaller>();
            var o = new HunterCaller[_callers.Count];
            for (var i = 0; i < _callers.Count; i++)
            {
                var c = _callers[i];
                var (lat, lon, pos) = DigiEngineHost.Locate(c.Call, c.Grid);
                o[i] = new HunterCaller
                {
                    Call = c.Call,
                    Grid = c.Grid,
                    Snr  = c.Snr,
                    Age  = Math.Max(0, _cycle - c.Cycle),
                    Lat  = lat,
                    Lon  = lon,
                    Pos  = pos,
                };
            }
            return o;
        }
    }

    public string CurrentMessage
    {
        // In a Fox role at slot 4 this can differ from Messages[TxIndex - 1], because LiveMessage
        // then builds a compound message that hands off to the next caller.
        get { lock (_gate) return LiveMessage(); }
    }

    public string[] Messages
    {
        // Returns a copy, so callers cannot change the internal message array.
        get { lock (_gate) return (string[])_msgs.Clone(); }
    }

    public Ft8PeriodKind TxPeriod
    {
        get { lock (_gate) return _opt.TxEven ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd; }
    }

    public int TxAudioHz
    {
        get { lock (_gate) return AudioHzLocked(); }
    }

    public int RetryCount { get { lock (_gate) return _retries; } }
    public string HaltReason { get { lock (_gate) return _halt; } }

    /// <summary>When set, decodes are only listened to and never acted on.</summary>
    public bool QuietListen
    {
        get { lock (_gate) return _quietListen; }
        set { lock (_gate) _quietListen = value; }
    }

    public bool HoldTx
    {
        get { lock (_gate) return _opt.HoldTx; }
        set { lock (_gate) _opt.HoldTx = value; }
    }

    public bool AnswerAll
    {
        get { lock (_gate) return _opt.AnswerAll; }
        set { lock (_gate) _opt.AnswerAll = value; }
    }

    public bool SkipTx1
    {
        get { lock (_gate) return _opt.SkipTx1; }
        set { lock (_gate) _opt.SkipTx1 = value; }
    }

    public Ft8CallPick CallPick
    {
        get { lock (_gate) return _opt.CallPick; }
        set { lock (_gate) _opt.CallPick = value; }
    }

    public bool FoxHeard { get { lock (_gate) return _foxHeard; } }
    public SuperFoxTrust FoxTrust { get { lock (_gate) return _foxTrust; } }

    public string ReportSent { get { lock (_gate) return Ft8Console.FormatSnr(_snr); } }
    public string ReportRcvd { get { lock (_gate) return _rptRcvd; } }
    public DateTimeOffset QsoStartUtc { get { lock (_gate) return _qsoStart; } }

    /// <summary>True after we radiate TX4 / roger+73 — waiting for them to confirm before pileup rescue.</summary>
    public bool SentClose { get { lock (_gate) return _sentClose; } }

    /// <summary>
    /// Called after a TxDone — if the close message finished a QSO,
    /// allow <see cref="TakeConfirmed"/> to save it once.
    /// </summary>
    public bool NoteTxCompleted()
    {
        lock (_gate)
        {
            // Returns true only when a close was sent and no draft has been taken for this
            // contact. Setting _closeOnAir is what lets TakeConfirmed proceed. OnSlotStart clears
            // it each time a close slot is sent, so every new close needs its own TxDone.
            if (!_sentClose || _logTaken) return false;
            _closeOnAir = true;
            return true;
        }
    }

    /// <summary>
    /// Next finished QSO to log, if any.
    /// </summary>
    public NativeQsoDraft? TakeLoggable(bool leaving = false, bool radiated = false)
    {
        lock (_gate)
        {
            // Gives the current contact a chance to qualify first, so a contact being left right
            // now is included in this drain.
            ParkCurrentLocked(leaving: leaving, radiated: radiated);
            return _done.Count > 0 ? _done.Dequeue() : null;
        }
    }

    /// <summary>All finished QSOs since the last drain.</summary>
    public IReadOnlyList<NativeQsoDraft> TakeLoggables(bool leaving = false, bool radiated = false)
    {
        lock (_gate)
        {
            ParkCurrentLocked(leaving: leaving, radiated: radiated);
            if (_done.Count == 0) return Array.Empty<NativeQsoDraft>();
            // Drains the queue in the order contacts were parked, then empties it.
            var all = _done.ToArray();
            _done.Clear();
            return all;
        }
    }

    /// <summary>
    /// Log after their confirmation (RR73/RRR/73 to us), once our close has finished on air.
    /// </summary>
    public NativeQsoDraft? TakeConfirmed(string dx, string grid)
    {
        lock (_gate)
        {
            // A contact already parked or confirmed yields nothing, so this cannot create a second
            // draft.
            if (_logTaken) return null;
            dx = (dx ?? "").Trim().ToUpperInvariant();
            if (dx.Length < 3) return null;
            // With a partner armed, the confirmation must come from that same call. With none
            // armed, as after a Hound returned to hunting, any call of three or more characters
            // passes this check.
            if (_dx.Length >= 3 && !Ft8Console.SameCall(_dx, dx)) return null;
            // Both flags are needed: a close was sent and NoteTxCompleted saw it finish. A
            // confirmation heard while our close is still being sent is held back.
            if (!_sentClose || !_closeOnAir) return null; // wait for TxDone — avoids listen logs
            // After a contact was parked and the slot cleared, a late confirmation from that same
            // station is refused, so it is not logged a second time.
            if (Ft8Console.SameCall(_resendDx, dx) && _dx.Length < 3) return null;
            // Marked before the draft is built, so a later ParkCurrentLocked on this contact skips
            // it.
            _logTaken = true;
            // Adopts the confirming call when no partner is armed, so the draft carries a call.
            if (_dx.Length < 3) _dx = dx;
            if (string.IsNullOrWhiteSpace(_dxGrid) && !string.IsNullOrWhiteSpace(grid))
                _dxGrid = Ft8Console.ShortGrid(grid);
            // Records a start time when none was set, for example when the contact was never armed
            // through ArmWorkLocked.
            if (_qsoStart == default) _qsoStart = DateTimeOffset.UtcNow;
            return DraftLocked();
        }
    }

    /// <summary>
    /// Builds the log record from the current partner, grid and reports. The start time falls back
    /// to now when it was never set.
    /// </summary>
    private NativeQsoDraft DraftLocked() => new()
    {
        DxCall = Ft8Console.PlainCall(_dx),
        DxGrid = _dxGrid,
        ReportSent = Ft8Console.FormatSnr(_snr),
        ReportRcvd = _rptRcvd,
        StartUtc = _qsoStart == default ? DateTimeOffset.UtcNow : _qsoStart,
    };

    public void Configure(Ft8SequencerOptions options)
    {
        lock (_gate)
        {
            // Replaces every option, including period and frequency. Role locks are applied
            // afterwards, so a Hound or Fox role overrides the TxEven value supplied.
            _opt = Clone(options);
            ApplyRoleLocksLocked();
        }
    }

    public void SetTxEven(bool even)
    {
        lock (_gate)
        {
            // Hound roles always transmit in the odd period and Fox roles in the even one. Only
            // the other modes take the argument.
            if (Ft8Expedition.IsHoundRole(_opt.OpMode))
            {
                _opt.TxEven = false;
                return;
            }
            if (Ft8Expedition.IsFoxRole(_opt.OpMode))
            {
                _opt.TxEven = true;
                return;
            }
            _opt.TxEven = even;
        }
    }

    public void SetTxHz(int hz)
    {
        lock (_gate)
        {
            // Clamps to the mode's audio range first, then applies the role-specific range below.
            hz = ClampTxAudioHz(_opt.Mode, hz);
            if (Ft8Expedition.IsFoxRole(_opt.OpMode)) hz = Ft8Expedition.ClampFoxTxHz(hz);
            else if (_opt.OpMode == Ft8OpMode.SuperHound
                     || (_opt.OpMode == Ft8OpMode.Hound && (_txIndex == 0 || _txIndex == 6 || _dx.Length == 0) && hz <= 1000))
            {
                hz = Ft8Expedition.ClampHoundCallHz(hz);
            }
            _opt.DefaultTxHz = hz;
        }
    }

    /// <summary>Active mode — FT8 or FT4.</summary>
    public string Mode { get { lock (_gate) return _opt.Mode; } }

    public int SlotMs { get { lock (_gate) return _opt.SlotMs; } }

    public void SetMode(string mode)
    {
        lock (_gate)
        {
            var s = DigiModes.Resolve(mode).Spec;
            _opt.Mode = s.Name;
            _opt.SlotMs = s.SlotMillis;
            // Re-clamps the stored TX frequency with the new mode's spec, because the allowed
            // range is looked up per mode.
            _opt.DefaultTxHz = ClampTxAudioHz(_opt.Mode, _opt.DefaultTxHz);
        }
    }

    private static int ClampTxAudioHz(string mode, int hz)
        => DigiModes.Resolve(mode).Spec.ClampTxDf(hz);

    public void SetOpMode(Ft8OpMode mode)
    {
        lock (_gate)
        {
            _opt.OpMode = mode;
            ApplyRoleLocksLocked();
            if (mode != Ft8OpMode.SuperHound)
            {
                // Fox-heard state belongs to SuperHound only, so switching to any other mode
                // forgets it.
                _foxHeard = false;
                _foxTrust = SuperFoxTrust.Unknown;
            }
        }
    }

    public void NoteFoxHeard(SuperFoxTrust trust = SuperFoxTrust.Unknown)
    {
        lock (_gate)
        {
            _foxHeard = true;
            // An Unknown trust argument marks the Fox heard but leaves the previous trust value in
            // place.
            if (trust != SuperFoxTrust.Unknown) _foxTrust = trust;
        }
    }

    public void SetMyGrid(string grid)
    {
        lock (_gate) _opt.MyGrid = Ft8Console.ShortGrid(grid);
    }

    /// <summary>Work the given station (same as <see cref="Work"/> with the last report).</summary>
    public void SetDx(string call, string? grid = null) =>
        Work(call, _snr, grid, fromCq: false);

    /// <summary>Free text in the edit field becomes TX message 6 (up to 13 chars).</summary>
    public void SetFreeText(string text) => SetTx6(text);

    public void SetTx6(string text)
    {
        lock (_gate)
        {
            // Trimmed and upper-cased before any test, so a lower-case "cq" is also treated as a
            // CQ.
            text = (text ?? "").Trim().ToUpperInvariant();
            // Empty text or a CQ re-arms CQ instead of setting free text. A tag found after CQ
            // becomes the activity used when the CQ message is built.
            if (text.Length == 0 || Ft8Console.LooksCq(text))
            {
                // Editing TX6 to a CQ (or clearing it) re-arms CQ.
                var tag = Ft8Console.ParseCqTag(text, _opt.MyCall);
                if (tag.Length > 0) _opt.Activity = Ft8Console.NormalizeActivity(tag);
                // Hounds may not call CQ. TX is switched off, and the halt names what is missing:
                // a heard Fox for SuperHound, otherwise a bound Fox.
                if (Ft8Expedition.IsHoundRole(_opt.OpMode))
                {
                    ApplyHoundCallHz();
                    _txEnabled = false;
                    _halt = _opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard ? "no-fox" : "hound-need-dx";
                }
                else
                {
                    ArmCqLocked();
                    // Typed CQ text replaces the CQ built by ArmCqLocked. An empty edit keeps the
                    // built one.
                    if (text.Length > 0) _msgs[5] = text;
                    _txEnabled = true;
                    _halt = "";
                }
                return;
            }
            // Free text is cut to 13 characters. A 20-character entry keeps its first 13.
            if (text.Length > 13) text = text[..13];

            // The current contact is given a chance to be logged before it is dropped, and counts
            // as radiated only if our close went out.
            ParkCurrentLocked(leaving: true, radiated: _sentClose);

            _dx = "";
            _dxGrid = "";
            _fromCq = false;
            _sentClose = false;
            _rr73Out = false;
            _logTaken = false;
            _awaitListen = false;
            _listenedAfterClose = false;
            _repeatReport = false;
            _callers.Clear();
            _foxQueue.Clear();
            // Slot 6 makes LiveMessage return the free text, and every other slot is left empty.
            _txIndex = 6;
            _retries = 0;
            _msgs = new[] { "", "", "", "", "", text };
            _txEnabled = text.Length > 0;
            if (_txEnabled) _halt = "";
        }
    }

    // ---- Special-op wire names ----

    public static string WireName(Ft8OpMode mode) => mode switch
    {
        Ft8OpMode.Hound => "hound",
        Ft8OpMode.Fox => "fox",
        Ft8OpMode.SuperHound => "superhound",
        Ft8OpMode.SuperFox => "superfox",
        _ => "normal",
    };

    /// <summary>
    /// Matching ignores case and surrounding spaces. Null, empty or unknown text maps to Normal.
    /// </summary>
    public static Ft8OpMode ParseOpMode(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "hound" or "fh" or "f/h" or "f-h" => Ft8OpMode.Hound,
        "fox" => Ft8OpMode.Fox,
        "sh" or "s/h" or "superhound" => Ft8OpMode.SuperHound,
        "sf" or "superfox" => Ft8OpMode.SuperFox,
        _ => Ft8OpMode.Normal,
    };

    public void EnableTx(bool on)
    {
        // Same guards as TryEnableTx, but the reason is discarded and can be read later from
        // HaltReason.
        lock (_gate) TryEnableLocked(on);
    }

    /// <summary>Returns a guard reason instead of enabling illegal TX.</summary>
    public string TryEnableTx(bool on)
    {
        lock (_gate) return TryEnableLocked(on);
    }

    private string TryEnableLocked(bool on)
    {
        // Guards are checked in order, SuperHound without a heard Fox first, so it reports
        // "no-fox" even when it also lacks a partner.
        if (on && _opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard)
        {
            _txEnabled = false;
            _halt = "no-fox";
            return "no-fox";
        }
        if (on && Ft8Expedition.IsHoundRole(_opt.OpMode) && _dx.Length < 3)
        {
            _txEnabled = false;
            _halt = "hound-need-dx";
            return "hound-need-dx";
        }
        // Empty message (e.g. SuperHound after QSO log) rebuilds the standard message.
        if (on && LiveMessage().Length == 0)
        {
            if (_dx.Length >= 3) ArmWorkLocked(_dx, _snr, _dxGrid, fromCq: _fromCq, txIndex: _opt.SkipTx1 ? 2 : 1, source: "sequencer");
            else if (!Ft8Expedition.IsHoundRole(_opt.OpMode)) ArmCqLocked();
        }
        _txEnabled = on;
        // Only enabling clears the halt reason. Disabling leaves the earlier reason readable.
        if (on) _halt = "";
        return "";
    }

    public void HaltTx(string reason = "halt")
    {
        lock (_gate) HaltLocked(reason);
    }

    // ------------------------------------------------------------------
    // Control
    // ------------------------------------------------------------------

    /// <summary>
    /// Start calling CQ; a Hound instead calls the armed Fox.
    /// </summary>
    public void StartCq()
    {
        lock (_gate)
        {
            if (Ft8Expedition.IsHoundRole(_opt.OpMode))
            {
                ApplyHoundCallHz();
                // A bound Fox is called again from slot 1 or 2, marked as a CQ answer. SuperHound
                // still needs a heard Fox before TX turns on.
                if (_dx.Length >= 3)
                {
                    ArmWorkLocked(_dx, _snr, _dxGrid, fromCq: true, txIndex: _opt.SkipTx1 ? 2 : 1, source: "hound");
                    _txEnabled = _opt.OpMode != Ft8OpMode.SuperHound || _foxHeard;
                    if (!_txEnabled) { _halt = "no-fox"; return; }
                }
                else
                {
                    _txEnabled = false;
                    _halt = _opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard ? "no-fox" : "hound-need-dx";
                }
                return;
            }
            // ArmCqLocked parks and clears the current contact and both caller lists before CQ
            // goes out.
            ArmCqLocked();
            if (Ft8Expedition.IsFoxRole(_opt.OpMode)) ApplyFoxTxHz();
            _txEnabled = true;
        }
    }

    /// <summary>
    /// Resets every per-contact flag and both caller lists and puts CQ at slot 6. It does not
    /// change _txEnabled, so each caller decides that. _resendDx survives, so a late repeat from
    /// the last partner can still re-open its roger.
    /// </summary>
    private void ArmCqLocked()
    {
        ParkCurrentLocked(leaving: true, radiated: _sentClose);
        _dx = "";
        _dxGrid = "";
        _fromCq = false;
        _retries = 0;
        _halt = "";
        _sentClose = false;
        _rr73Out = false;
        _logTaken = false;
        _awaitListen = false;
        _listenedAfterClose = false;
        _repeatReport = false;
        _rr73Extra = 0;
        _closeSends = 0;
        _callers.Clear();
        _foxQueue.Clear();
        _txIndex = 6;
        _msgs = new[] { "", "", "", "", "", Ft8Console.BuildCq(_opt.MyCall, _opt.MyGrid, _opt.Activity) };
        if (Ft8Expedition.IsHoundRole(_opt.OpMode)) ApplyHoundCallHz();
        if (Ft8Expedition.IsFoxRole(_opt.OpMode)) ApplyFoxTxHz();
    }

    /// <summary>Arm a QSO with the given station and enable TX.</summary>
    public void Work(string dxCall, int snr, string? dxGrid = null, bool fromCq = false)
    {
        lock (_gate)
        {
            // A missing or short call resets the QSO instead of arming.
            if (string.IsNullOrWhiteSpace(dxCall) || dxCall.Trim().Length < 3)
            {   // an empty call resets the QSO: a finished one is queued for logging, no DX, nothing armed
                ParkCurrentLocked(leaving: true, radiated: _sentClose);
                _dx = ""; _dxGrid = ""; _txIndex = 0; _txEnabled = false; _sentClose = false; _rr73Out = false;
                _msgs = new[] { "", "", "", "", "", "" };
                return;
            }
            // A new contact starts at slot 1, or at slot 2 when SkipTx1 is set.
            ArmWorkLocked(dxCall, snr, dxGrid, fromCq, txIndex: _opt.SkipTx1 ? 2 : 1, source: "sequencer");
            ApplyWorkRoleLocked();
            // SuperHound enables only after the Fox was heard. Every other mode enables at once.
            _txEnabled = _opt.OpMode != Ft8OpMode.SuperHound || _foxHeard;
        }
    }

    // ------------------------------------------------------------------
    // Inbound
    // ------------------------------------------------------------------

    /// <summary>
    /// Double-click on a decode: arm the sequencer as though we answered that line
    /// (same logic as auto-answer, but only the selected line).
    /// </summary>
    public string Reply(DecodeTick tick)
    {
        lock (_gate)
        {
            var msg = (tick.Message ?? "").Trim();
            var them = Ft8Console.ExtractWorkCall(msg, _opt.MyCall);
            // A decode without a workable call leaves the state unchanged and returns a non-empty
            // reason text.
            if (them.Length < 3)
                return DigiText.T("core.decodeNoCall");

            var extra = ExtraToken(msg);
            // Grid priority: the decode's own Grid field, then the last token if it looks like a
            // grid, else the grid already held.
            var dxGrid = !string.IsNullOrWhiteSpace(tick.Grid)
                ? tick.Grid
                : (Ft8Console.LooksGrid(extra) ? extra : _dxGrid);
            // The next slot is derived from what the chosen line says, so answering a report can
            // start past slot 1.
            var txIndex = Ft8Console.NextTxAfter(msg, _opt.MyCall, _opt.SkipTx1);
            ArmWorkLocked(them, SnrOf(tick), dxGrid, fromCq: Ft8Console.LooksCq(msg),
                          txIndex: txIndex, source: "reply");
            if (Ft8Console.LooksReport(extra))
                _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));

            // In a Hound role, answering a decode counts as having heard the Fox, which unblocks
            // SuperHound transmit.
            if (_opt.OpMode is Ft8OpMode.Hound or Ft8OpMode.SuperHound)
                _foxHeard = true;
            // Roles pin their own period. Otherwise TX goes in the period opposite to the one the
            // decode's timestamp falls in.
            if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode))
                ApplyWorkRoleLocked();
            else
                LockOpposite(Ft8SlotClock.PeriodOfTimeMs(tick.TimeMs, _opt.SlotMs));

            // A Hound moves to the decode's frequency when it lies in the Fox stream range, and
            // otherwise returns to its call frequency.
            if (_opt.OpMode == Ft8OpMode.Hound)
            {
                if (!ApplyFoxQsyLocked(tick)) ApplyHoundCallHz();
            }
            else if (!Ft8Expedition.IsHoundRole(_opt.OpMode) && !Ft8Expedition.IsFoxRole(_opt.OpMode)
                     && !_opt.HoldTx && tick.DfHz is >= 100 and <= 4000)
            {
                // In Normal mode without HoldTx, TX follows the chosen decode's audio frequency
                // when it is 100..4000 Hz. For example, 1234 Hz becomes the TX frequency, while 50
                // Hz is ignored.
                _opt.DefaultTxHz = tick.DfHz;
            }

            if (_opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard)
                _txEnabled = false;
            else
                _txEnabled = true;
            _halt = "";
            return "";
        }
    }

    /// <summary>
    /// Returns the last word only when the message has at least three words. "CALL1 CALL2 -12"
    /// gives "-12", and "CQ CALL2" gives "".
    /// </summary>
    private static string ExtraToken(string message)
    {
        var parts = (message ?? "").Trim().ToUpperInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 ? parts[^1] : "";
    }

    /// <summary>
    /// Apply a received decode to the sequence
    /// (<see cref="Ft8Console.IsShownDecode"/> is the gate).
    /// </summary>
    public Ft8TxPlan OnDecode(DecodeTick tick, Ft8PeriodKind heardOn)
    {
        lock (_gate)
        {
            var msg = (tick.Message ?? "").Trim();
            // Decodes that fail the display gate produce a plan with no reason and no state
            // change.
            if (msg.Length == 0 || !Ft8Console.IsShownDecode(msg))
                return Snapshot(false, false, "");

            // Only lines that mention our call are traced as received.
            if (_opt.MyCall.Length >= 3 && msg.Contains(_opt.MyCall, StringComparison.OrdinalIgnoreCase))
                Trace?.Note("rx", msg);

            // Quiet listen: do not act on decodes.
            if (_quietListen) return Snapshot(false, false, "listen");

            // Fox compound (CALL1 RR73; CALL2 <CALL1> ...) — adopt Hound, not generic RR73 halt.
            if (Ft8Expedition.TryParseFoxCompound(msg, out var foxToMe, out var foxDirectedMe, out _))
            {
                // A Fox message with RR73 to us ends the contact while one is armed or TX is on
                // (halt "fox-rr73"). Otherwise it is only listened to.
                if (IsMe(foxToMe))
                    return _dx.Length > 0 || _txEnabled ? HaltLocked("fox-rr73") : Snapshot(false, false, "listen");
                if (IsMe(foxDirectedMe))
                {
                    if (!MayArmFromListenLocked()) return Snapshot(false, false, "listen");
                    // The first call is passed when it is a real call, otherwise the directed one.
                    // HandleFoxAssignLocked skips arming when that call is our own.
                    return HandleFoxAssignLocked(tick, heardOn, foxToMe.Length >= 3 ? foxToMe : foxDirectedMe);
                }
            }

            // Their RR73 / RRR / 73 to us closes the QSO.
            if (Ft8Console.TryCloseQso(msg, _opt.MyCall, out var ackDx, out var closeKind)
                && DirectedAtMe(msg) && _dx.Length > 0 && SameDx(ackDx)
                && (closeKind is "RR73" or "RRR" or "73"))
            {
                // Normal mode, partner closed before our close went out. When TX is off, halted or
                // manual, nothing moves. Otherwise the slot jumps to 5 so our 73 goes next.
                if (_opt.OpMode == Ft8OpMode.Normal && !_sentClose)
                {
                    // DX closed before our close went out — move to Tx5.
                    if (!_txEnabled || _halt.Length > 0 || !_opt.AutoSeq)
                        return Snapshot(false, _halt.Length > 0, _halt.Length > 0 ? _halt : "manual");
                    _txIndex = 5;
                    _txEnabled = true;
                    _halt = "";
                    return Snapshot(arm: true, halt: false, reason: "autoseq-tx5");
                }
                // Otherwise the contact halts with "rx-" plus the kind, for example "rx-rr73".
                // HaltLocked may park it, and OnSlotStart later moves on in non-Hound roles.
                return HaltLocked("rx-" + closeKind.ToLowerInvariant());
            }

            if (!_opt.AutoSeq) return Snapshot(false, false, "manual");

            if (!Ft8Console.TryParseAnswerToMe(msg, _opt.MyCall, out var their, out var extra))
                return Snapshot(false, false, "");

            // Decodes can arm a contact only while TX is on or AnswerAll is set.
            if (!MayArmFromListenLocked()) return Snapshot(false, false, "listen");

            var snr = SnrOf(tick);
            var nextTx = Ft8Console.NextTxAfter(msg, _opt.MyCall, _opt.SkipTx1);
            var grid = Ft8Console.LooksGrid(extra) ? extra : _dxGrid;
            // The contact counts as from CQ if it already was, or if slot 6 currently holds a CQ.
            var fromCq = _fromCq || Ft8Console.LooksCq(_msgs[5]);

            // Hound: only the bound Fox can answer while calling.
            if (Ft8Expedition.IsHoundRole(_opt.OpMode) && _dx.Length >= 3 && !SameDx(their))
                return Snapshot(false, false, "hold-dx");

            if (Ft8Expedition.IsHoundRole(_opt.OpMode) && _dx.Length < 3)
                return Snapshot(false, false, "listen");

            // Never drag TX below the armed slot (Tx3 stays Tx3, not replay Tx2).
            if (QsoOpenLocked())
            {
                if (!SameDx(their))
                {
                    // Another call while our QSO is open — keep working; remember them for after.
                    RememberCallerLocked(their, snr, Ft8Console.LooksGrid(extra) ? extra : "", tick, heardOn);
                    return Snapshot(false, false, "hold-dx");
                }
                // After our roger or close, a report starting with R (for example "R-07") means
                // the partner repeated its roger. It is flagged for one resend, and in Normal mode
                // before the close the slot is pulled back from 5 to 4 so RR73 repeats.
                if (_rr73Out || _sentClose)
                {
                    // Their report after our move-on — re-open roger exchange.
                    if (IsRReport(extra))
                    {
                        _repeatReport = true;
                        if (!_sentClose && _txIndex > 4) _txIndex = 4;
                        return Snapshot(false, false, "rr73-again");
                    }
                }
                // Never regress: armed at slot 3 with a repeat that implies slot 2, we stay at 3.
                if (nextTx < _txIndex)
                    nextTx = _txIndex;
            }

            // With Best picking, callers answering our CQ are collected instead of answered.
            // OnSlotStart then arms the strongest one.
            if (_opt.CallPick == Ft8CallPick.Best && fromCq)
            {
                var openSlot = _txIndex == 6 || _dx.Length == 0;
                if (openSlot)
                {
                    RememberCallerLocked(their, snr, Ft8Console.LooksGrid(extra) ? extra : "", tick, heardOn);
                    return Snapshot(false, false, "call-best");
                }
            }

            ArmWorkLocked(their, snr, grid, fromCq: fromCq, txIndex: nextTx, source: "sequencer");
            if (Ft8Console.LooksReport(extra))
                _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));

            if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode))
                ApplyWorkRoleLocked();
            else
                LockOpposite(heardOn);
            // Only a plain Hound moves frequency here. The plan reports the assigned frequency
            // only when it moved.
            var qsy = ApplyFoxQsyLocked(tick);
            _txEnabled = true;
            _halt = "";
            // The reason carries the slot, for example "autoseq-tx3".
            return Snapshot(arm: true, halt: false, reason: "autoseq-tx" + nextTx,
                            qsy: qsy, assigned: qsy ? tick.DfHz : 0);

        }
    }

    // ------------------------------------------------------------------
    // Slot clock
    // ------------------------------------------------------------------

    /// <summary>
    /// Called just before a new slot begins (tone start is enforced later).
    /// If we should transmit in <paramref name="upcoming"/>, advances and returns TX info.
    /// </summary>
    public Ft8TxPlan OnSlotStart(Ft8PeriodKind upcoming)
    {
        lock (_gate)
        {
            // One cycle per slot start ages every caller entry, whether or not we transmit.
            _cycle++;
            ExpireCallersLocked();
            // A period that is not ours passed after our close — we listened.
            if (_awaitListen
                && upcoming != TxPeriodLocked())
            {
                _awaitListen = false;
                _listenedAfterClose = true;
            }
            // A close halt moves on to the next contact.
            if (NativeFt8Log.IsCloseHalt(_halt) && !Ft8Expedition.IsHoundRole(_opt.OpMode))
            {
                _halt = "";
                MoveOnAfterCloseLocked();
            }
            // Normal: RR73 went out — resend once on a repeated report, else move to 73.
            if (_opt.OpMode == Ft8OpMode.Normal && _rr73Out && !_sentClose
                && _txEnabled && _halt.Length == 0 && _txIndex == 4 && upcoming == TxPeriodLocked()
                && (_listenedAfterClose || _closeSends >= 2)
                && _repeatReport && _rr73Extra < 1)
            {
                _rr73Extra++;
                _repeatReport = false;
                _listenedAfterClose = false;
                _awaitListen = false;
                _closeSends = 0;
                _retries = 0;
                Trace?.Note("arm", "rr73-resend " + _dx);
            }
            else if (_opt.OpMode == Ft8OpMode.Normal && _rr73Out && !_sentClose
                && _txEnabled && _halt.Length == 0 && _txIndex == 4 && upcoming == TxPeriodLocked()
                && (_listenedAfterClose || _closeSends >= 2))
            {
                _txIndex = 5;
                _repeatReport = false;
                _listenedAfterClose = false;
                _awaitListen = false;
                _closeSends = 0;
                Trace?.Note("arm", "73 " + _dx);
            }
            // After the close went out (Normal, Fox, Hound): resend once on a repeated report, or move on.
            if ((_opt.OpMode == Ft8OpMode.Normal || Ft8Expedition.IsFoxRole(_opt.OpMode)
                 || Ft8Expedition.IsHoundRole(_opt.OpMode))
                && _sentClose && _txEnabled && _halt.Length == 0 && upcoming == TxPeriodLocked()
                && (_listenedAfterClose || _closeSends >= 2))
            {
                if (_repeatReport && _rr73Extra < 1 && !Ft8Expedition.IsHoundRole(_opt.OpMode))
                {
                    _rr73Extra++;
                    _repeatReport = false;
                    _listenedAfterClose = false;
                    _awaitListen = false;
                    _closeSends = 0;
                    _retries = 0;
                    _txIndex = 4;
                    Trace?.Note("arm", "rr73-resend " + _dx);
                }
                else
                {
                    MoveOnAfterCloseLocked();
                }
            }
            // Best picking arms the strongest remembered caller whenever we are idle at CQ or have
            // no partner and no halt.
            if (_opt.CallPick == Ft8CallPick.Best && _callers.Count > 0
                && (_txIndex == 6 || _dx.Length == 0) && _halt.Length == 0)
                ArmBestCallerLocked("call-best");

            if (!WouldTransmitLocked(upcoming))
                return Snapshot(false, _halt.Length > 0, _halt);

            // Only slots 1 to 3 count toward retries. With MaxRetries 3, the fourth such
            // transmission makes _retries 4, which is more than 3, and halts.
            if (_txIndex is >= 1 and <= 3)
            {
                _retries++;
                if (_retries > Math.Max(1, _opt.MaxRetries))
                    return HaltLocked("retries");
            }

            // In Normal mode slot 4 is only the roger. _sentClose stays false until slot 5 goes
            // out.
            if (_txIndex == 4 && _opt.OpMode == Ft8OpMode.Normal)
            {
                // Normal: RR73 goes out; the close itself is Tx5.
                _rr73Out = true;
                _awaitListen = true;
                _listenedAfterClose = false;
                _closeSends++;
            }
            else if (_txIndex == 4 || _txIndex == 5)
            {
                _sentClose = true;
                // Cleared so TakeConfirmed waits for this close's own TxDone.
                _closeOnAir = false; // QSO not finished until TxDone (or their confirm)
                _awaitListen = true;
                _listenedAfterClose = false;
                _closeSends++;
            }

            Trace?.Note("slot", "period=" + upcoming + " tx=" + _txIndex
                + " try=" + _retries + " dx=" + _dx + " msg=" + LiveMessage());

            // The only path that returns TransmitThisSlot true. Every Snapshot plan sets it false.
            return new Ft8TxPlan
            {
                ArmTx = true,
                TransmitThisSlot = true,
                TxIndex = _txIndex,
                Message = LiveMessage(),
                AudioHz = AudioHzLocked(),
                Reason = "slot",
            };
        }
    }

    public bool WouldTransmit(Ft8PeriodKind upcoming)
    {
        lock (_gate) return WouldTransmitLocked(upcoming);
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    /// <summary>Decodes may arm a QSO only while TX is enabled or AnswerAll is set.</summary>
    private bool MayArmFromListenLocked() => _txEnabled || _opt.AnswerAll;

    /// <summary>
    /// Slot 6 (CQ or free text) does not count as an open QSO, and neither does a halted or
    /// disabled state.
    /// </summary>
    private bool QsoOpenLocked() =>
        _txEnabled && _halt.Length == 0 && _dx.Length >= 3 && _txIndex is >= 1 and <= 5;

    /// <summary>
    /// True when we transmit in the upcoming period.
    /// </summary>
    private bool WouldTransmitLocked(Ft8PeriodKind upcoming)
    {
        if (!_txEnabled || _halt.Length > 0) return false;
        if (LiveMessage().Length == 0) return false;
        // Role checks come before TxEven, so a Hound never sends in an even period and a Fox never
        // in an odd one, whatever TxEven holds.
        if (Ft8Expedition.IsHoundRole(_opt.OpMode) && upcoming == Ft8PeriodKind.Even) return false;
        if (Ft8Expedition.IsFoxRole(_opt.OpMode) && upcoming == Ft8PeriodKind.Odd) return false;
        return upcoming == TxPeriodLocked();
    }

    private static uint TrPeriodOf(string mode) => DigiModes.Resolve(mode).Spec.TrPeriodSeconds;

    public RadioStatus ToRadioStatus()
    {
        // All fields are read under one lock, so the status is a consistent snapshot. The TX
        // frequency uses the same role rules as a plan.
        lock (_gate) return new RadioStatus
        {
            DeCall = _opt.MyCall,
            DeGrid = _opt.MyGrid,
            DxCall = _dx,
            DxGrid = _dxGrid,
            TxEnabled = _txEnabled,
            Transmitting = false,
            TxFirst = _opt.TxEven,
            TxDf = AudioHzLocked(),
            TxMessage = LiveMessage(),
            TxMode = _opt.Mode,
            Mode = _opt.Mode,
            Report = Ft8Console.FormatSnr(_snr),
            SpecialOp = SpecialOpByte(_opt.OpMode),
            TrPeriod = TrPeriodOf(_opt.Mode),
        };
    }

    private Ft8TxPlan HandleFoxAssignLocked(DecodeTick tick, Ft8PeriodKind heardOn, string dx)
    {
        // In a Hound role, a Fox directing us counts as heard and arms that Fox from slot 1 or 2.
        // Frequency then moves to the assigned stream when it is in range.
        if (Ft8Expedition.IsHoundRole(_opt.OpMode))
        {
            _foxHeard = true;
            if (dx.Length >= 3 && !IsMe(dx))
                ArmWorkLocked(dx, SnrOf(tick), _dxGrid, fromCq: true,
                              txIndex: _opt.SkipTx1 ? 2 : 1, source: "fox");
            ApplyWorkRoleLocked();
            var qsy = ApplyFoxQsyLocked(tick);
            _txEnabled = _opt.OpMode != Ft8OpMode.SuperHound || _foxHeard;
            return Snapshot(true, false, "fox-assign", qsy, qsy ? tick.DfHz : 0);
        }
        // Other roles treat the message as an ordinary reply to us.
        return OnPlainDirectedLocked(tick, heardOn);
    }

    private Ft8TxPlan OnPlainDirectedLocked(DecodeTick tick, Ft8PeriodKind heardOn)
    {
        // Messages that are not a reply to us leave the state unchanged.
        if (!Ft8Console.TryParseAnswerToMe(tick.Message, _opt.MyCall, out var their, out _))
            return Snapshot(false, false, "");
        ArmWorkLocked(their, SnrOf(tick), _dxGrid, fromCq: false,
                      txIndex: Ft8Console.NextTxAfter(tick.Message, _opt.MyCall, _opt.SkipTx1),
                      source: "sequencer");
        if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode))
            ApplyWorkRoleLocked();
        else
            LockOpposite(heardOn);
        _txEnabled = true;
        return Snapshot(true, false, "autoseq");
    }

    private void ArmWorkLocked(string dx, int snr, string? dxGrid, bool fromCq, int txIndex, string source = "sequencer")
    {
        dx = (dx ?? "").Trim().ToUpperInvariant();
        // A call shorter than three characters is ignored, leaving every field as it was.
        if (dx.Length < 3) return;

        // For example, -60 is stored as -50 and 55 as 49.
        snr = Math.Clamp(snr, -50, 49);
        // Slot normalisation: 0 or less becomes 1 (2 with SkipTx1), 1 with SkipTx1 becomes 2, and
        // anything above 6 becomes 6.
        if (txIndex < 1) txIndex = _opt.SkipTx1 ? 2 : 1;
        // Tx1 is the call slot; with skip-Tx1 we start at Tx2.
        if (_opt.SkipTx1 && txIndex == 1) txIndex = 2;
        if (txIndex > 6) txIndex = 6;

        // Re-arming the same partner at the same slot keeps the retry count running, so a station
        // repeating itself still reaches the retry limit.
        var sameExchange = Ft8Console.SameCall(_dx, dx) && _txIndex == txIndex;
        if (!Ft8Console.SameCall(_dx, dx))
        {
            // The outgoing partner is parked first, counting as leaving only if our roger or close
            // went out.
            ParkCurrentLocked(leaving: _rr73Out || _sentClose, radiated: _sentClose);
            // The station just logged answering again at roger stage (slot 4 or later) keeps
            // _logTaken true, so no second draft is made. Its resend allowance and _resendDx are
            // also kept.
            var reopenAck = Ft8Console.SameCall(dx, _resendDx) && txIndex >= 4;
            _rptRcvd = "";
            _dxGrid = "";
            _qsoStart = DateTimeOffset.UtcNow;
            _sentClose = false;
            _rr73Out = false;
            _logTaken = reopenAck;
            _awaitListen = false;
            _listenedAfterClose = false;
            _repeatReport = false;
            _closeSends = 0;
            if (!reopenAck)
            {
                _rr73Extra = 0;
                _resendDx = "";
            }
            // Callers heard for the previous contact are dropped when the partner changes.
            _callers.Clear();
            Trace?.Note("arm", source + " " + dx + " tx" + txIndex);
        }

        _dx = dx;
        if (!string.IsNullOrWhiteSpace(dxGrid))
            _dxGrid = Ft8Console.ShortGrid(dxGrid);
        _snr = snr;
        _fromCq = fromCq;
        _txIndex = txIndex;
        // The message set is rebuilt on every arm, so changes to call, grid, report or activity
        // take effect immediately.
        _msgs = Ft8Console.BuildMessages(_dx, _opt.MyCall, _opt.MyGrid, _snr, _opt.Activity);
        // Only reset retries when arming a different contact/slot.
        if (!sameExchange)
            _retries = 0;
        _halt = "";
    }

    /// <summary>
    /// Transmit in the period opposite to the one the station was heard in.
    /// </summary>
    private void LockOpposite(Ft8PeriodKind heardOn)
    {
        // Heard odd means TX even, and heard even means TX odd.
        _opt.TxEven = heardOn == Ft8PeriodKind.Odd;
    }

    /// <summary>After work is armed, Fox TX on Even / Hound on Odd.</summary>
    private void ApplyWorkRoleLocked()
    {
        if (Ft8Expedition.IsHoundRole(_opt.OpMode))
        {
            _opt.TxEven = false;
            // A plain Hound keeps a Fox-stream frequency it moved to. Otherwise it returns to the
            // Hound call frequency.
            if (_opt.OpMode == Ft8OpMode.SuperHound || !Ft8Expedition.IsFoxStreamHz(_opt.DefaultTxHz))
                ApplyHoundCallHz();
        }
        else if (Ft8Expedition.IsFoxRole(_opt.OpMode))
        {
            _opt.TxEven = true;
            ApplyFoxTxHz();
        }
    }

    private void ApplyRoleLocksLocked()
    {
        // Unlike ApplyWorkRoleLocked, a Hound always resets to the call frequency here, even after
        // a move.
        if (Ft8Expedition.IsHoundRole(_opt.OpMode))
        {
            _opt.TxEven = false;
            ApplyHoundCallHz();
        }
        else if (Ft8Expedition.IsFoxRole(_opt.OpMode))
        {
            _opt.TxEven = true;
            ApplyFoxTxHz();
        }
    }

    /// <summary>
    /// Hound: move TX audio to the Fox's frequency when it lies in the Fox stream range.
    /// </summary>
    private bool ApplyFoxQsyLocked(DecodeTick tick)
    {
        // Only plain Hound moves. SuperHound and all other modes return false without change.
        if (_opt.OpMode != Ft8OpMode.Hound) return false;
        if (!Ft8Expedition.IsFoxStreamHz(tick.DfHz)) return false;
        _opt.DefaultTxHz = tick.DfHz;
        return true;
    }

    private void ApplyHoundCallHz()
    {
        if (Ft8Expedition.IsHoundRole(_opt.OpMode))
            _opt.DefaultTxHz = Ft8Expedition.ClampHoundCallHz(_opt.HoundCallHz);
    }

    private void ApplyFoxTxHz()
    {
        if (Ft8Expedition.IsFoxRole(_opt.OpMode))
            _opt.DefaultTxHz = Ft8Expedition.ClampFoxTxHz(_opt.DefaultTxHz);
    }

    private Ft8TxPlan HaltLocked(string reason)
    {
        _txEnabled = false;
        _halt = reason;
        _retries = 0;
        _awaitListen = false;
        _listenedAfterClose = false;
        // A close halt, or running out of retries after our close went out, still counts the
        // contact and parks it.
        if (NativeFt8Log.IsCloseHalt(reason) || (reason == "retries" && _sentClose))
            ParkCurrentLocked(leaving: false, radiated: _sentClose);
        // After a close, a Hound drops its Fox and ends in "hound-hunting". TX stays off until a
        // new Fox is armed, because OnSlotStart does not clear close halts in Hound roles.
        if (Ft8Expedition.IsHoundRole(_opt.OpMode) && NativeFt8Log.IsCloseHalt(reason))
        {
            _dx = "";
            _dxGrid = "";
            _fromCq = false;
            _txIndex = 0;
            _msgs = new[] { "", "", "", "", "", "" };
            _sentClose = false;
            _rr73Out = false;
            _halt = "hound-hunting";
            Trace?.Note("arm", "hound-hunting");
        }
        return Snapshot(false, true, _halt);
    }

    /// <summary>Queue the current QSO for logging once it qualifies.</summary>
    private void ParkCurrentLocked(bool leaving, bool radiated)
    {
        // Nothing is parked twice, and nothing is parked without a partner.
        if (_logTaken || _dx.Length < 3) return;
        // Leaving right after our roger went out counts as a sent close.
        var radiatedClose = _sentClose || (leaving && _rr73Out);
        // NativeFt8Log.ShouldCommit receives all the flags and decides whether this contact
        // qualifies.
        if (!NativeFt8Log.ShouldCommit(_dx, _halt, sentClose: radiatedClose, leaving, radiated))
            return;
        _logTaken = true;
        // Remembered so a late repeat from this station re-opens its roger instead of logging
        // again.
        _resendDx = _dx;
        var draft = DraftLocked();
        _done.Enqueue(draft);
        Trace?.Note("park", draft.DxCall + " halt=" + _halt + " sentClose=" + _sentClose
            + " leaving=" + leaving + " radiated=" + radiated + " rcvd=" + draft.ReportRcvd);
    }

    /// <summary>Free the slot for the next contact or CQ.</summary>
    private void MoveOnAfterCloseLocked()
    {
        // Reached only after a close went out, so the contact is offered for logging as radiated.
        ParkCurrentLocked(leaving: false, radiated: true);
        _sentClose = false;
        _rr73Out = false;
        _listenedAfterClose = false;
        _awaitListen = false;
        _repeatReport = false;
        _closeSends = 0;
        _rr73Extra = 0;
        // Kept to tell below whether a new partner was armed.
        var priorDx = _dx;
        // Hound: after our 73, return to hunting — never passive CQ idle.
        if (Ft8Expedition.IsHoundRole(_opt.OpMode))
        {
            _dx = "";
            _dxGrid = "";
            _fromCq = false;
            _txEnabled = false;
            _txIndex = 0;
            _msgs = new[] { "", "", "", "", "", "" };
            _halt = "hound-hunting";
            Trace?.Note("arm", "hound-hunting");
            return;
        }
        // Fox: work the queued callers first.
        if (Ft8Expedition.IsFoxRole(_opt.OpMode) && _foxQueue.Count > 0)
            ArmFoxQueueLocked();
        else if (_callers.Count > 0)
            ArmBestCallerLocked("pileup");
        // Nobody was armed, and we are still on the same partner at slot 4 or 5: return to CQ with
        // TX on.
        var resume = _foxQueue.Count == 0 && _callers.Count == 0 && Ft8Console.SameCall(priorDx, _dx)
                     && _txIndex is 4 or 5;
        if (resume)
        {
            ArmCqLocked();
            _txEnabled = true;
            Trace?.Note("arm", "cq-after-close");
        }
    }

    private void ArmBestCallerLocked(string source)
    {
        var pick = TakeBestCallerLocked();
        if (pick == null) return;
        // The slot is derived from the remembered message, so a caller who already sent a report
        // starts past slot 1.
        var nextTx = Ft8Console.NextTxAfter(pick.Value.Tick.Message, _opt.MyCall, _opt.SkipTx1);
        ArmWorkLocked(pick.Value.Call, pick.Value.Snr, pick.Value.Grid, fromCq: true,
            txIndex: nextTx, source: source);
        var extra = ExtraToken(pick.Value.Tick.Message);
        if (Ft8Console.LooksReport(extra))
            _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));
        if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode))
            ApplyWorkRoleLocked();
        else
            LockOpposite(pick.Value.Heard);
        _txEnabled = true;
        _halt = "";
    }

    /// <summary>
    /// Ties keep the earlier entry because the comparison is strict. The whole list is cleared, so
    /// every other caller is forgotten.
    /// </summary>
    private (string Call, int Snr, string Grid, DecodeTick Tick, Ft8PeriodKind Heard)? TakeBestCallerLocked()
    {
        ExpireCallersLocked();
        if (_callers.Count == 0) return null;
        var bi = 0;
        for (var i = 1; i < _callers.Count; i++)
            if (_callers[i].Snr > _callers[bi].Snr) bi = i;
        var b = _callers[bi];
        _callers.Clear();
        return (b.Call, b.Snr, b.Grid, b.Tick, b.Heard);
    }

    /// <summary>Remember a caller — one entry per call, best SNR kept.</summary>
    private void RememberCallerLocked(string their, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard)
    {
        their = (their ?? "").Trim().ToUpperInvariant();
        if (their.Length < 3) return;
        for (var i = 0; i < _callers.Count; i++)
        {
            if (!Ft8Console.SameCall(_callers[i].Call, their)) continue;
            // A stronger report replaces the entry. A weaker one only refreshes its cycle so it
            // does not expire.
            if (snr > _callers[i].Snr)
                _callers[i] = (their, snr, grid ?? "", tick, heard, _cycle);
            else _callers[i] = _callers[i] with { Cycle = _cycle };   // still calling
            return;
        }
        _callers.Add((their, snr, grid ?? "", tick, heard, _cycle));

        // Only calls not yet in the list reach the Fox queue, because repeats return above.
        if (Ft8Expedition.IsFoxRole(_opt.OpMode))
            QueueFoxLocked(their, snr, grid ?? "", tick, heard);
    }

    private void QueueFoxLocked(string their, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard)
    {
        // The current partner and our own call are never queued.
        if (Ft8Console.SameCall(their, _dx) || IsMe(their)) return;
        for (var i = 0; i < _foxQueue.Count; i++)
        {
            if (!Ft8Console.SameCall(_foxQueue[i].Call, their)) continue;
            if (snr > _foxQueue[i].Snr) _foxQueue[i] = (their, snr, grid, tick, heard);
            return;
        }
        // The queue holds at most 5 entries. A sixth new call drops the oldest entry at index 0.
        if (_foxQueue.Count >= 5) _foxQueue.RemoveAt(0);
        _foxQueue.Add((their, snr, grid, tick, heard));
    }

    private void ArmFoxQueueLocked()
    {
        if (_foxQueue.Count == 0) return;
        // The strongest entry is removed. Unlike the caller list, the other queued calls stay.
        var bi = 0;
        for (var i = 1; i < _foxQueue.Count; i++)
            if (_foxQueue[i].Snr > _foxQueue[bi].Snr) bi = i;
        var pick = _foxQueue[bi];
        _foxQueue.RemoveAt(bi);
        var nextTx = Ft8Console.NextTxAfter(pick.Tick.Message, _opt.MyCall, _opt.SkipTx1);
        ArmWorkLocked(pick.Call, pick.Snr, pick.Grid, fromCq: true, txIndex: nextTx, source: "fox-queue");
        var extra = ExtraToken(pick.Tick.Message);
        if (Ft8Console.LooksReport(extra))
            _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));
        ApplyWorkRoleLocked();
        _txEnabled = true;
        _halt = "";
    }

    private void ExpireCallersLocked()
    {
        // Keep callers while a QSO is in flight; expire them between QSOs.
        if (QsoOpenLocked() && !_sentClose) return;
        // With _cycle at 13, entries last heard before cycle 11 are removed.
        _callers.RemoveAll(c => c.Cycle < _cycle - 2);
    }

    private static bool IsRReport(string? extra)
    {
        var e = (extra ?? "").Trim().ToUpperInvariant();
        // Requires a leading R and the whole token passing LooksReport.
        return e.StartsWith('R') && Ft8Console.LooksReport(e);
    }

    private Ft8TxPlan Snapshot(bool arm, bool halt, string reason, bool qsy = false, int assigned = 0)
    {
        // Only plans with a reason are traced.
        if (reason.Length > 0)
            Trace?.Note("plan", reason + " dx=" + _dx + " tx=" + _txIndex);
        // Snapshot plans never transmit this slot. They report the current slot, message and audio
        // frequency.
        return new Ft8TxPlan
        {
            ArmTx = arm,
            HaltTx = halt,
            TransmitThisSlot = false,
            TxIndex = _txIndex,
            Message = LiveMessage(),
            AudioHz = AudioHzLocked(),
            QsyWaterfall = qsy,
            AssignedHz = assigned,
            Reason = reason,
        };
    }

    private string LiveMessage()
    {
        // Fox: the RR73 (Tx4) hands off to the next caller as a compound message.
        if (Ft8Expedition.IsFoxRole(_opt.OpMode) && _txIndex == 4 && _dx.Length >= 3)
        {
            // The handoff goes only to a caller other than the current partner. Without one, plain
            // slot 4 is returned.
            var hand = PeekBestCallerLocked();
            if (hand != null && !Ft8Console.SameCall(hand.Value.Call, _dx))
                return Ft8Expedition.BuildFoxCompound(_dx, hand.Value.Call, hand.Value.Snr);
        }
        // Slot 0 or anything outside 1..6 gives an empty message, which stops transmission.
        return _txIndex is >= 1 and <= 6 ? _msgs[_txIndex - 1] : "";
    }

    /// <summary>
    /// Special-op TX audio: SuperHound and a Hound that is calling use the Hound call frequency;
    /// Fox is clamped to the Fox range; otherwise the default TX frequency.
    /// </summary>
    private int AudioHzLocked()
    {
        if (_opt.OpMode == Ft8OpMode.SuperHound)
            return Ft8Expedition.ClampHoundCallHz(_opt.DefaultTxHz);
        // A calling Hound uses HoundCallHz. Once working a Fox it uses DefaultTxHz, which may hold
        // a Fox-stream frequency it moved to.
        if (_opt.OpMode == Ft8OpMode.Hound && (_txIndex == 0 || _txIndex == 6 || _dx.Length == 0))
            return Ft8Expedition.ClampHoundCallHz(_opt.HoundCallHz);
        if (Ft8Expedition.IsFoxRole(_opt.OpMode)) return Ft8Expedition.ClampFoxTxHz(_opt.DefaultTxHz);
        return _opt.DefaultTxHz;
    }

    private (string Call, int Snr, string Grid, DecodeTick Tick, Ft8PeriodKind Heard)? PeekBestCallerLocked()
    {
        // The Fox queue is preferred over the caller list, and nothing is removed here.
        if (Ft8Expedition.IsFoxRole(_opt.OpMode) && _foxQueue.Count > 0)
        {
            var qi = 0;
            for (var i = 1; i < _foxQueue.Count; i++)
                if (_foxQueue[i].Snr > _foxQueue[qi].Snr) qi = i;
            var q = _foxQueue[qi];
            if (!Ft8Console.SameCall(q.Call, _dx))
                return (q.Call, q.Snr, q.Grid, q.Tick, q.Heard);
        }
        // Expiry runs even in a peek, so building a message can drop stale callers.
        ExpireCallersLocked();
        (string Call, int Snr, string Grid, DecodeTick Tick, Ft8PeriodKind Heard)? best = null;
        foreach (var c in _callers)
        {
            // The current partner is never offered as the next caller.
            if (Ft8Console.SameCall(c.Call, _dx)) continue;
            if (best == null || c.Snr > best.Value.Snr) best = (c.Call, c.Snr, c.Grid, c.Tick, c.Heard);
        }
        return best;
    }

    private Ft8PeriodKind TxPeriodLocked() =>
        _opt.TxEven ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd;

    private bool IsMe(string call) => Ft8Console.SameCall(call, _opt.MyCall);
    private bool SameDx(string call) => Ft8Console.SameCall(call, _dx);

    private bool DirectedAtMe(string message)
    {
        var p = (message ?? "").Trim().ToUpperInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Requires at least two words, with our call as the first.
        return p.Length >= 2 && IsMe(p[0]);
    }

    private static int SnrOf(DecodeTick tick) => tick.Snr;

    /// <summary>Wire <c>SpecialOperatingActivity</c>: 0 None, 1 F/H, 2 Fox, 6 SH, 7 SF.</summary>
    private static byte SpecialOpByte(Ft8OpMode mode) => mode switch
    {
        Ft8OpMode.Hound => 1,
        Ft8OpMode.Fox => 2,
        Ft8OpMode.SuperHound => 6,
        Ft8OpMode.SuperFox => 7,
        _ => 0,
    };

    /// <summary>
    /// MaxRetries below 1 becomes 1, and SlotMs of zero or less becomes 15000. Anything not
    /// recognised as FT4 is stored as FT8.
    /// </summary>
    private static Ft8SequencerOptions Clone(Ft8SequencerOptions o) => new()
    {
        MyCall = (o.MyCall ?? "").Trim().ToUpperInvariant(),
        MyGrid = Ft8Console.ShortGrid(o.MyGrid),
        Activity = Ft8Console.NormalizeActivity(o.Activity),
        AutoSeq = o.AutoSeq,
        AnswerAll = o.AnswerAll,
        SkipTx1 = o.SkipTx1,
        TxEven = o.TxEven,
        MaxRetries = o.MaxRetries < 1 ? 1 : o.MaxRetries,
        OpMode = o.OpMode,
        HoundCallHz = o.HoundCallHz,
        DefaultTxHz = o.DefaultTxHz,
        HoldTx = o.HoldTx,
        CallPick = o.CallPick,
        SlotMs = o.SlotMs <= 0 ? 15000 : o.SlotMs,
        Mode = Ft8SlotClock.IsFt4(o.Mode) ? "FT4" : "FT8",
    };
}
