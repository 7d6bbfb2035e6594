/*
 * Maps event ages, visual fault recovery streaks and component states to the health strings
 * "good", "warn" and "bad".
 */
using System;

namespace NortaRel.Core;

public static class TelemetryHealthPolicy
{
    public const long VisualWarningActiveMs = 15_000;
    public const long VisualFailureActiveMs = 30_000;
    public const int VisualRecoveryGoodResultsRequired = 3;

    /// <summary>
    /// Returns -1 for an unset tick or one in the future, which IsRecent treats as not recent.
    /// </summary>
    public static long AgeMs(long nowTick, long eventTick) => eventTick <= 0 || nowTick < eventTick ? -1 : nowTick - eventTick;

    public static bool IsRecent(long nowTick, long eventTick, long activeMs)
    {
        var age = AgeMs(nowTick, eventTick);
        return age >= 0 && age <= activeMs;
    }

    public static int NextVisualGoodStreak(string health, bool matchedPending, int current)
    {
        // Unmatched results leave the streak as is, clamped to 0..3; a matched non-good result
        // drops it to 0, and a matched good one adds one, up to 3.
        if (!matchedPending) return Math.Clamp(current, 0, VisualRecoveryGoodResultsRequired);
        return !string.Equals(health, "good", StringComparison.OrdinalIgnoreCase)
            ? 0
            : Math.Min(VisualRecoveryGoodResultsRequired, Math.Max(0, current) + 1);
    }

    public static bool VisualFaultRecovered(int consecutiveGoodResults) => consecutiveGoodResults >= VisualRecoveryGoodResultsRequired;

    public static string ConnectionHealth(bool established, bool severe, bool warning) => established && !severe ? warning ? "warn" : "good" : "bad";

    /// <summary>
    /// Any "bad" wins at once; otherwise one "warn" makes the whole warn, and unknown strings count
    /// as good.
    /// </summary>
    public static string Aggregate(params string[] components)
    {
        var warning = false;
        foreach (var component in components)
        {
            if (string.Equals(component, "bad", StringComparison.OrdinalIgnoreCase)) return "bad";
            warning |= string.Equals(component, "warn", StringComparison.OrdinalIgnoreCase);
        }
        return warning ? "warn" : "good";
    }
}
