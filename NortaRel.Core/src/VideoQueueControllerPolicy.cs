/*
 * Decides, from pacer and transport queue measurements, whether a new video frame may start
 * (EvaluateAdmission) and whether an already encoded frame may go to the sender
 * (EvaluateReadyFrame). Both methods estimate drain time with ProjectedDrainMs, refuse when
 * TransportBacklogAllows fails, and then apply the shared delay thresholds. ResolvePruneDecision
 * takes an admission decision and a pruned-packet count, and downgrades a reanchor when nothing
 * was pruned. All methods are stateless, and each decision carries a reason string.
 */
namespace NortaRel.Core;

public static class VideoQueueControllerPolicy
{
    /// <summary>
    /// Pacer delay above which no new frame starts and no ready non-key frame drains normally; it
    /// is also the ceiling on transport delay in TransportBacklogAllows.
    /// </summary>
    public const double SoftQueueDelayMs = 40.0;
    /// <summary>
    /// Pacer delay at or above which admission asks for a reanchor; it is also the urgent delay and
    /// drain limit for ready non-key frames.
    /// </summary>
    public const double HardQueueDelayMs = 120.0;
    /// <summary>
    /// Looser start limit for keyframes, used both while a keyframe is pending and when a ready
    /// keyframe drains.
    /// </summary>
    public const double KeyframeStartQueueDelayMs = 60.0;
    /// <summary>
    /// Ceiling on ProjectedDrainMs for normal admission and for normal draining.
    /// </summary>
    public const double SoftProjectedDrainMs = 70.0;

    /// <summary>
    /// The first failing check wins, in this order: invalid input, transport backlog, pending
    /// keyframe, hard delay, empty queue, then the soft delay and drain gates. The keyframe branch
    /// returns before the hard check, so a pending keyframe never yields a reanchor.
    /// </summary>
    public static VideoQueueAdmissionDecision EvaluateAdmission(
        double pacerQueueDelayMs,
        long queuedBytes,
        int estimatedFrameBytes,
        long sustainedPacingRateBps,
        bool keyframePending,
        double transportQueueDelayMs = 0.0,
        long transportQueuedBytes = 0)
    {
        // Invalid input returns with a projection of 0.0, which is the only path that reports
        // zero.
        if (!double.IsFinite(pacerQueueDelayMs) ||
            pacerQueueDelayMs < 0.0 ||
            sustainedPacingRateBps <= 0L)
        {
            return new VideoQueueAdmissionDecision(false, false, "queue-invalid", 0.0);
        }
        var normalizedQueuedBytes = Math.Max(0L, queuedBytes);
        var normalizedTransportQueuedBytes = Math.Max(0L, transportQueuedBytes);
        // The sum is taken in double so that two large byte counts cannot overflow long.
        var projectedDrainMs = ProjectedDrainMs(
            (double)normalizedQueuedBytes + normalizedTransportQueuedBytes,
            estimatedFrameBytes,
            sustainedPacingRateBps);
        if (!TransportBacklogAllows(
                transportQueueDelayMs, normalizedTransportQueuedBytes, projectedDrainMs, SoftProjectedDrainMs))
        {
            return new VideoQueueAdmissionDecision(false, false, "queue-transport-hold", projectedDrainMs);
        }
        if (keyframePending)
        {
            // A keyframe waits for an empty pacer queue; transport bytes are only bounded by the
            // transport gate above.
            var ready = pacerQueueDelayMs <= KeyframeStartQueueDelayMs &&
                normalizedQueuedBytes == 0;
            return new VideoQueueAdmissionDecision(
                ready, false, ready ? "queue-keyframe-ready" : "queue-keyframe-wait",
                projectedDrainMs);
        }
        if (pacerQueueDelayMs >= HardQueueDelayMs)
        {
            return new VideoQueueAdmissionDecision(
                false, true, "queue-reanchor-old-backlog", projectedDrainMs);
        }
        // A fully empty queue admits without the drain gate, even when the frame alone would
        // project past 70 ms.
        if (normalizedQueuedBytes == 0 && normalizedTransportQueuedBytes == 0 &&
            pacerQueueDelayMs <= SoftQueueDelayMs)
        {
            return new VideoQueueAdmissionDecision(
                true, false, "queue-empty-admit", projectedDrainMs);
        }

        // Keep 120-250ms as the send budget for the already-admitted queue, but
        // stop new frame starts once the queue delay crosses 40ms. The projected
        // drain gate prevents a 6-7ms delay with several hundred KB still queued.
        var admit = pacerQueueDelayMs <= SoftQueueDelayMs &&
            projectedDrainMs <= SoftProjectedDrainMs;
        return new VideoQueueAdmissionDecision(
            admit, false, admit ? "queue-admit" : "queue-hold", projectedDrainMs);
    }

