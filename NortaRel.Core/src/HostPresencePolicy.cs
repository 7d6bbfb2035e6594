/*
 * Governs waits on a host reported as not listening. NextStreak counts consecutive not-listening
 * reports, and both cap methods shorten any non-zero-streak timeout. ShouldFailFast trips at a
 * streak of three.
 */
namespace NortaRel.Core;

public static class HostPresencePolicy
{
    public const int FailFastStreak = 3;

    public const int NotListeningTimeoutCapMs = 6000;

    public const int NotListeningAnswerTimeoutCapSeconds = 6;

    /// <summary>
    /// Example: a scheduled 15 s with streak 1 yields 6; with streak 0 it stays 15.
    /// </summary>
    public static int CapAnswerTimeoutSeconds(int scheduledTimeoutSeconds, int notListeningStreak)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(scheduledTimeoutSeconds, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(notListeningStreak);
        return notListeningStreak > 0
            ? Math.Min(scheduledTimeoutSeconds, NotListeningAnswerTimeoutCapSeconds)
            : scheduledTimeoutSeconds;
    }

    public static int NextStreak(int currentStreak, bool? hostListening)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(currentStreak);
        // An unknown (null) report clears the streak just as a listening one does.
        return hostListening is null or true ? 0 : currentStreak + 1;
    }

    public static int CapTimeoutMs(int scheduledTimeoutMs, int notListeningStreak)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(scheduledTimeoutMs, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(notListeningStreak);
        return notListeningStreak > 0
            ? Math.Min(scheduledTimeoutMs, NotListeningTimeoutCapMs)
            : scheduledTimeoutMs;
    }

    public static bool ShouldFailFast(int notListeningStreak)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(notListeningStreak);
        return notListeningStreak >= FailFastStreak;
    }
}
