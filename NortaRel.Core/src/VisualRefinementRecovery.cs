namespace NortaRel.Core;

/// <summary>Feedback-driven visual-health predicate for automatic return to the permitted static encoder after a rejected transition.</summary>
public readonly record struct VisualRefinementHealthDecision(bool Ready, int CleanSamples, string Reason);

/// <summary>
/// Counts consecutive clean observations. Any unhealthy sample resets the count to zero.
/// </summary>
public sealed class VisualRefinementHealthPolicy
{
    public const int RequiredCleanSamples = 3;
    public const double MaximumLossFraction = 0.01;
    public const double MaximumPacerQueueMs = 20;
    public const double MaximumQueueDelayMs = 60;
    public const long MaximumRenderedAckAgeMs = 3_000;
    public const long MinimumRenderedAckCount = 3;

    private int _cleanSamples;

    /// <summary>
    /// A negative ack age is rejected, so the timestamp cannot count as fresh. Three or more acks
    /// within 3 seconds stand in for a missing statistics window.
    /// </summary>
    public static bool HasFreshDeliveryEvidence(bool networkFeedbackFresh, long renderedAckCount, long renderedAckAgeMs) =>
        // LifecycleUpdate v2 acknowledgements prove recent end-to-end media execution even
        // when a low-traffic link has no completed QUIC statistics window.  They avoid
        // mistaking observation absence or setup silence for a clean route.
        networkFeedbackFresh ||
        (renderedAckCount >= MinimumRenderedAckCount &&
            renderedAckAgeMs >= 0 && renderedAckAgeMs <= MaximumRenderedAckAgeMs);

    public VisualRefinementHealthDecision Observe(
        bool deliveryEvidenceFresh,
        double lossFraction,
        double pacerQueueMs,
        double queueDelayMs,
        bool moderatePressure,
        bool severePressure,
        bool visualHealthKnown,
        bool visualHealthGood)
    {
        string? unhealthyReason = null;
        // Checks run in priority order and only the first failing condition is reported as the
        // reason.
        if (!deliveryEvidenceFresh) unhealthyReason = "delivery-evidence-stale";
        else if (severePressure) unhealthyReason = "severe-pressure";
        else if (moderatePressure) unhealthyReason = "moderate-pressure";
        else if (!double.IsFinite(lossFraction) || lossFraction > MaximumLossFraction) unhealthyReason = "loss";
        else if (!double.IsFinite(pacerQueueMs) || pacerQueueMs > MaximumPacerQueueMs) unhealthyReason = "pacer-queue";
        else if (!double.IsFinite(queueDelayMs) || queueDelayMs > MaximumQueueDelayMs) unhealthyReason = "network-queue";
        else if (visualHealthKnown && !visualHealthGood) unhealthyReason = "visual-health";
        if (unhealthyReason is not null)
        {
            _cleanSamples = 0;
            return new(false, 0, unhealthyReason);
        }
        // The cap keeps the counter at 3. Ready becomes true on the third consecutive clean sample
        // and stays true until a failure or Reset.
        _cleanSamples = Math.Min(RequiredCleanSamples, _cleanSamples + 1);
        bool ready = _cleanSamples >= RequiredCleanSamples;
        return new(ready, _cleanSamples, ready ? "clean-route" : "confirming-clean-route");
    }

    public void Reset() => _cleanSamples = 0;
}

public readonly record struct VisualTransitionRefreshDecision(
    bool Pending,
    bool Started,
    bool ForceKeyframe,
    string Reason,
    long AgeMs,
    long QuietMs);

/// <summary>Coordinates the single motion-to-static transition refresh with the regular encoder keyframe request path.</summary>
public sealed class VisualTransitionRefreshPolicy
{
    /// <summary>
    /// A change fraction of 0.32 or more counts as ongoing motion. Settling needs 120 ms without
    /// it, and 350 ms after the start forces the keyframe regardless.
    /// </summary>
    public const double OngoingActivityThreshold = 0.32;
    public const long SettleDelayMs = 120;
    public const long MaximumWaitMs = 350;

