namespace HamCommandCenter.Core;

/// <summary>Sequencer configuration (WSJT-X / JTDX Advanced menu analog).</summary>
public sealed class Ft8SequencerOptions
{
    public string MyCall       { get; set; } = "";
    public string MyGrid       { get; set; } = "";
    public string Activity     { get; set; } = "DX";
    public bool   AutoSeq      { get; set; } = true;   // auto-sequence after answering
    public bool   SkipTx1      { get; set; } = true;
    public bool   AnswerAll    { get; set; }
    /// <summary>
    /// ShouldTransmit maps true to the Even period, so by default TX falls in the :00/:30 slots of
    /// a 15 s cycle.
    /// </summary>
    public bool   TxEven       { get; set; } = true;
    public Ft8OpMode OpMode    { get; set; }
    public bool HoldTx         { get; set; }
    public Ft8CallPick CallPick { get; set; }
    public int MaxRetries      { get; set; } = 5;
    public int HoundCallHz     { get; set; } = Ft8Expedition.HoundCallHz;  // hound calling audio frequency
    public int DefaultTxHz     { get; set; } = 1500;
    /// <summary>
    /// 15000 matches the FT8 slot; Ft8SlotClock methods also treat a zero or negative slot length
    /// as 15000.
    /// </summary>
    public int SlotMs          { get; set; } = 15000;
    public string Mode         { get; set; } = "FT8";
}

/// <summary>Per-slot result: what to transmit this half-slot (if anything).</summary>
public sealed class Ft8TxPlan
{
    public bool   ArmTx             { get; init; }   // arm TX
    public bool   HaltTx            { get; init; }   // stop TX
    public bool   TransmitThisSlot  { get; init; }   // this slot's TX half should carry Message
    public string Message           { get; init; } = "";
    public int    TxIndex           { get; init; }
    public int    AudioHz           { get; init; }
    public string Reason            { get; init; } = "";
    public bool   QsyWaterfall      { get; init; }   // redirect waterfall to assigned TX tone
    public int    AssignedHz        { get; init; }   // assigned TX tone
}
