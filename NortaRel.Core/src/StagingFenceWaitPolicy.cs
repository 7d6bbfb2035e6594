/*
 * Sizes the fence wait from the frame interval, observed waits and recent timeouts, always within
 * 12–28 ms.
 */
using System;

namespace NortaRel.Core;

/// <summary>Calcula o orçamento de espera do fence sem bloquear o render thread inteiro.</summary>
public static class StagingFenceWaitPolicy
{
    public const int MinimumBudgetMs = 12;
    public const int MaximumBudgetMs = 28;

    public static int CalculateBudgetMs(int targetFps, double averageWaitMs, int consecutiveTimeouts)
    {
        // Example: 60 fps, 8 ms average, 1 timeout gives 16.67+3=19.67 against 8×1.35+2+2=14.8, so
        // 20 ms. A non-positive fps counts as 60, and anything below 10 rises to 10 (100 ms,
        // clamped to 28).
        var safeTarget = Math.Max(10, targetFps > 0 ? targetFps : 60);
        var frameBudget = 1000.0 / safeTarget;
        var observed = double.IsFinite(averageWaitMs) && averageWaitMs > 0
            ? averageWaitMs * 1.35 + 2.0 : 0.0;
        var timeoutPenalty = Math.Clamp(consecutiveTimeouts, 0, 4) * 2.0;
        return Math.Clamp(
            (int)Math.Ceiling(Math.Max(MinimumBudgetMs, Math.Max(frameBudget + 3.0, observed + timeoutPenalty))),
            MinimumBudgetMs,
            MaximumBudgetMs);
    }
}
