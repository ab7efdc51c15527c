/*
 * Create ignores every argument and returns an HccFt8Dsp with its default budget.
 */
namespace HamCommandCenter.Core;

public static class Ft8DspFactory
{
    public static IFt8Dsp Create(string myCall, string myGrid, bool contest = false, string? jt9Path = null)
        => new HccFt8Dsp(HccFt8Dsp.DefaultBudgetMs);
}
