using System;

namespace NortaRel.Core;

/// <summary>
/// Pragmatic deadline budgets. Keyframes are intentionally longer because
/// they represent a complete recovery image rather than an admissible motion
/// delta. Missed normal deadlines require a new congestion-safe keyframe.
/// </summary>
public static class FrameDeadlinePolicy
{
    /// <summary>
    /// Each stage measures age from a different origin: capture for encode, receipt for decode, and
    /// decode completion for render.
    /// </summary>
    public const int EncodedNormalDeadlineMs = 140;
    public const int EncodedKeyframeDeadlineMs = 1200;
    public const int DecodeNormalDeadlineMs = 180;
    public const int DecodeKeyframeDeadlineMs = 1000;
    public const int RenderDeadlineMs = 120;
    public const int MinimumPacketTtlMs = 20;

    public static FrameDeadlineDecision BeforePacketization(
        long captureTimestampTicks,
        long nowTicks,
        bool keyframe,
        long frequency) =>
        Evaluate(
            captureTimestampTicks,
            nowTicks,
            keyframe ? EncodedKeyframeDeadlineMs : EncodedNormalDeadlineMs,
            frequency,
            "packetization");

    public static FrameDeadlineDecision BeforeDecode(
        long receivedTimestampTicks,
        long nowTicks,
        bool completeKeyframe,
        long frequency) =>
        Evaluate(
            receivedTimestampTicks,
            nowTicks,
            completeKeyframe ? DecodeKeyframeDeadlineMs : DecodeNormalDeadlineMs,
            frequency,
            "decode");

    public static FrameDeadlineDecision BeforeRender(
        long decodedTimestampTicks,
        long nowTicks,
        long frequency) =>
        Evaluate(decodedTimestampTicks, nowTicks, RenderDeadlineMs, frequency, "render");

    /// <summary>
    /// Maps an encoded-capture deadline onto a bounded, whole-millisecond RTP
    /// time to live so a packetizing frame cannot outlive its recovery value.
    /// </summary>
    public static int RemainingPacketTtlMs(
        long captureTimestampTicks,
        long nowTicks,
        bool keyframe,
        int configuredMaximumMs,
        long frequency)
    {
        FrameDeadlineDecision decision = BeforePacketization(
            captureTimestampTicks,
            nowTicks,
            keyframe,
            frequency);
        if (decision.Expired)
        {
            return 0;
        }

        // The ceiling is never below the 20 ms minimum, so the Clamp arguments stay ordered.
        int ceiling = Math.Max(MinimumPacketTtlMs, configuredMaximumMs);
        // Any remaining time below 20 ms is raised to 20 ms, so a frame that has not expired
        // always gets at least the minimum TTL. For example, an age of 130 ms for a normal frame
        // leaves 10 ms, which yields 20.
        return Math.Clamp(
            (int)Math.Floor(decision.RemainingMs),
            MinimumPacketTtlMs,
            ceiling);
    }

    private static FrameDeadlineDecision Evaluate(
        long originTicks,
        long nowTicks,
        int deadlineMs,
        long frequency,
        string stage)
    {
        // A missing origin, a clock that has not advanced, or a bad frequency reports age 0 with
        // the full budget remaining and never expired.
        if (originTicks <= 0 ||
            nowTicks <= originTicks ||
            frequency <= 0L)
        {
            return new FrameDeadlineDecision(
                false,
                0d,
                deadlineMs,
                deadlineMs,
                stage);
        }

        // For example, a 100 ms age against the 140 ms normal encode deadline leaves 40 ms. Expiry
        // is inclusive at exactly the deadline.
        double ageMs = ((nowTicks - originTicks) * 1000d) / frequency;
        double remainingMs = Math.Max(0d, deadlineMs - ageMs);
        return new FrameDeadlineDecision(
            ageMs >= deadlineMs,
            ageMs,
            deadlineMs,
            remainingMs,
            stage);
    }
}

/// <summary>Immutable age decision for one frame and one pipeline stage.</summary>
public readonly record struct FrameDeadlineDecision(
    bool Expired,
    double AgeMs,
    int DeadlineMs,
    double RemainingMs,
    string Stage);
