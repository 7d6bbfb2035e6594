namespace NortaRel.Core;

public readonly record struct StartupVideoRecoverySample(
    bool Established,
    long AttemptElapsedMs,
    long ControlChannelOpenedMs,
    long FirstVideoRtpMs,
    long FirstDecodedMs,
    long StreamRenderedFrames,
    int RecoveryStage,
    long RecoveryElapsedMs,
    long InboundRtpAgeMs = -1,
    long InboundControlAgeMs = -1,
    long LastReconstructedFrameAgeMs = -1,
    long MissingVideoPackets = 0,
    bool IsUdpPath = false,
    long ReceivedRtpPackets = 0);

public static class StartupVideoRecoveryPolicy
{
    /// <summary>
    /// Asks the remote for a restart when video transport is established but no
    /// video packet has arrived for this long.
    /// </summary>
    public const long NoRtpRemoteRecoveryMs = 2500;

    /// <summary>
    /// Reconnects the transport when no video packet has arrived for this long.
    /// </summary>
    public const long NoRtpReconnectMs = 10000;
    /// <summary>
    /// Measured from the first video packet to a software decoder restart.
    /// </summary>
    public const long NoDecodeAfterRtpMs = 8000;
    /// <summary>
    /// Measured from the first decode to disabling the GPU presenter.
    /// </summary>
    public const long NoRenderAfterDecodeMs = 4000;
    /// <summary>
    /// Time a recovery stage must run before escalating.
    /// </summary>
    public const long RecoveryEscalationMs = 25000;
    public const long StaleTransportReconnectMs = 30000;

    /// <summary>
    /// Declared but not read by the decisions below.
    /// </summary>
    public const long LossyRtpReconnectMs = 25000;

    /// <summary>
    /// Time after the first video packet after which a UDP session that has still
    /// reconstructed, decoded and rendered nothing is treated as incomplete.
    /// </summary>
    public const long IncompleteUdpFirstFrameReconnectMs = 20_000;

    /// <summary>
    /// A UDP session with live control traffic and recent video packets, but no
    /// reconstructed, decoded or rendered frame well after its first video packet.
    /// </summary>
    public static bool IsIncompleteUdpFirstFrame(StartupVideoRecoverySample sample) =>
        sample.IsUdpPath
        && sample.FirstVideoRtpMs > 0
        && sample.FirstDecodedMs <= 0
        && sample.StreamRenderedFrames == 0
        && sample.LastReconstructedFrameAgeMs < 0
        && sample.ReceivedRtpPackets >= IncompleteUdpFirstFrameMinRtpPackets
        && sample.AttemptElapsedMs - sample.FirstVideoRtpMs >= IncompleteUdpFirstFrameReconnectMs
        && sample.InboundRtpAgeMs >= 0 && sample.InboundRtpAgeMs <= 5_000
        && sample.InboundControlAgeMs >= 0
        && sample.InboundControlAgeMs <= NoDecodeAfterRtpMs;

