namespace NortaRel.Core;

/// <summary>Decision returned for one second of delivery feedback.</summary>
public readonly record struct VisualRefinementHealthDecision(
    bool Ready,
    int CleanSamples,
    string Reason);

/// <summary>
/// Gates autonomous visual-refinement re-encodes on proven active media delivery, not idleness.
///
/// The owner's WiFi/LAN trace showed the opposite failure mode to the original crisp-text
/// problem.  Every refinement attempt follows a full-frame database-register or scroll event, can
/// create a 45-166 KiB IDR, and begins at a scene whose capture has already moved past the static
/// baseline.  Treating a static screen as proof that refinement is safe therefore repeatedly steals
/// the same fraction of a healthy Wi-Fi link that the initial capture window could not afford.
/// These methods intentionally avoid WinRT capture, encoder, or network dependencies so the
/// production policy can be validated in isolation.</summary>
public sealed class VisualRefinementHealthPolicy
{
    /// <summary>One second already smooths individual feedback datagrams but remains responsive.</summary>
    public const int RequiredCleanSamples = 3;

    /// <summary>1%, not the general stream-recovery threshold: this is an optional enhancement.</summary>
    public const double MaximumLossFraction = 0.01;

    /// <summary>
    /// Queue limits are inclusive: exactly 20 ms of pacer queue or 60 ms of delay still counts as
    /// clean.
    /// </summary>
    public const double MaximumPacerQueueMs = 20;
    public const double MaximumQueueDelayMs = 60;
    public const long MaximumRenderedAckAgeMs = 3_000L;

    /// <summary>
    /// Three independently authenticated network acknowledgements distinguish an idle-link
    /// keepalive from protocol v12's one-acknowledgement-per-frame delivery feedback.
    /// </summary>
    public const long MinimumRenderedAckCount = 3L;

    /// <summary>
    /// This counter saturates at RequiredCleanSamples, so readiness needs three consecutive clean
    /// calls after any failure.
    /// </summary>
    int _cleanSamples;

    /// <summary>
    /// A clean, low-loss high-BDP route must not depend exclusively on the one-in-1024 reverse
    /// NetworkFeedback probe. Rendered acknowledgement freshness plus BDP pacer/delay evidence is
    /// the active delivery proof. Explicit feedback remains sufficient on its own.
    /// </summary>
    public static bool HasFreshDeliveryEvidence(
        bool networkFeedbackFresh,
        long renderedAckCount,
        long renderedAckAgeMs) =>
        networkFeedbackFresh || (renderedAckCount >= MinimumRenderedAckCount
            && renderedAckAgeMs >= 0
            && renderedAckAgeMs <= MaximumRenderedAckAgeMs);

    /// <param name="deliveryEvidenceFresh">
    /// Fresh explicit FeedbackPacket or recent authenticated media acknowledgements.
    /// </param>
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
        string? reason = null;
        // Checks run in priority order, and only the first failing reason is reported.
        if (!deliveryEvidenceFresh) reason = "delivery-evidence-stale";
        else if (severePressure) reason = "severe-pressure";
        else if (moderatePressure) reason = "moderate-pressure";
        else if (!double.IsFinite(lossFraction) || lossFraction > MaximumLossFraction) reason = "loss";
        else if (!double.IsFinite(pacerQueueMs) || pacerQueueMs > MaximumPacerQueueMs) reason = "pacer-queue";
        else if (!double.IsFinite(queueDelayMs) || queueDelayMs > MaximumQueueDelayMs) reason = "network-queue";
        else if (visualHealthKnown && !visualHealthGood) reason = "visual-health";

        if (reason is not null)
        {
            // Any single failure restarts the confirmation from zero.
            _cleanSamples = 0;
            return new VisualRefinementHealthDecision(false, 0, reason);
        }

        _cleanSamples = Math.Min(RequiredCleanSamples, _cleanSamples + 1);
        bool ready = _cleanSamples >= RequiredCleanSamples;
        return new VisualRefinementHealthDecision(
            ready, _cleanSamples, ready ? "clean-route" : "confirming-clean-route");
    }

    public void Reset() => _cleanSamples = 0;
}
