namespace NortaRel.Core;

/// <summary>
/// One pass of the viewer's runtime video-stall watchdog. Ages are in milliseconds and a negative
/// age means the signal is unknown. <see cref="ActiveRtpStallEvidenceAgeMs"/> is how long fresh RTP
/// without a decode has held unbroken, or <see cref="long.MaxValue"/> when it does not hold now.
/// </summary>
public readonly record struct VideoStallDecisionSample(
    long DecodedAgeMs,
    long InboundVideoAgeMs,
    long ControlAgeMs,
    long ExpectedInputWaitMs,
    bool ControlChannelOpen,
    int RecoveryStage,
    long StageElapsedMs,
    int RecentStallReconnects,
    long ActiveRtpStallEvidenceAgeMs,
    bool HasDecodedFrames = false,
    long RouterFramesDelta = 0,
    bool PreferUdpTransport = false,
    long TransportRxLastFrameAgeMs = -1,
    long MissingVideoPackets = 0,
    long TransportRxRtpPackets = 0,
    long TransportRxLastPacketAgeMs = -1);

/// <summary>
/// The runtime stall ladder for a session that has shown video. Stage 0 restarts the decoder in
/// software when frames reach it and none decode; stage 1 enters the session fallback (safe mode);
/// stage 2 asks the host to recover its video producer; stage 3 reconnects. Each later stage waits
/// <see cref="RecoveryStageWindowMs"/> in the stage before it. Between steps the answer is a
/// keyframe request, which the caller paces with its PLI backoff.
/// </summary>
public static class VideoStallDecisionPolicy
{
    /// <summary>
    /// Time a ladder stage is given before the next one, the same 8 s the safe-mode watchdog gives
    /// the new path to show a frame.
    /// </summary>
    public const long RecoveryStageWindowMs = SessionTuning.StallThresholdMs;

    /// <summary>
    /// Control traffic (data or pong) at most this old counts as fresh, as in the watchdog.
    /// </summary>
    public const long ControlFreshMs = 8_000;

    public static VideoStallAction Evaluate(VideoStallDecisionSample sample)
    {
        // The startup ladder owns sessions that never showed video.
        if (!sample.HasDecodedFrames)
            return VideoStallAction.None;

        bool rtpActive = sample.InboundVideoAgeMs >= 0
            && sample.InboundVideoAgeMs <= SessionTuning.ActiveRtpFreshnessMs;
        // Fresh RTP with nothing decoded for 2.5 s points at the decode side; without fresh RTP
        // the longer 8 s no-decode limit applies.
        bool decodeSideStall = rtpActive
            && sample.DecodedAgeMs >= SessionTuning.ActiveRtpDecodeStallThresholdMs;
        if (!decodeSideStall && sample.DecodedAgeMs < SessionTuning.StallThresholdMs)
            return VideoStallAction.None;

        bool controlFresh = sample.ControlChannelOpen
            && sample.ControlAgeMs >= 0
            && sample.ControlAgeMs <= ControlFreshMs;
        bool longStall = sample.DecodedAgeMs >= SessionTuning.StallReconnectMs;

        // Neither video nor control arrives: nothing on this side can be repaired.
        if (longStall && !rtpActive && !controlFresh)
            return VideoStallAction.Reconnect;

        // Packets still arrive over UDP but, with packets missing, no frame has been rebuilt for
        // the reconnect limit: the path is lossy, and decoder steps cannot help.
        if (longStall && IsLossyUdpPath(sample))
            return VideoStallAction.Reconnect;

        bool stageDue = sample.StageElapsedMs >= RecoveryStageWindowMs;
        switch (sample.RecoveryStage)
        {
            case <= 0:
                // Frames reach the decoder and none decode: restart it in software.
                if (decodeSideStall && sample.RouterFramesDelta > 0)
                    return VideoStallAction.RestartDecoderSoftware;
                // A stall that outlived the reconnect limit, or one that follows a recent stall
                // reconnect, goes to the session fallback rather than another decoder attempt.
                if (longStall || sample.RecentStallReconnects > 0)
                    return VideoStallAction.EnterSafeMode;
                return VideoStallAction.RequestKeyframe;
            case 1:
                return stageDue ? VideoStallAction.EnterSafeMode : VideoStallAction.RequestKeyframe;
            case 2:
                return stageDue ? VideoStallAction.RecoverVideoProducer : VideoStallAction.RequestKeyframe;
            default:
                if (!stageDue)
                    return VideoStallAction.RequestKeyframe;
                // Fresh RTP without a decode holds a reconnect back until that evidence is as old
                // as the reconnect limit; long.MaxValue (no such evidence) never holds it.
                return sample.ActiveRtpStallEvidenceAgeMs < SessionTuning.StallReconnectMs
                    ? VideoStallAction.RequestKeyframe
                    : VideoStallAction.Reconnect;
        }
    }

    private static bool IsLossyUdpPath(VideoStallDecisionSample sample) =>
        sample.PreferUdpTransport
        && sample.MissingVideoPackets > 0
        && sample.RouterFramesDelta <= 0
        && sample.TransportRxRtpPackets > 0
        && sample.TransportRxLastPacketAgeMs >= 0
        && sample.TransportRxLastPacketAgeMs <= SessionTuning.ActiveRtpFreshnessMs
        && (sample.TransportRxLastFrameAgeMs < 0
            || sample.TransportRxLastFrameAgeMs >= SessionTuning.StallReconnectMs);
}