    /// <summary>
    /// Minimum received video packets for <see cref="IsIncompleteUdpFirstFrame"/>.
    /// </summary>
    public const long IncompleteUdpFirstFrameMinRtpPackets = 200;
    /// <summary>
    /// Order matters: stale transport and incomplete UDP checks run before the stage branches so
    /// they can override them.
    /// </summary>
    public static StartupVideoRecoveryAction Evaluate(StartupVideoRecoverySample sample)
    {
        // Any rendered frame ends startup recovery; an unestablished transport is left alone.
        if (!sample.Established || sample.StreamRenderedFrames > 0)
            return StartupVideoRecoveryAction.None;

        // A negative elapsed time is treated as zero so ages computed from it never go negative.
        long attemptAge = Math.Max(0, sample.AttemptElapsedMs);

        // A stream whose control plane and inbound video accounting both went quiet
        // long ago is stale transport state.
        if (sample.ControlChannelOpenedMs > 0
            && attemptAge - sample.ControlChannelOpenedMs >= StaleTransportReconnectMs
            && sample.InboundRtpAgeMs >= StaleTransportReconnectMs
            && sample.InboundControlAgeMs >= StaleTransportReconnectMs)
        {
            return StartupVideoRecoveryAction.ReconnectTransport;
        }

        // Only after a first stage has been tried; at stage zero the ordinary ladder below
        // applies.
        if (sample.RecoveryStage >= 1 && IsIncompleteUdpFirstFrame(sample))
            return StartupVideoRecoveryAction.ReconnectTransport;

        // After the first escalation stage, video packets still arriving with losses
        // but nothing decoded and no frame reconstructed for the escalation window:
        // reconnect the transport.
        var frameAge = sample.LastReconstructedFrameAgeMs;
        // Requires inbound packets within the last 5 s, so a silent link is left to the stale
        // transport rule.
        if (sample.RecoveryStage >= 1
            && sample.FirstDecodedMs <= 0
            && sample.RecoveryElapsedMs >= RecoveryEscalationMs
            && sample.MissingVideoPackets > 0
            && (frameAge >= RecoveryEscalationMs
                || (frameAge < 0 && attemptAge - sample.FirstVideoRtpMs >= RecoveryEscalationMs))
            && sample.InboundRtpAgeMs >= 0
            && sample.InboundRtpAgeMs <= 5_000)
        {
            return StartupVideoRecoveryAction.ReconnectTransport;
        }

        if (sample.RecoveryStage >= 2)
        {
            // Stage two and above only wait out the escalation window, then reconnect if no video
            // ever arrived, otherwise ask the remote.
            if (sample.RecoveryElapsedMs < RecoveryEscalationMs)
                return StartupVideoRecoveryAction.None;

            return sample.FirstVideoRtpMs <= 0
                ? StartupVideoRecoveryAction.ReconnectTransport
                : StartupVideoRecoveryAction.RequestRemoteRecovery;
        }

        if (sample.RecoveryStage == 1)
        {
            // A decode without render in stage one goes straight to disabling the GPU presenter,
            // without waiting for escalation.
            if (sample.FirstDecodedMs > 0
                && attemptAge - sample.FirstDecodedMs >= NoRenderAfterDecodeMs)
            {
                return StartupVideoRecoveryAction.DisableGpuPresenter;
            }

            if (sample.RecoveryElapsedMs < RecoveryEscalationMs)
                return StartupVideoRecoveryAction.None;

            return sample.FirstVideoRtpMs <= 0
                ? StartupVideoRecoveryAction.ReconnectTransport
                : StartupVideoRecoveryAction.RequestRemoteRecovery;
        }

        if (sample.FirstVideoRtpMs <= 0)
        {
            // No-video age counts from the control channel opening when known, else from the
            // attempt start.
            long noRtpAge = sample.ControlChannelOpenedMs > 0
                ? Math.Max(0, attemptAge - sample.ControlChannelOpenedMs)
                : attemptAge;
            // Example: 10 s without video reconnects; between 2.5 and 10 s asks the remote to
            // restart.
            if (noRtpAge >= NoRtpReconnectMs)
                return StartupVideoRecoveryAction.ReconnectTransport;

            if (noRtpAge < NoRtpRemoteRecoveryMs)
                return StartupVideoRecoveryAction.None;

            return StartupVideoRecoveryAction.RequestRemoteRecovery;
        }

        if (sample.FirstDecodedMs <= 0)
        {
            if (attemptAge - sample.FirstVideoRtpMs < NoDecodeAfterRtpMs)
                return StartupVideoRecoveryAction.None;

            return StartupVideoRecoveryAction.RestartDecoderSoftware;
        }

        return attemptAge - sample.FirstDecodedMs >= NoRenderAfterDecodeMs
            ? StartupVideoRecoveryAction.DisableGpuPresenter
            : StartupVideoRecoveryAction.None;
    }
}
