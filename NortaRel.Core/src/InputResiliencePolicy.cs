/*
 * Timing and duplicate-detection rules for input delivery, kept free of state.
 */
namespace NortaRel.Core;

/// <summary>
/// Pure, portable rules for the operator input resilience work.
/// </summary>
public static class InputResiliencePolicy
{
    public const int HelperKickCooldownMs = 1_500;
    public const int DesktopRefreshMs = 200;
    public const int DesktopRefreshFailMs = 100;
    public const int PipeRetryDelayMs = 80;
    public const int RecentSequenceLimit = 16_384;

    /// <summary>
    /// A last kick of zero or below counts as never kicked, so the first kick always passes.
    /// </summary>
    public static bool ShouldKickHelper(long lastKickTickMs, long nowTickMs)
        => lastKickTickMs <= 0 || nowTickMs - lastKickTickMs >= HelperKickCooldownMs;

    public static int DesktopRefreshSleepMs(bool openFailed)
        => openFailed ? DesktopRefreshFailMs : DesktopRefreshMs;

    /// <summary>
    /// A sequence of zero or below is never treated as a duplicate.
    /// </summary>
    public static bool IsDuplicateSequence(long sequence, bool alreadySeen)
        => sequence > 0 && alreadySeen;
}
