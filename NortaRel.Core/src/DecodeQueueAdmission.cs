namespace NortaRel.Core;

/// <summary>Decides how a full in-memory decode queue may be relieved.</summary>
public readonly record struct DecodeQueueAdmission(
    bool Overflow,
    bool KeepQueuedIdr,
    bool EnqueueArriving,
    bool RequiresDecoderFlush,
    bool RequiresKeyframeRequest);

/// <summary>
/// Shedding in the middle of a predictive GOP leaves surviving P-frames referencing
/// a frame the decoder never received: the result is visual corruption until the
/// next complete IDR. A complete IDR is therefore the only safe recovery point.
/// </summary>
public static class DecodeQueueAdmissionPolicy
{
    public const int MaximumPendingFrames = 12;
    public const int TcpBurstMaximumPendingFrames = 24;
    public const double TcpBurstFastDecoderThresholdMs = 8.0;
    public const int DrainShedThreshold = 4;

    /// <summary>
    /// The base depth absorbs arrival/render jitter without turning a keyframe
    /// into stale tail latency. A TCP mode with demonstrably fast decode cost may
    /// double the slack because reliability and head-of-line blocking already
    /// make arrival bursty; a slow decoder must keep the low stale-latency bound.
    /// </summary>
    public static int MaximumPendingFramesForTransport(bool isTcp, double decodeEmaMs)
    {
        // Non-positive decode EMA means no measurement yet, so the fast-decoder allowance is not
        // granted.
        if (!isTcp ||
            decodeEmaMs <= 0.0 ||
            decodeEmaMs > TcpBurstFastDecoderThresholdMs)
            return MaximumPendingFrames;

        return TcpBurstMaximumPendingFrames;
    }
    /// <summary>
    /// Always false: the queue is never shed except at a complete IDR.
    /// </summary>
    public static bool MayShedWithoutRecoveryPoint => false;

    /// <summary>
    /// Admission for an arriving frame. Once the queue is full it is relieved only at
    /// a complete IDR: the arriving one, a queued one, or a flush plus keyframe request.
    /// </summary>
    public static DecodeQueueAdmission OnArrival(
        int queueDepth,
        bool queueHasCompleteIdr,
        bool arrivingIsCompleteIdr,
        int maximumPendingFrames = MaximumPendingFrames)
    {
        // A caller-supplied limit can only raise the cap; e.g. passing 5 still yields 12.
        var limit = Math.Max(MaximumPendingFrames, maximumPendingFrames);
        if (queueDepth < limit)
            return new DecodeQueueAdmission(false, false, true, false, false);
        // Arriving complete IDR: flush everything queued and enqueue it, since it decodes without
        // earlier references.
        if (arrivingIsCompleteIdr)
            return new DecodeQueueAdmission(true, false, true, true, false);
        // Queued complete IDR: keep it, drop the arriving frame and flush what precedes the IDR.
        if (queueHasCompleteIdr)
            return new DecodeQueueAdmission(true, true, false, true, false);
        // No IDR anywhere: drop the arriving frame, flush, and ask the sender for a keyframe.
        return new DecodeQueueAdmission(true, false, false, true, true);
    }
}