    public static VideoQueueAdmissionDecision ResolvePruneDecision(
        VideoQueueAdmissionDecision decision,
        int prunedPackets)
    {
        // Only a reanchor with zero pruned packets is changed; every other decision passes through
        // as it is.
        if (!decision.Reanchor || prunedPackets > 0)
            return decision;

        // Winsock can refuse bytes that the pacer itself no longer owns. Wait
        // for those exact packets to finish instead of clearing the whole queue.
        // The caller's hard wall deadline remains what triggers recovery.
        return decision with { Reanchor = false, Reason = "queue-inflight-drain" };
    }

    /// <summary>
    /// Ordered like admission: input checks, age expiry, the transport gate, normal drain, urgent
    /// drain, and otherwise a hold. Keyframes get looser delay and age limits, and their expiry is
    /// 1200 ms against 140 ms for other frames.
    /// </summary>
    public static ReadyEncodedFrameDrainDecision EvaluateReadyFrame(
        bool frameReady,
        bool completeFrameCapacityAvailable,
        bool keyframe,
        double pacerQueueDelayMs,
        double frameAgeMs = 0.0,
        double transportQueueDelayMs = 0.0,
        long transportQueuedBytes = 0,
        int encodedFrameBytes = 0,
        long sustainedPacingRateBps = 0,
        long pacerQueuedBytes = 0)
    {
        if (!frameReady)
        {
            return new ReadyEncodedFrameDrainDecision(
                false, false, "no-ready-frame", 0.0, 0.0);
        }

        if (!double.IsFinite(pacerQueueDelayMs) || pacerQueueDelayMs < 0.0)
        {
            return new ReadyEncodedFrameDrainDecision(
                false, false, "invalid-pacer-delay", 0.0, 0.0);
        }
        if (!double.IsFinite(frameAgeMs) || frameAgeMs < 0.0)
        {
            return new ReadyEncodedFrameDrainDecision(
                false, false, "invalid-frame-age", 0.0, 0.0);
        }

        var maxQueueDelayMs = keyframe
            ? KeyframeStartQueueDelayMs
            : SoftQueueDelayMs;
        var urgentMinAgeMs = keyframe
            ? ReadyEncodedFrameDrainPolicy.KeyframeUrgentAgeMs
            : ReadyEncodedFrameDrainPolicy.NormalUrgentAgeMs;
        var staleMs = keyframe
            ? ReadyEncodedFrameDrainPolicy.KeyframeReanchorAgeMs
            : ReadyEncodedFrameDrainPolicy.NormalReanchorAgeMs;
        var urgentQueueDelayMs = keyframe
            ? ReadyEncodedFrameDrainPolicy.KeyframeUrgentQueueDelayLimitMs
            : HardQueueDelayMs;
        var expiredMs = keyframe
            ? 1200.0
            : 140.0;
        // Expiry is checked before any queue state, so an expired frame is refused with its second
        // flag set even when every queue is empty.
        if (frameAgeMs >= expiredMs)
        {
            return new ReadyEncodedFrameDrainDecision(
                false, true, "expired-ready-frame", urgentQueueDelayMs, staleMs);
        }
        var normalizedTransportQueuedBytes = Math.Max(0L, transportQueuedBytes);
        var totalQueuedBytes = Math.Max(0L, pacerQueuedBytes) +
            normalizedTransportQueuedBytes;
        // Without a usable rate the projection is infinite, so only fully empty queues count as
        // drain-ready, and any transport backlog fails the gate below.
        var projectedDrainMs = sustainedPacingRateBps > 0
            ? ProjectedDrainMs(
                totalQueuedBytes,
                encodedFrameBytes,
                sustainedPacingRateBps)
            : double.PositiveInfinity;
        var normalDrainReady = totalQueuedBytes == 0 || projectedDrainMs <= SoftProjectedDrainMs;
        var urgentDrainReady = totalQueuedBytes == 0 || projectedDrainMs <= urgentQueueDelayMs;
        // Once a frame is old enough to be urgent, the transport gate's drain limit widens from 70
        // ms to the urgent delay limit, which is 120 ms for non-key frames.
        var urgent = frameAgeMs >= urgentMinAgeMs;
        if (!TransportBacklogAllows(
                transportQueueDelayMs,
                normalizedTransportQueuedBytes,
                projectedDrainMs,
                urgent ? urgentQueueDelayMs : SoftProjectedDrainMs))
        {
            return new ReadyEncodedFrameDrainDecision(
                false,
                frameAgeMs >= staleMs,
                frameAgeMs >= staleMs ? "stale-ready-frame-transport" : "transport-backlog",
                SoftQueueDelayMs,
                staleMs);
        }
        if (completeFrameCapacityAvailable && normalDrainReady &&
            pacerQueueDelayMs <= maxQueueDelayMs)
        {
            return new ReadyEncodedFrameDrainDecision(
                true, false, "drain-ready-frame", maxQueueDelayMs, staleMs);
        }

        // Once the next source frame is already due, keep one bounded frame in
        // the sender queue instead of dropping it locally and adding another
        // source-cadence skip. Real Winsock failures still follow the normal
        // wall recovery; this only avoids creating a self-inflicted lull when
        // the remaining queue can drain before this bounded frame.
        if (completeFrameCapacityAvailable && urgentDrainReady && urgent &&
            pacerQueueDelayMs <= urgentQueueDelayMs)
        {
            return new ReadyEncodedFrameDrainDecision(
                true, false, "drain-urgent-frame", urgentQueueDelayMs, staleMs);
        }
        // The reason names the first failed condition: capacity, then projected drain, else queue
        // delay. A stale frame overrides it and reports the urgent limit instead.
        var stale = frameAgeMs >= staleMs;
        var reason = !completeFrameCapacityAvailable
            ? "pacer-capacity"
            : !normalDrainReady
                ? "pacer-projected-drain"
                : "pacer-queue-delay";
        return new ReadyEncodedFrameDrainDecision(
            false,
            stale,
            stale ? (completeFrameCapacityAvailable
                ? "stale-ready-frame"
                : "stale-ready-frame-no-capacity") : reason,
            stale ? urgentQueueDelayMs : maxQueueDelayMs,
            staleMs);
    }

