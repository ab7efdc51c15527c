/*
 * Holds a fixed table of bands, each with its edges in hertz and a Q65 dial frequency. NameOf maps
 * a frequency to the first band whose range contains it. Find looks a band up by name, ignoring
 * case and surrounding spaces.
 */
using System;
using System.Collections.Generic;

namespace Hcc.Module.Tropo;

/// <summary>The six-metre-and-up bands a tropo operator keeps on Q65, as the module's
/// single source of truth.</summary>
public static class TropoBands
{
    public sealed record Band(string Name, long LowHz, long HighHz, long Q65DialHz);

    public static readonly IReadOnlyList<Band> All =
    [
        new Band("6m",    50_000_000L,   54_000_000L,    50_275_000L),
        new Band("4m",    69_000_000L,   71_000_000L,    70_200_000L),
        new Band("2m",   144_000_000L,  148_000_000L,   144_180_000L),
        new Band("1.25m",219_000_000L,  225_000_000L,   222_065_000L),
        new Band("70cm", 420_000_000L,  450_000_000L,   432_065_000L),
        new Band("33cm", 902_000_000L,  928_000_000L,   902_065_000L),
        new Band("23cm",1_240_000_000L,1_300_000_000L, 1_296_065_000L),
        new Band("13cm",2_300_000_000L,2_450_000_000L, 2_304_065_000L),
        new Band("9cm", 3_300_000_000L,3_500_000_000L, 3_400_065_000L),
        new Band("5cm", 5_650_000_000L,5_925_000_000L, 5_760_200_000L),
        new Band("3cm",10_000_000_000L,10_500_000_000L,10_368_200_000L),
        new Band("1.2cm",24_000_000_000L,24_250_000_000L,24_048_200_000L),
    ];

    /// <returns>Lower-case name ("2m", "1.25m", "70cm"…), or "" outside every band.</returns>
    public static string NameOf(long hz)
    {
        // Ranges are half-open, so a band's HighHz falls outside it. For example, 148,000,000
        // returns "".
        foreach (var band in All)
            if (hz >= band.LowHz && hz < band.HighHz)
                return band.Name;
        return "";
    }

    public static Band? Find(string name)
    {
        // Null becomes "", which matches no name, so Find returns null. Table names are
        // lower-case, so "2M " finds the "2m" band.
        var want = (name ?? "").Trim().ToLowerInvariant();
        foreach (var band in All)
            if (band.Name == want)
                return band;
        return null;
    }
}
