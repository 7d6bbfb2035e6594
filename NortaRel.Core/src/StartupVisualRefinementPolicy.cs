/*
 * Decides whether a startup visual refinement may run, using only the passed-in session
 * measurements. It returns true only while the session is at most 6000 ms old, decoding began at
 * least 450 ms ago, the viewer has decoded with fresh feedback and is not paused, and loss and
 * queues are low. Each check is an independent early exit, so reordering them does not change the
 * result.
 */
namespace NortaRel.Core;

public static class StartupVisualRefinementPolicy
{
    public const int MinimumDecodedAgeMs = 450;
    public const int MaximumSessionAgeMs = 6000;
    /// <summary>
    /// A fraction, not a percentage: 0.002 is 0.2% loss.
    /// </summary>
    public const double MaximumLossFraction = 0.002;
    public const double MaximumPacerQueueMs = 25;
    public const double MaximumQueueDelayMs = 25;

    public static bool IsEligible(
        long sessionAgeMs,
        long decodedAgeMs,
        bool viewerDecoded,
        bool feedbackFresh,
        double controlLossFraction,
        double pacerQueueMs,
        double queueDelayMs,
        ContentActivity activity,
        bool keyframePending,
        bool visualRefreshActive,
        bool viewerPaused,
        bool visualHealthKnown,
        bool visualHealthGood)
    {
        // A paused viewer holds every refinement.
        if (!viewerDecoded || !feedbackFresh || viewerPaused)
            return false;
        if (sessionAgeMs < 0 || sessionAgeMs > MaximumSessionAgeMs)
            return false;
        // A decode age beyond the session age is inconsistent and rejected; with a 3000 ms
        // session, 500 passes but 400 fails.
        if (decodedAgeMs < MinimumDecodedAgeMs || decodedAgeMs > sessionAgeMs)
            return false;
        // NaN compares false against every limit below and would slip through them, so non-finite
        // metrics are rejected here first.
        if (!double.IsFinite(controlLossFraction)
            || !double.IsFinite(pacerQueueMs)
            || !double.IsFinite(queueDelayMs))
        {
            return false;
        }
        if (keyframePending || visualRefreshActive)
            return false;
        if (activity is ContentActivity.FullMotion or ContentActivity.Scroll)
            return false;
        if (controlLossFraction > MaximumLossFraction)
            return false;
        if (pacerQueueMs > MaximumPacerQueueMs || queueDelayMs > MaximumQueueDelayMs)
            return false;
        // An unknown health state does not block; only a known bad reading does.
        if (visualHealthKnown && !visualHealthGood)
            return false;
        return true;
    }
}
