namespace HamCommandCenter.Core;

/// <summary>
/// What the embedded host holds of a QSO between "we sent the close" and
/// "the QSO is logged".
/// </summary>
public sealed class NativeQsoDraft
{
    /// <summary>UTC instant the draft was opened.</summary>
    public DateTimeOffset StartUtc { get; init; }
    /// <summary>The DX station's decoded callsign.</summary>
    public string DxCall { get; init; } = "";
    /// <summary>The DX station's Maidenhead grid; empty when none decoded.</summary>
    public string DxGrid { get; init; } = "";
    /// <summary>The report WE sent.</summary>
    public string ReportSent { get; init; } = "";
    /// <summary>The report WE received; empty until the DX report is decoded.</summary>
    public string ReportRcvd { get; init; } = "";
}
