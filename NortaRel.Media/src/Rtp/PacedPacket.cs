namespace NortaRel.Media.Rtp;

internal record struct PacedPacket
{
    /// <summary>
    /// Payload must be set at creation; every other member defaults to zero or false when omitted,
    /// and only EnqueuedTicks can change afterwards.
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
    public long EnqueuedTicks { get; set; }
}
