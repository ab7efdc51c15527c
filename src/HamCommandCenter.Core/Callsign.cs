using System.Text.RegularExpressions;

namespace HamCommandCenter.Core;

/// <summary>Callsign shapes: hashed calls, modified calls and what a real amateur call looks like.</summary>
public static partial class Callsign
{
    /// <summary>ITU shape: a prefix (letters, digit+letters or letter+digit), one digit, a 1–4 letter suffix.</summary>
    [GeneratedRegex("^(?:[A-Z]{1,2}|[0-9][A-Z]{1,2}|[A-Z][0-9])[0-9][A-Z]{1,4}$")]
    private static partial Regex Shape();

    /// <summary>A hashed call back to the plain form: <c>&lt;K1ABC&gt;</c> → <c>K1ABC</c>, upper-cased.</summary>
    public static string StripHash(string? token) =>
        (token ?? "").Trim().Trim('<', '>').Trim().ToUpperInvariant();

    /// <summary>
    /// The base call of a (possibly modified) call: <c>K1ABC/P</c> and <c>EA8/K1ABC</c> → <c>K1ABC</c>.
    /// Empty when no part is a real call.
    /// </summary>
    public static string Canonical(string? call)
    {
        // When several parts have the shape, the longest one wins and a tie keeps the first. A
        // null or empty call, or one with no part of that shape, gives an empty result.
        var best = "";
        foreach (var part in StripHash(call).Split('/', StringSplitOptions.RemoveEmptyEntries))
            if (Shape().IsMatch(part) && part.Length > best.Length) best = part;
        return best;
    }

    /// <summary>True for a real amateur callsign, plain, hashed or with a /modifier.</summary>
    public static bool IsReal(string? call) => Canonical(call).Length > 0;
}
