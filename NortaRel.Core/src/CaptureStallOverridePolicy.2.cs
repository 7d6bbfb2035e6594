namespace NortaRel.Core;

/// <summary>
/// On near-static gated streams, the capture thread intentionally sends no frames.
/// A stall watchdog that only checks "frames sent" would cut the session while
/// everything is healthy. Bounded heartbeats run first; this is the long silence
/// override so the helper reports real problems when the loop is truly dead.
/// </summary>
public static class CaptureStallOverridePolicy
{
    public const int HeartbeatMultiple = 6;
    public const int SilenceOverrideMs = 30_000;

    /// <summary>
    /// Thirty seconds of no frames overrides the static gate regardless of scene state.
    /// </summary>
    public static bool ShouldOverrideStaticGate(long msSinceLastFrameSent)
        => msSinceLastFrameSent >= SilenceOverrideMs;

    /// <summary>
    /// Long silence while a send was blocked on WebRTC's congested VideoFrameQueue is an
    /// unavoidable TRANSPORT congestion episode (modem/DSL choke), not a capture freeze.
    /// Caller refreshes the block timestamp each time a send is observed blocked
    /// (SendTransferPhase = webrtc_queue) while banked idle time is too low to absorb it.
    /// Capture stamped last sent BEFORE that blocking Send(), so the silence still reads
    /// as minutes even though each blocked frame DrainDiscards the obsolete backlog.
    /// Fires only if no real frame/keyframe even ENTERED the send path within the threshold.
    /// </summary>
    public static bool IsSilenceExplainedByTransport(long msSinceLastTransportBlock, long stallThresholdMs)
        => msSinceLastTransportBlock < stallThresholdMs;
}
