namespace NortaRel.Core;

/// <summary>
/// Conservative upward probe for blind feedback. Rendered Ack remains preferred;
/// local Pacer/write evidence can raise a low default only after path health proves quiet.
/// </summary>
public static class BlindFeedbackRampPolicy
{
    public const int GraceMs = 2500;
    public const int MaxProbeBitrateBps = 8_000_000;

    /// <summary>
    /// All four limits must hold; any single sign of queueing or loss blocks the probe.
    /// </summary>
    public static bool PathLooksClean(double loss, double pacerQueueMs, long pacerQueuedBytes, double windowFillRatio)
        => loss <= 0.005
            && pacerQueueMs <= 80
            && pacerQueuedBytes <= 72_000
            && windowFillRatio <= 0.35;

    /// <summary>
    /// Looser cleanliness check used while a fresh rendered Ack confirms the viewer keeps up.
    /// </summary>
    public static bool PathLooksCleanWithRenderedAck(bool renderedAckFresh, double loss, double pacerQueueMs, long pacerQueuedBytes)
        => renderedAckFresh
            && loss <= 0.005
            && pacerQueueMs <= 120
            && pacerQueuedBytes <= 128_000;

    /// <summary>
    /// Blind state may use local path cleanliness as a raise cap until rendered Ack exists.
    /// Never probes at or above <see cref="MaxProbeBitrateBps"/>.
    /// </summary>
    public static bool ShouldProbe(bool twccTrusted, long stateAgeMs, bool motion, bool pathClean, int currentBitrateBps)
        => !twccTrusted
            && pathClean
            && stateAgeMs >= GraceMs
            && currentBitrateBps < MaxProbeBitrateBps
            // Above 2 Mbps only a moving scene justifies probing further.
            && (motion || currentBitrateBps <= 2_000_000);
}
