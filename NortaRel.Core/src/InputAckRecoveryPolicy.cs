/*
 * Signals recovery once an unacknowledged send has gone 3 s with no later ack. Tick gaps are
 * converted to milliseconds using the given frequency.
 */
namespace NortaRel.Core;

public static class InputAckRecoveryPolicy
{
    public const int MinimumSilenceMs = 3000;

    public static bool ShouldRecover(bool connected, long failedSentTicks, long lastAckTicks,
        long nowTicks, long frequency)
    {
        if (!connected || failedSentTicks <= 0 || frequency <= 0 || lastAckTicks >= failedSentTicks || nowTicks < failedSentTicks)
            return false;
        return (nowTicks - failedSentTicks) * 1000.0 / frequency >= MinimumSilenceMs;
    }
}
