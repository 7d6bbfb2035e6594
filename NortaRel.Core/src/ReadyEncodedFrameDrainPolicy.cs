/*
 * Provides the ready-encoded-frame drain decision as a static entry point that passes every
 * argument unchanged to VideoQueueControllerPolicy.EvaluateReadyFrame, alongside public delay and
 * age thresholds in milliseconds.
 */
namespace NortaRel.Core;

public readonly record struct ReadyEncodedFrameDrainDecision(
    bool Drain,
    bool Reanchor,
    string Reason,
    double QueueDelayLimitMs,
    double ReanchorAgeMs);

public static class ReadyEncodedFrameDrainPolicy
{
    /// <summary>
    /// Each keyframe threshold is larger than its normal counterpart: 60 versus 40 ms queue delay,
    /// 800 versus 70 ms urgent age, 1050 versus 110 ms reanchor age, and 250 versus 120 ms urgent
    /// queue delay.
    /// </summary>
    public const double NormalQueueDelayLimitMs = 40d;
    public const double KeyframeQueueDelayLimitMs = 60d;
    public const double NormalUrgentAgeMs = 70d;
    public const double NormalReanchorAgeMs = 110d;
    public const double NormalUrgentQueueDelayLimitMs = 120d;
    public const double KeyframeUrgentAgeMs = 800d;
    public const double KeyframeReanchorAgeMs = 1050d;
    public const double KeyframeUrgentQueueDelayLimitMs = 250d;

    /// <summary>
    /// Returns the next action for an already-encoded frame.
    /// </summary>
    public static ReadyEncodedFrameDrainDecision Evaluate(
        bool frameReady,
        bool completeFrameCapacityAvailable,
        bool keyframe,
        double pacerQueueDelayMs,
        double frameAgeMs = 0,
        double transportQueueDelayMs = 0,
        long transportQueuedBytes = 0,
        int encodedFrameBytes = 0,
        long sustainedPacingRateBps = 0,
        long pacerQueuedBytes = 0)
    {
        // Arguments keep their declared order; callers that pass only the first four get zero for
        // the age, transport, size and rate inputs.
        return VideoQueueControllerPolicy.EvaluateReadyFrame(
            frameReady,
            completeFrameCapacityAvailable,
            keyframe,
            pacerQueueDelayMs,
            frameAgeMs,
            transportQueueDelayMs,
            transportQueuedBytes,
            encodedFrameBytes,
            sustainedPacingRateBps,
            pacerQueuedBytes);
    }
}
