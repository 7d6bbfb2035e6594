namespace NortaRel.Core;

/// <summary>
/// When the adapter keeps failing to start capture (e.g. headless host with no
/// display output), retrying on every heartbeat only produces repeated
/// restart/status noise. After several consecutive failures, wait before
/// trying again.
/// </summary>
public static class CaptureReinitBackoffPolicy
{
    /// <summary>First N failures retry immediately (transient glitches).</summary>
    public const int FailuresBeforeBackoff = 3;

    /// <summary>First backoff step.</summary>
    public const int MinBackoffMs = 5000;

    /// <summary>5-minute cap so a manually reconnected host is not stuck.</summary>
    public const int MaxBackoffMs = 300_000;

    /// <summary>Backoff before the next attempt; 0 = retry immediately.</summary>
    public static int BackoffMsFor(int consecutiveFailures)
    {
        if (consecutiveFailures <= FailuresBeforeBackoff)
            return 0;

        // The delay doubles per failure past the third: 4 failures give 5 s, 6 give 20 s, 9 give
        // 160 s, and 10 or more give 300 s. The step cap and early return keep the doubling
        // bounded.
        int step = Math.Min(consecutiveFailures - FailuresBeforeBackoff, 16);
        long backoff = MinBackoffMs;
        for (int i = 1; i < step; i++)
        {
            backoff *= 2;
            if (backoff >= MaxBackoffMs)
                return MaxBackoffMs;
        }

        return (int)Math.Clamp(backoff, MinBackoffMs, MaxBackoffMs);
    }

    public static bool ShouldAttempt(int consecutiveFailures, long lastFailureTickMs, long nowTickMs)
    {
        int backoff = BackoffMsFor(consecutiveFailures);
        if (backoff == 0)
            return true;

        // Without a recorded failure time the attempt runs now, whatever the count.
        if (lastFailureTickMs <= 0)
            return true;

        return nowTickMs - lastFailureTickMs >= backoff;
    }
}
