/*
 * Lengthens a punch poll budget so it covers the server's retry time, never below floorMs and
 * never above 30 000 ms.
 */
using System;

namespace NortaRel.Core;

public static class TcpPunchPollBudget
{
    public const int MaxBudgetMs = 30000;

    public static long Extend(long currentBudgetMs, long elapsedMs, long serverNowMs, long retryUntilMs, long floorMs)
    {
        var budget = Math.Max(currentBudgetMs, floorMs);
        if (serverNowMs <= 0 || retryUntilMs <= serverNowMs) return budget;
        var remainingUntilRetry = retryUntilMs - serverNowMs;
        // E.g. elapsed 4000, server now 100000, retry until 112000: the required budget is 16000.
        var requiredBudget = elapsedMs + remainingUntilRetry;
        return Math.Clamp(Math.Max(budget, requiredBudget), floorMs, MaxBudgetMs);
    }
}
