/*
 * Decides whether a failed TCP punch gets one immediate retry, judged by its failure reason, and
 * gives the next punch attempt number, capped at 1000.
 */
using System;

namespace NortaRel.Core;

public static class TcpPunchFastRetryPolicy
{
    public const int MaxImmediateRetries = 1;
    public const int RetrySettleMs = TcpPunchAdoptionPolicy.HoleOpenSettleMs;

    public static bool ShouldRetry(string reason, int retriesUsed, bool cancellationRequested, int punchAttempt)
    {
        // Cancellation, an already used retry, attempt 1000 or a blank reason all end retrying;
        // with MaxImmediateRetries at 1, only retriesUsed 0 can pass.
        if (cancellationRequested || retriesUsed >= MaxImmediateRetries || punchAttempt >= 1000 || string.IsNullOrWhiteSpace(reason))
            return false;
        var normalized = reason.Trim();
        if (string.Equals(normalized, "listener_no_dialer", StringComparison.Ordinal)
            || string.Equals(normalized, "listener_unavailable", StringComparison.Ordinal)
            || string.Equals(normalized, "punch_timeout", StringComparison.Ordinal)
            || string.Equals(normalized, "connect_and_accept_failed", StringComparison.Ordinal)
            || string.Equals(normalized, "punch_auth_failed", StringComparison.Ordinal))
            return true;
        // Any other reason starting with connect_ or accept_ also qualifies; matching is
        // case-sensitive and done after trimming.
        return normalized.StartsWith("connect_", StringComparison.Ordinal)
            || normalized.StartsWith("accept_", StringComparison.Ordinal);
    }

    public static int NextAttempt(int punchAttempt) => Math.Clamp(punchAttempt + 1, 1, 1000);
}
