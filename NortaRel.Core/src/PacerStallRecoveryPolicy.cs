/*
 * A recovery is allowed when the head frame has aged 4 s and at least 4 s have passed since the
 * last recovery. This keeps recoveries from running closer together than the cooldown.
 */
namespace NortaRel.Core;

public static class PacerStallRecoveryPolicy
{
    public const int StuckFrameThresholdMs = 4000;
    public const int RecoveryCooldownMs = 4000;

    public static bool ShouldRecover(long headAgeMs, long msSinceLastRecovery)
        => headAgeMs >= StuckFrameThresholdMs &&
            msSinceLastRecovery >= RecoveryCooldownMs;
}
