/*
 * Computes how long to wait before retrying capture setup after repeated failures, and whether a
 * retry may run yet.
 */
namespace NortaRel.Core;

/// <summary>
/// Stops a wedged desktop from spawning a capture pipeline thread every second.
/// </summary>
public static class CaptureReinitBackoffPolicy
{
    public const int FailuresBeforeBackoff = 3;
    public const int MinBackoffMs = 5_000;
    public const int MaxBackoffMs = 300_000;

    public static int BackoffMsFor(int consecutiveFailures)
    {
        if (consecutiveFailures <= FailuresBeforeBackoff)
            return 0;

        // Up to 3 failures retry at once; after that the wait doubles from 5 s: 4 failures give 5
        // s, 5 give 10 s, 6 give 20 s, and from 10 failures on it stays at 300 s.
        var steps = Math.Min(consecutiveFailures - FailuresBeforeBackoff, 16);
        long backoff = MinBackoffMs;
        for (var i = 1; i < steps; i++)
        {
            backoff *= 2;
            if (backoff >= MaxBackoffMs)
                return MaxBackoffMs;
        }

        return (int)Math.Clamp(backoff, MinBackoffMs, MaxBackoffMs);
    }

    public static bool ShouldAttempt(
        int consecutiveFailures,
        long lastFailureTickMs,
        long nowTickMs)
    {
        var wait = BackoffMsFor(consecutiveFailures);
        if (wait == 0)
            return true;
        // A last-failure tick of zero or less is treated as no recorded failure, so the attempt
        // proceeds.
        if (lastFailureTickMs <= 0)
            return true;
        return nowTickMs - lastFailureTickMs >= wait;
    }
}
