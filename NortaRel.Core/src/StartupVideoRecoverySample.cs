/*
 * A snapshot of startup video progress; the -1 age defaults count as not fresh in
 * StartupRecoveryCircuitPolicy, which reads Established and the control and RTP ages.
 */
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
