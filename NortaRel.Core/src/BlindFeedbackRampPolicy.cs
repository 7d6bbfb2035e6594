namespace NortaRel.Core;

/// <summary>
/// Pure budget for upward behaviour changes that are not backed by direct
/// network evidence.
/// </summary>
public static class BlindFeedbackRampPolicy
{
    public const int GraceMs = 2500;
    public const int MaxProbeBitrateBps = 8_000_000;

    /// <summary>
    /// All four limits must hold: loss at most 0.5 %, queue at most 80 ms and 72,000 bytes, window
    /// fill at most 35 %.
    /// </summary>
    public static bool PathLooksClean(
        double loss,
        double pacerQueueMs,
        long pacerQueuedBytes,
        double windowFillRatio) =>
        loss <= 0.005 &&
        pacerQueueMs <= 80 &&
        pacerQueuedBytes <= 72_000 &&
        windowFillRatio <= 0.35;

    /// <summary>
    /// A fresh rendered ack replaces the window-fill check and loosens the queue limits to 120 ms
    /// and 128,000 bytes.
    /// </summary>
    public static bool PathLooksCleanWithRenderedAck(
        bool renderedAckFresh,
        double loss,
        double pacerQueueMs,
        long pacerQueuedBytes) =>
        renderedAckFresh &&
        loss <= 0.005 &&
        pacerQueueMs <= 120 &&
        pacerQueuedBytes <= 128_000;

    public static bool ShouldProbe(
        bool twccTrusted,
        long stateAgeMs,
        bool motion,
        bool pathClean,
        int currentBitrateBps)
    {
        // At or below 2 Mb/s a clean path may probe on its own; above that a
        // probe also needs motion.
        bool demandOrIdleAllowsProbe = motion || currentBitrateBps <= 2_000_000;

        // A probe needs untrusted TWCC, a state at least 2500 ms old, and a bitrate below 8 Mb/s.
        return !twccTrusted &&
               pathClean &&
               stateAgeMs >= GraceMs &&
               currentBitrateBps < MaxProbeBitrateBps &&
               demandOrIdleAllowsProbe;
    }
}
