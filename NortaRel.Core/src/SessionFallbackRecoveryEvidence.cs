/*
 * Carries probe results that let SessionVideoFallbackRestorePolicy allow fast restoration.
 */
namespace NortaRel.Core;

public readonly record struct SessionFallbackRecoveryEvidence(
    bool ProbeAvailable,
    long RenderedFrames,
    long DecodedFrames,
    bool Clean,
    int DecodeQueueDepth);
