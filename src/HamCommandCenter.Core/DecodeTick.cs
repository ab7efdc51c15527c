namespace HamCommandCenter.Core;

/// <summary>
/// One decode row of the band activity table, as the decoders, the sequencer and the
/// pages share it. Mutable: the activity table refreshes <see cref="IsNew"/> and
/// <see cref="Id"/> in place when the same line is decoded again.
/// </summary>
public sealed class DecodeTick
{
    /// <summary>Slot time as ms since UTC midnight; the key that groups one slot's lines.</summary>
    public uint TimeMs { get; set; }
    /// <summary>Slot start shown in the table.</summary>
    public TimeOnly Time { get; set; }
    /// <summary>Audio offset of the signal (Hz).</summary>
    public int DfHz { get; set; }
    /// <summary>
    /// Signal-to-noise figure as the decoder reports it.
    /// </summary>
    public int Snr { get; set; }
    /// <summary>Time offset from the nominal start (s).</summary>
    public double Dt { get; set; }
    /// <summary>Row marker of the mode: <c>~</c> FT8, <c>+</c> FT4, <c>:</c> Q65.</summary>
    public string Mode { get; set; } = "";
    /// <summary>
    /// The decoded message text.
    /// </summary>
    public string Message { get; set; } = "";
    /// <summary>The station the line is from, as <see cref="Ft8Console.ExtractWorkCall"/> reads it.</summary>
    public string DxCall { get; set; } = "";
    /// <summary>
    /// Locator carried by the line, or empty. Anything that is not a 4- or 6-character locator
    /// gives no position in DigiEngineHost.Locate.
    /// </summary>
    public string Grid { get; set; } = "";
    /// <summary>
    /// Band label of the row.
    /// </summary>
    public string Band { get; set; } = "";
    /// <summary>True while the line belongs to the newest decoded slot.</summary>
    public bool IsNew { get; set; }
    /// <summary>The decoder was not sure of the line; it is shown but never spotted.</summary>
    public bool LowConfidence { get; set; }
    /// <summary>Q65 AP pass that produced the line; -1 for other modes.</summary>
    public int Q65Ap { get; set; } = -1;
    /// <summary>Q65 slots averaged into the line; 0 for other modes.</summary>
    public int Q65Avg { get; set; }
    /// <summary>Row id the desk answers with (<c>work</c> op); empty until assigned.</summary>
    public string Id { get; set; } = "";
    /// <summary>A line that did not come off the air (our own echo, a replay): never listed or spotted.</summary>
    public bool OffAir { get; set; }
}
