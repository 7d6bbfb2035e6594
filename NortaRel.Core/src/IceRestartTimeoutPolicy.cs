/*
 * Sizes an ICE restart timeout as twice the observed connect time plus 3 s, kept within 12–45 s.
 */
namespace NortaRel.Core;

public static class IceRestartTimeoutPolicy
{
    public const int MinTimeoutMs = 12000;

    public const int MaxTimeoutMs = 45000;

    public const double ObservedMultiplier = 2.0;

    public const int SignalingMarginMs = 3000;

    public static int TimeoutMsFor(long observedIceConnectedMs)
    {
        if (observedIceConnectedMs <= 0)
            return MinTimeoutMs;

        // Example: 7000 gives 17000; 2000 gives 7000, raised to 12000; 25000 gives 53000, cut to
        // 45000.
        double derived = observedIceConnectedMs * ObservedMultiplier + SignalingMarginMs;
        if (derived <= MinTimeoutMs)
            return MinTimeoutMs;
        if (derived >= MaxTimeoutMs)
            return MaxTimeoutMs;

        return (int)derived;
    }
}
