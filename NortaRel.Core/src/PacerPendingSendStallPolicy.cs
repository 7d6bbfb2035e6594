/*
 * A pacer counts as stalled only when at least 16 sends in a row stayed pending and no synchronous
 * send has happened for 2.5 s. Both conditions must hold.
 */
namespace NortaRel.Core;

public static class PacerPendingSendStallPolicy
{
    public const int MinConsecutivePendingSends = 16;
    public const int MinSilenceMs = 2500;

    public static bool IsStalled(int consecutivePendingSends, long msSinceLastSyncSend)
        => consecutivePendingSends >= MinConsecutivePendingSends &&
            msSinceLastSyncSend >= MinSilenceMs;
}
