namespace NortaRel.Core;

/// <summary>
/// Derives the bounded wait for a capture fence from the target capture cadence,
/// the recently observed average wait and the run of consecutive timeouts.
/// </summary>
public static class StagingFenceWaitPolicy
{
    public const int MinimumBudgetMs = 12;
    public const int MaximumBudgetMs = 28;

    public static int CalculateBudgetMs(int targetFps, double averageWaitMs, int consecutiveTimeouts)
    {
        // Zero or negative fps means 60; anything under 10 is raised to 10, so cadence never
        // exceeds 100 ms before clamping.
        var effectiveTargetFps = Math.Max(10, targetFps > 0 ? targetFps : 60);
        double cadenceMs = 1000.0 / effectiveTargetFps;
        // Weight the recent fence evidence, but keep the floor/ceiling
        // bounded independently of it.
        double attainedMs = double.IsFinite(averageWaitMs) && averageWaitMs > 0
            ? averageWaitMs * 1.35 + 2.0
            : 0;
        // Each consecutive timeout adds 2 ms, capped at four timeouts (8 ms).
        double retryMs = Math.Clamp(consecutiveTimeouts, 0, 4) * 2.0;
        // Example: 60 fps gives 16.7+3=19.7; an average of 10 ms with two timeouts gives
        // 15.5+4=19.5; the budget is ceil(19.7)=20 ms.
        int budget = (int)Math.Ceiling(Math.Max(MinimumBudgetMs, Math.Max(
            cadenceMs + 3.0, attainedMs + retryMs)));
        return Math.Clamp(budget, MinimumBudgetMs, MaximumBudgetMs);
    }
}
