/*
 * Decides whether an encoded frame that is ready to send goes to the pacer now, waits, or triggers
 * a reanchor. Evaluate first rejects missing or invalid input. It then picks a threshold set by
 * frame type, and keyframes get far more queue delay and age than normal frames. Checks run in a
 * fixed order: expiry, normal drain, urgent drain for old frames, stale reanchor, and otherwise
 * wait.
 */
namespace NortaRel.Core;

public static class ReadyEncodedFrameDrainPolicy
{
    public const double NormalQueueDelayLimitMs = 40;

    public const double KeyframeQueueDelayLimitMs = 60;

    public const double NormalUrgentAgeMs = 70;
    public const double NormalReanchorAgeMs = 110;
    public const double NormalUrgentQueueDelayLimitMs = 120;

    public const double KeyframeUrgentAgeMs = 800;
    public const double KeyframeReanchorAgeMs = 1050;
    public const double KeyframeUrgentQueueDelayLimitMs = 250;

    /// <summary>
    /// If frameAgeMs is left at 0, no age-based branch can fire, so only capacity and queue delay
    /// decide.
    /// </summary>
    public static ReadyEncodedFrameDrainDecision Evaluate(
        bool frameReady,
        bool completeFrameCapacityAvailable,
        bool keyframe,
        double pacerQueueDelayMs,
        double frameAgeMs = 0)
    {
        // Invalid input returns zero limits because no threshold set has been chosen yet.
        if (!frameReady)
            return new ReadyEncodedFrameDrainDecision(false, false, "no-ready-frame", 0, 0);
        if (!double.IsFinite(pacerQueueDelayMs) || pacerQueueDelayMs < 0)
            return new ReadyEncodedFrameDrainDecision(false, false, "invalid-pacer-delay", 0, 0);
        if (!double.IsFinite(frameAgeMs) || frameAgeMs < 0)
            return new ReadyEncodedFrameDrainDecision(false, false, "invalid-frame-age", 0, 0);

        var queueDelayLimitMs = keyframe
            ? KeyframeQueueDelayLimitMs
            : NormalQueueDelayLimitMs;
        var urgentAgeMs = keyframe ? KeyframeUrgentAgeMs : NormalUrgentAgeMs;
        var reanchorAgeMs = keyframe
            ? KeyframeReanchorAgeMs
            : NormalReanchorAgeMs;
        var urgentQueueDelayLimitMs = keyframe
            ? KeyframeUrgentQueueDelayLimitMs
            : NormalUrgentQueueDelayLimitMs;
        // Expiry ages sit above the reanchor ages, and expiry is checked before any drain, so an
        // expired frame is reanchored even when capacity is free.
        var expirationAgeMs = keyframe ? 1200.0 : 140.0;

        if (frameAgeMs >= expirationAgeMs)
        {
            return new ReadyEncodedFrameDrainDecision(
                false,
                true,
                "expired-ready-frame",
                urgentQueueDelayLimitMs,
                reanchorAgeMs);
        }

        if (completeFrameCapacityAvailable
            && pacerQueueDelayMs <= queueDelayLimitMs)
        {
            return new ReadyEncodedFrameDrainDecision(
                true,
                false,
                "drain-ready-frame",
                queueDelayLimitMs,
                reanchorAgeMs);
        }

        // Older frames may drain into a deeper queue. For example, a normal frame aged 80 ms with
        // 90 ms of delay fails the 40 ms limit but passes here, since 80 >= 70 and 90 <= 120.
        if (completeFrameCapacityAvailable
            && frameAgeMs >= urgentAgeMs
            && pacerQueueDelayMs <= urgentQueueDelayLimitMs)
        {
            return new ReadyEncodedFrameDrainDecision(
                true,
                false,
                "drain-urgent-frame",
                urgentQueueDelayLimitMs,
                reanchorAgeMs);
        }

        // A normal frame aged 120 ms with 130 ms of delay is over the urgent limit, and because it
        // is at least 110 ms old it is reanchored.
        if (frameAgeMs >= reanchorAgeMs)
        {
            return new ReadyEncodedFrameDrainDecision(
                false,
                true,
                completeFrameCapacityAvailable
                    ? "stale-ready-frame"
                    : "stale-ready-frame-no-capacity",
                urgentQueueDelayLimitMs,
                reanchorAgeMs);
        }

        return new ReadyEncodedFrameDrainDecision(
            false,
            false,
            completeFrameCapacityAvailable
                ? "pacer-queue-delay"
                : "pacer-capacity",
            queueDelayLimitMs,
            reanchorAgeMs);
    }
}

/// <summary>
/// QueueDelayLimitMs holds the delay limit of the branch that decided, and ReanchorAgeMs the age at
/// which this frame type is reanchored.
/// </summary>
public readonly record struct ReadyEncodedFrameDrainDecision(
    bool Drain,
    bool Reanchor,
    string Reason,
    double QueueDelayLimitMs,
    double ReanchorAgeMs);
