namespace HamCommandCenter.Core;

/// <summary>
/// The radio and QSO state in the WSJT-X status shape: what the engine has queued, keyed
/// and decoded. <see cref="Ft8Console.SyncFromRadio"/> keeps the console in step with it.
/// </summary>
public sealed class RadioStatus
{
    /// <summary>
    /// Dial frequency in Hz. The Tropo snapshot passes a negative rig frequency as 0.
    /// </summary>
    public ulong DialFrequencyHz { get; set; }
    public string Mode { get; set; } = "";
    public string TxMode { get; set; } = "";
    public string DxCall { get; set; } = "";
    public string DxGrid { get; set; } = "";
    /// <summary>
    /// DeCall and DeGrid are our own station, as in the WSJT-X status "DE" fields.
    /// </summary>
    public string DeCall { get; set; } = "";
    public string DeGrid { get; set; } = "";
    /// <summary>The report we send.</summary>
    public string Report { get; set; } = "";
    /// <summary>The message the engine transmits next.</summary>
    public string TxMessage { get; set; } = "";
    public bool TxEnabled { get; set; }
    public bool Transmitting { get; set; }
    public bool Decoding { get; set; }
    /// <summary>True when we transmit in the even (first) period.</summary>
    public bool TxFirst { get; set; }
    public int TxDf { get; set; }
    public int RxDf { get; set; }
    /// <summary>Special operating activity: 0 none, 1 F/H, 2 Fox, 6 SuperHound, 7 SuperFox.</summary>
    public byte SpecialOp { get; set; }
    /// <summary>T/R period in whole seconds.</summary>
    public uint TrPeriod { get; set; }
    public string ClientId { get; set; } = "";
    public string ClientVersion { get; set; } = "";
}