    private bool _pending;
    private long _startedMs;
    private long _lastActivityMs;

    /// <summary>True while a large completed transition is waiting for local motion to settle without reaching the screen cadence.</summary>
    public bool Pending => _pending;

    /// <param name="largeTransitionDetected">A large visual displacement has completed and cooldown allows a new start.</param>
    /// <param name="changedFraction">Quantised display change fraction. High values, including the transition stage itself, keep the window alive.</param>
    /// <param name="encoderHasPendingKeyframe">The existing encoder already owns a close-GOP request.</param>
    /// <param name="cooldownReady">The runtime start cooldown has elapsed.</param>
    public VisualTransitionRefreshDecision Observe(
        bool largeTransitionDetected,
        double changedFraction,
        bool encoderHasPendingKeyframe,
        bool cooldownReady,
        long nowMs)
    {
        // Out-of-range fractions are clamped, so a value above 1 behaves like full change.
        changedFraction = Math.Clamp(changedFraction, 0, 1);
        bool started = false;
        // A transition that the pending encoder keyframe already covers never enters the pending
        // state.
        if (!_pending && largeTransitionDetected && cooldownReady && encoderHasPendingKeyframe)
        {
            // This stage's permitted P frame already carries any pending decoder
            // recovery/torture IDR.  Single ownership avoids a second close-GOP
            // request while remaining bounded by ordinary capture cadence.
            return new(false, false, false, "covered-by-pending-keyframe", 0, 0);
        }
        // A new detection while already pending is ignored, so the start time and the deadline are
        // not moved.
        if (!_pending && largeTransitionDetected && cooldownReady)
        {
            _pending = true;
            _startedMs = nowMs;
            _lastActivityMs = nowMs;
            started = true;
        }

        if (!_pending)
            return new(false, false, false, "idle", 0, 0);

        // Activity extends the quiet window but never the age. The 350 ms deadline therefore still
        // bounds continuous motion.
        if (changedFraction >= OngoingActivityThreshold)
            _lastActivityMs = nowMs;
        return Evaluate(started, encoderHasPendingKeyframe, nowMs);
    }

    /// <summary>Poll without a new screen product.  No-content frames are excluded from idle timing;
    /// the pending transition's independent settle/maximum-wait clocks are still enforced.</summary>
    public VisualTransitionRefreshDecision ObserveNoChange(bool encoderHasPendingKeyframe, long nowMs)
    {
        if (!_pending) return new(false, false, false, "idle", 0, 0);
        return Evaluate(false, encoderHasPendingKeyframe, nowMs);
    }

    public void Reset()
    {
        _pending = false;
        _startedMs = 0;
        _lastActivityMs = 0;
    }

    private VisualTransitionRefreshDecision Evaluate(bool started, bool encoderHasPendingKeyframe, long nowMs)
    {
        // A pending encoder keyframe ends the transition without asking for a second forced frame.
        if (encoderHasPendingKeyframe)
        {
            // A vital event is allowed to break the cadence and supersede the
            // transition refresh.  Clear the pending state without requesting
            // another close-GOP frame.
            _pending = false;
            return new(false, started, false, "covered-by-pending-keyframe", Math.Max(0, nowMs - _startedMs), Math.Max(0, nowMs - _lastActivityMs));
        }
        // Max(0) keeps a clock that steps backwards from producing negative ages.
        long age = Math.Max(0, nowMs - _startedMs);
        long quiet = Math.Max(0, nowMs - _lastActivityMs);
        // For example, started at 1000 with last activity at 1200: at 1330 quiet is 130 and the
        // transition settles. With steady activity, it reaches the deadline at 1350.
        bool settled = quiet >= SettleDelayMs;
        bool forced = age >= MaximumWaitMs;
        if (!settled && !forced)
            return new(true, started, false, started ? "transition-started" : "transition-active", age, quiet);

        // Pending is cleared before returning, so each transition yields at most one forced
        // keyframe.
        _pending = false;
        return new(false, started, true, settled ? "transition-settled" : "transition-deadline", age, quiet);
    }
}
