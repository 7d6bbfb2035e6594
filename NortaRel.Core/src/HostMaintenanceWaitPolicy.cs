/*
 * Decides whether to keep polling a host reporting "updating" or "restarting" (any case), and for
 * how long, within a 180-second budget.
 */
using System;

namespace NortaRel.Core;

public static class HostMaintenanceWaitPolicy
{
    public const int MaxWaitMs = 180_000;
    public const int DefaultPollIntervalMs = 3_000;
    public const int MinPollIntervalMs = 1_000;
    public const int MaxPollIntervalMs = 10_000;

    public static bool IsMaintenance(string? hostStatus) =>
        string.Equals(hostStatus, "updating", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hostStatus, "restarting", StringComparison.OrdinalIgnoreCase);

    public static bool ShouldKeepWaiting(string? hostStatus, long waitedMs) =>
        IsMaintenance(hostStatus) && waitedMs < MaxWaitMs;

    /// <summary>
    /// A positive retry hint is clamped to 1 to 10 seconds; otherwise 3 seconds is used. The delay
    /// is capped by the time left, so a hint of 500 gives 1000, and 179000 ms waited gives at most
    /// 1000. At or past the limit it returns 0.
    /// </summary>
    public static int NextPollDelayMs(int? retryAfterMs, long waitedMs)
    {
        var requested = retryAfterMs is > 0
            ? Math.Clamp(retryAfterMs.Value, MinPollIntervalMs, MaxPollIntervalMs)
            : DefaultPollIntervalMs;
        var remaining = Math.Max(0L, MaxWaitMs - waitedMs);
        return (int)Math.Min(requested, remaining);
    }
}
