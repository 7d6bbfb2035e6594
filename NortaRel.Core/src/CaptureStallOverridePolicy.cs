namespace NortaRel.Core;

/// <summary>
/// While the host deliberately stops encoding a static screen, lost or
/// malformed transport reports must not suppress the host stall
/// indefinitely. The gate overrides after enough wall-clock silence without
/// any frame sent.
/// </summary>
public static class CaptureStallOverridePolicy
{
    /// <summary>How many heartbeats of wall-clock silence before the gate overrides.</summary>
    public const int HeartbeatMultiple = 6;

    /// <summary>Wall-clock silence after which the static gate overrides.</summary>
    public const int SilenceOverrideMs = 30_000;

    /// <summary>
    /// True once no frame has been sent for at least
    /// <see cref="SilenceOverrideMs"/>.
    /// </summary>
    public static bool ShouldOverrideStaticGate(long msSinceLastFrameSent)
    {
        // Exactly 30,000 ms already overrides the gate.
        return msSinceLastFrameSent >= SilenceOverrideMs;
    }

    /// <summary>
    /// True while the last transport block is more recent than the stall
    /// threshold, so the silence is attributed to the transport rather than to
    /// a genuine stall.
    /// </summary>
    public static bool IsSilenceExplainedByTransport(
        long msSinceLastTransportBlock,
        long stallThresholdMs)
    {
        // The comparison is strict, so silence equal to the threshold is not attributed to the
        // transport.
        return msSinceLastTransportBlock < stallThresholdMs;
    }
}
