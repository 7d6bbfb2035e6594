/*
 * Sets ack rules for input events. Moves request no ack; other events wait eight times the RTT,
 * kept within 0.8–5 s, or 3 s when the RTT is unusable.
 */
namespace NortaRel.Core;

public static class InputAckTimeoutPolicy
{
    public const int HighFallbackTimeoutMs = 3000;

    public const int HighMinTimeoutMs = 800;

    public const int HighMaxTimeoutMs = 5000;

    public const int RttMultiplier = 8;

    public const int HighMaxRetries = 2;

    public static bool ShouldRequestAck(bool isMove) => !isMove;

    public static int ResolveTimeoutMs(bool isMove, double rttMs)
    {
        if (isMove)
            return HighFallbackTimeoutMs;

        if (!double.IsFinite(rttMs) || rttMs <= 0)
            return HighFallbackTimeoutMs;

        // Example: a 50 ms RTT gives 400, raised to 800; 300 ms gives 2400.
        return (int)Math.Clamp(rttMs * RttMultiplier, HighMinTimeoutMs, HighMaxTimeoutMs);
    }

    public static bool IsTimedOut(long sentTicks, long nowTicks, long frequency, int timeoutMs)
    {
        if (sentTicks <= 0 || frequency <= 0 || timeoutMs <= 0)
            return false;
        // At 10,000,000 ticks per second, a 9,000,000-tick gap is 900 ms.
        return (nowTicks - sentTicks) * 1000.0 / frequency >= timeoutMs;
    }

    public static bool ShouldCountRenderTimeout(uint expectedRtpTimestamp)
    {
        // A zero expected timestamp is never counted as a render timeout.
        return expectedRtpTimestamp != 0;
    }
}
