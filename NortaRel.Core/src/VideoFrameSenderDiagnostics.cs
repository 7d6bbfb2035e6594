/*
 * Holds per-frame diagnostics for the receive pipeline and the sender.
 */
using System.Runtime.CompilerServices;

namespace NortaRel.Core;

public readonly record struct VideoFramePipelineDiagnostics(
    VideoFrameTransportDiagnostics Accepted,
    VideoFrameTransportDiagnostics Delivered,
    int SecurityRejectCount,
    int SecurityLastError,
    int InterFrameMissingCount = 0)
{
    /// <summary>
    /// Packets accepted but not delivered count as reorder drops, floored at zero when more were
    /// delivered.
    /// </summary>
    public int ReorderDroppedPackets => Math.Max(0, Accepted.PacketCount - Delivered.PacketCount);
}

public readonly record struct VideoFrameSenderDiagnostics(
    uint RtpTimestamp,
    ulong Fingerprint,
    int Bytes,
    int NalCount,
    int ExpectedPackets,
    int QueuedPackets,
    ushort FirstSequence,
    ushort LastSequence,
    bool IsKeyframe)
{
    /// <summary>
    /// The value is formatted as 16 zero-padded upper-case hex digits, so 255 becomes
    /// "00000000000000FF".
    /// </summary>
    public string FingerprintHex => Fingerprint.ToString("X16", System.Globalization.CultureInfo.InvariantCulture);
}
