namespace NortaRel.Core;

/// <summary>
/// Operator summary for an ordered set of validated video packets that compose
/// one logical video frame. This is intentionally small and immutable: the
/// networking thread must never allocate or copy payload bytes just to describe
/// what it accepted or rejected.
/// </summary>
public readonly record struct VideoFrameTransportDiagnostics(
    uint RtpTimestamp,
    ushort FirstSequence,
    ushort LastSequence,
    int PacketCount,
    int PayloadBytes,
    int MissingEstimated,
    int OutOfOrderCount,
    int MarkerCount,
    double ArrivalSpanMs)
{
    /// <summary>
    /// Only a count of exactly one marker is valid; both zero and several markers fail.
    /// </summary>
    public bool MarkerValid => MarkerCount == 1;

    /// <summary>
    /// Complete only when no packets are estimated missing.
    /// </summary>
    public bool PacketRangeComplete => MissingEstimated == 0;
}
