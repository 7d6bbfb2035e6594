// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>Status symbol of one packet in TWCC feedback.</summary>
public enum TWCCPacketStatusType : byte
{
    NotReceived = 0,
    /// <summary>Received; the receive delta fits one unsigned byte (0 to 63.75 ms).</summary>
    ReceivedSmallDelta = 1,
    /// <summary>Received; the receive delta takes two signed bytes.</summary>
    ReceivedLargeDelta = 2,
}

/// <summary>One packet of TWCC feedback: its status and, if received, its receive delta.</summary>
public class TWCCPacketStatus
{
    public TWCCPacketStatusType Status { get; set; }

    /// <summary>
    /// Receive time relative to the previous received packet (the reference time for the first),
    /// in 250 µs units; 0 for packets not received.
    /// </summary>
    public int Delta { get; set; }
}

/// <summary>
/// Transport-wide congestion control feedback (draft-holmer-rmcat-transport-wide-cc-extensions-01
/// §3.1): an RTPFB packet with FMT 15 listing, from a base transport sequence number, whether each
/// packet arrived and when.
/// </summary>
public class RTCPTWCCFeedback
{
    public uint SenderSSRC { get; set; }

    public uint MediaSSRC { get; set; }

    /// <summary>Transport sequence number of the first packet listed.</summary>
    public ushort BaseSequenceNumber { get; set; }

    /// <summary>Number of packets listed.</summary>
    public ushort PacketStatusCount { get; set; }

    /// <summary>24-bit signed reference time, in multiples of 64 ms.</summary>
    public int ReferenceTime { get; set; }

    /// <summary>Feedback packet counter, to tell lost feedback apart.</summary>
    public byte FeedbackPacketCount { get; set; }

    /// <summary>One entry per packet from <see cref="BaseSequenceNumber"/> on.</summary>
    public List<TWCCPacketStatus> PacketStatuses { get; set; } = new();
}
