namespace HamCommandCenter.Core;

/// <summary>
/// Pure decisions for the embedded FT8 host's QSO draft. Lives outside
/// NativeFt8Host so <see cref="ShouldCommit"/> can be tested without
/// Ft8AudioEngine.
/// </summary>
public static class NativeFt8Log
{
    /// <summary>True when the halt reason is the far side's close (RR73/73/RRR, or a fox RR73).</summary>
    public static bool IsCloseHalt(string halt) =>
        halt is "rx-rr73" or "rx-73" or "rx-rrr" or "fox-rr73";

    /// <summary>
    /// A <see cref="NativeQsoDraft"/> becomes one logged QSO when the DX
    /// station's close was heard, or when we sent our close and then ran out
    /// of retries, completed a transmission, or left the exchange.
    /// </summary>
    public static bool ShouldCommit(string dx, string halt, bool sentClose, bool leaving, bool radiated = false)
    {
        // Anything shorter than three characters is not a callsign.
        if (string.IsNullOrWhiteSpace(dx) || dx.Trim().Length < 3)
        {
            // A blank or too-short call never commits, whatever the halt reason.
            return false;
        }

        // This check runs first, so a heard close from the far side commits even when our own
        // close was never sent.
        if (IsCloseHalt(halt))
        {
            return true;             // the far side's full RR73/73/RRR close
        }

        // Retries exhausted after we sent our close.
        if (halt == "retries" && sentClose)
        {
            return true;
        }

        // A completed transmission of our close.
        if (radiated && sentClose)
        {
            return true;
        }

        // Leaving without having sent our close drops the draft, and so does any halt reason not
        // listed above.
        return leaving && sentClose;
    }
}
