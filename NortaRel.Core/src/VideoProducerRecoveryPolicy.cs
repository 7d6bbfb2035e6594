namespace NortaRel.Core;

/// <summary>
/// Runtime recovery when the viewer renders no video. The viewer asks the host's producer to
/// recover first and reconnects only when that cannot help; the host reinitialises capture only
/// when it has itself stopped sending frames.
/// </summary>
public static class VideoProducerRecoveryPolicy
{
    /// <summary>
    /// Viewer side. No reconnect once a frame rendered, or while video RTP arrived within the
    /// window (the fault is then decoder-local). A lost control link reconnects. Otherwise RTP is
    /// silent: reconnect if it has been silent longer than the window, or if data/pong traffic is
    /// also older than the window or never seen. RTP never seen while control traffic is fresh
    /// gives false, leaving the producer its recovery window. Negative ages mean "never seen".
    /// </summary>
    public static bool ShouldReconnect(
        bool renderedFrame,
        bool controlAlive,
        long inboundRtpAgeMs,
        long transportAgeMs,
        long recoveryWindowMs)
    {
        if (renderedFrame) return false;
        if (!controlAlive) return true;
        if (inboundRtpAgeMs >= 0 && inboundRtpAgeMs <= recoveryWindowMs) return false;
        if (inboundRtpAgeMs > recoveryWindowMs) return true;
        return transportAgeMs < 0 || transportAgeMs > recoveryWindowMs;
    }

    /// <summary>
    /// Host side. Capture is reinitialised only when the viewer has not paused video and the host
    /// sent no frame within <see cref="StartupCaptureRecoveryPolicy.RecentFrameMs"/> (or none at
    /// all: a negative age). A recent frame means the producer works, so a keyframe is enough.
    /// </summary>
    public static bool ShouldReinitialize(long txLastFrameAgeMs, bool viewerVideoPaused)
    {
        if (viewerVideoPaused) return false;
        return txLastFrameAgeMs < 0 || txLastFrameAgeMs >= StartupCaptureRecoveryPolicy.RecentFrameMs;
    }
}
