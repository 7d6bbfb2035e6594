/*
 * Immutable value bundling video transport counters for diagnostics: send-side frame, packet, byte
 * and retransmission totals, receive-side packet and reconstructed-frame counts, each with its
 * latest RTP timestamps and ages.
 */
using System.Runtime.CompilerServices;

namespace NortaRel.Services;

/// <summary>
/// RTP timestamp fields are uint because RTP timestamps are unsigned 32-bit values.
/// </summary>
internal readonly record struct VideoTransportDiagnosticSnapshot(
    long TxFramesQueued,
    long TxRtpPacketsSent,
    long TxRtpBytesSent,
    long TxRtxPacketsSent,
    uint TxLastFrameRtpTimestamp,
    uint TxLastPacketRtpTimestamp,
    uint TxLastMarkerRtpTimestamp,
    uint TxLastFailureRtpTimestamp,
    long TxLastFrameAgeMs,
    long TxLastPacketAgeMs,
    long TxLastMarkerAgeMs,
    long TxLastFailureAgeMs,
    long RxRtpPackets,
    long RxFramesReconstructed,
    uint RxLastPacketRtpTimestamp,
    uint RxLastFrameRtpTimestamp,
    long RxLastPacketAgeMs,
    long RxLastFrameAgeMs,
    int RxActiveFrames,
    int RxCompletedDiagnostics);
