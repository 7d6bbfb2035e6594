/*
 * Immutable record struct grouping five long timing values for one connection attempt, compared by
 * value.
 */
namespace NortaRel.Services;

internal readonly record struct ConnectionTimingSnapshot(
    long AttemptElapsedMs,
    long IceConnectedMs,
    long PeerConnectedMs,
    long ControlChannelOpenedMs,
    long FirstVideoRtpMs);
