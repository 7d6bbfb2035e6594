namespace NortaRel.Core;

/// <summary>
/// The evidence the viewer's stall watchdog samples before deciding, and the check that a decision
/// taken on it still applies when it is acted on.
/// </summary>
public static class VideoStallEvidencePolicy
{
    /// <summary>
    /// True while nothing has moved since the sample: no frame decoded (same last-decode tick and
    /// decoded count) and the same peer session. Any change makes a pending action stale.
    /// </summary>
    public static bool IsDecisionCurrent(
        long sampledLastDecodedTick,
        long currentLastDecodedTick,
        long sampledDecodedFrames,
        long currentDecodedFrames,
        long sampledSessionEpoch,
        long currentSessionEpoch)
        => sampledLastDecodedTick == currentLastDecodedTick
            && sampledDecodedFrames == currentDecodedFrames
            && sampledSessionEpoch == currentSessionEpoch;

    /// <summary>
    /// Age of the newest inbound video: the RTP packet age when it is known, else the age of the
    /// last frame the transport rebuilt. -1 when neither is known.
    /// </summary>
    public static long SelectInboundVideoAgeMs(long inboundRtpAgeMs, long lastReconstructedFrameAgeMs)
    {
        if (inboundRtpAgeMs >= 0)
            return inboundRtpAgeMs;
        return lastReconstructedFrameAgeMs >= 0 ? lastReconstructedFrameAgeMs : -1;
    }
}