    /// <summary>
    /// Adds the frame to the queue with 15% headroom (at least one byte), then converts to
    /// milliseconds. Example: 50,000 queued bytes plus a 20,000-byte frame need 73,000 bytes, and
    /// 73,000 × 8000 / 10,000,000 bps = 58.4 ms.
    /// </summary>
    private static double ProjectedDrainMs(
        double queuedBytes,
        int frameBytes,
        long sustainedPacingRateBps)
    {
        var requiredBytes = queuedBytes + (Math.Max(1, frameBytes) * 1.15);
        return requiredBytes * 8000.0 / sustainedPacingRateBps;
    }

    private static bool TransportBacklogAllows(
        double queueDelayMs,
        long queuedBytes,
        double projectedDrainMs,
        double projectedDrainLimitMs = SoftProjectedDrainMs)
    {
        // With nothing in transport the delay is ignored, so a non-finite transport delay cannot
        // block sending.
        if (queuedBytes == 0)
            return true;
        return double.IsFinite(queueDelayMs) &&
            queueDelayMs >= 0.0 &&
            queueDelayMs <= SoftQueueDelayMs &&
            projectedDrainMs <= projectedDrainLimitMs;
    }
}

public readonly record struct VideoQueueAdmissionDecision(
    bool Admit,
    bool Reanchor,
    string Reason,
    double ProjectedDrainMs);
