namespace NortaRel.Media.Rtp;

/// <summary>
/// Metadata and RTP packet payload awaiting pacing evaluation.
/// WebRTC feature for perfect leaky-bucket RTP rate limitation.
/// </summary>
internal record struct PacedPacket
{
    /// <summary>
    /// Required, so every packet must be created with a payload.
    /// </summary>
    public required byte[] Payload { get; init; }
    public uint Timestamp { get; init; }
    public int MarkerBit { get; init; }
    public int PayloadTypeId { get; init; }
    public ushort SeqNum { get; init; }
    public uint SyncSourceOverride { get; init; }
    public bool IsRetransmission { get; init; }
    public bool RecycleAfterSend { get; init; }
    public bool IsFrameStart { get; init; }
    public bool IsKeyframe { get; init; }
    public int MaxQueueAgeMs { get; init; }
    /// <summary>
    /// Only member with a setter, so it can be stamped when the packet is queued; as a record
    /// struct, setting it changes only that copy.
    /// </summary>
    public long EnqueuedTicks { get; set; }
}
