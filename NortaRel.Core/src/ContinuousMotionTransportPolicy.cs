namespace NortaRel.Core;

/// <summary>
/// Detects the continuous-motion shape of self-serialization: the pacer holds a persistent
/// local backlog and the actual scene demand is far above the encoder budget, while confirmed
/// downstream feedback still says the path is clean. Raising FPS or bitrate while the local
/// network queue is already growing only feeds that backlog.
/// </summary>
public static class ContinuousMotionTransportPolicy
{
    public const double MinimumPacerQueueMs = 45;
    public const double MaximumPacerQueueMs = 260;
    public const double MaximumRttInflationMs = 12;
    public const double MaximumOneWayQueueDelayMs = 20;
    public const double MaximumWindowFillRatio = 0.75;

    /// <summary>
    /// Share of the reference in-flight window the pacer queue may hold; the hard byte
    /// ceiling <see cref="AbsoluteMaximumQueuedBytes"/> still bounds interactive latency.
    /// </summary>
    public const double MaximumQueuedWindowFraction = 0.65;
    public const long AbsoluteMaximumQueuedBytes = 180_000;

    /// <summary>
    /// Demand must beat the encoder budget by this much: a barely-loaded motion clip is not
    /// self-serialization, it is just a busy screen.
    /// </summary>
    public const double MinimumSceneDemandRatio = 1.1;

    public const double MaximumLossFraction = 0.002;

    /// <summary>
    /// True while the stream is active, in motion and demanding, feedback is confirmed and the
    /// RTT baseline is ready, RTT inflation and loss are low, the pacer queue lies between
    /// <see cref="MinimumPacerQueueMs"/> and <see cref="MaximumPacerQueueMs"/>, queued bytes and
    /// window fill stay below their limits, and scene demand is far above the encoder budget.
    /// </summary>
    public static bool IsSelfSerializationLimited(
        bool active,
        bool motion,
        bool demand,
        bool confirmedFeedbackTrusted,
        bool rttBaselineReady,
        double rttInflationMs,
        double oneWayQueueDelayMs,
        double lossFraction,
        double pacerQueueMs,
        long pacerQueuedBytes,
        long referenceWindowBytes,
        double windowFillRatio,
        int sceneDemandBps,
        int encoderBudgetBps)
    {
        // Every precondition must hold; any unset flag means no limitation is reported.
        if (!active || !motion || !demand
            || !confirmedFeedbackTrusted || !rttBaselineReady)
        {
            return false;
        }

        if (!double.IsFinite(rttInflationMs)
            || rttInflationMs > MaximumRttInflationMs)
        {
            return false;
        }

        // One-way queue delay is only checked for being finite; its 20 ms constant is not applied
        // here.
        if (!double.IsFinite(oneWayQueueDelayMs))
        {
            return false;
        }

        if (!double.IsFinite(lossFraction) || lossFraction > MaximumLossFraction)
            return false;

        if (!double.IsFinite(pacerQueueMs)
            || pacerQueueMs < MinimumPacerQueueMs
            || pacerQueueMs > MaximumPacerQueueMs)
        {
            return false;
        }

        if (pacerQueuedBytes <= 0 || referenceWindowBytes <= 0)
            return false;

        // Limit is 65% of the reference window, kept within 24,000..180,000 bytes; e.g. a
        // 100,000-byte window gives 65,000, a 20,000-byte window gives 24,000.
        var queuedByteLimit = Math.Min(
            AbsoluteMaximumQueuedBytes,
            Math.Max(
                24_000L,
                (long)Math.Ceiling(referenceWindowBytes * MaximumQueuedWindowFraction)));
        if (pacerQueuedBytes > queuedByteLimit
            || windowFillRatio > MaximumWindowFillRatio)
        {
            return false;
        }

        // Demand must be at least 2 Mbps and at least 1.1 times the budget, e.g. a 3 Mbps budget
        // needs 3.3 Mbps; a zero or negative budget counts as 1 bps.
        return sceneDemandBps >= Math.Max(
            2_000_000,
            (int)Math.Ceiling(Math.Max(1, encoderBudgetBps) * MinimumSceneDemandRatio));
    }
}
