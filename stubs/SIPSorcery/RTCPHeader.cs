// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
using System.Buffers.Binary;

namespace SIPSorcery.Net;

/// <summary>RTCP packet types (RFC 3550 §12.1, RFC 4585 §6.1).</summary>
public enum RTCPReportTypesEnum : byte
{
    SR = 200,
    RR = 201,
    SDES = 202,
    BYE = 203,
    APP = 204,
    /// <summary>Transport-layer feedback (generic NACK, TWCC).</summary>
    RTPFB = 205,
    /// <summary>Payload-specific feedback (PLI, FIR).</summary>
    PSFB = 206,
}

/// <summary>Transport-layer feedback message types (FMT of an RTPFB packet).</summary>
public enum RTCPFeedbackTypesEnum : byte
{
    /// <summary>Generic NACK (RFC 4585 §6.2.1).</summary>
    NACK = 1,
    /// <summary>Transport-wide congestion control feedback (draft-holmer-rmcat-transport-wide-cc-extensions §3.1).</summary>
    TWCC = 15,
}

/// <summary>Payload-specific feedback message types (FMT of a PSFB packet).</summary>
public enum PSFBFeedbackTypesEnum : byte
{
    /// <summary>Picture loss indication (RFC 4585 §6.3.1).</summary>
    PLI = 1,
    /// <summary>Full intra request (RFC 5104 §4.3.1).</summary>
    FIR = 4,
}

/// <summary>
/// The 4-byte RTCP common header (RFC 3550 §6.4.1): version, padding, a 5-bit count or feedback
/// message type, the packet type and the length in 32-bit words minus one.
/// </summary>
public class RTCPHeader
{
    public const int HEADER_BYTES_LENGTH = 4;

    public int Version { get; set; } = 2;

    public int PaddingFlag { get; set; }

    /// <summary>The 5-bit field: a report count for SR/RR, the FMT for feedback packets.</summary>
    public int ReceptionReportCount { get; set; }

    public RTCPReportTypesEnum PacketType { get; set; }

    /// <summary>Packet length in 32-bit words minus one.</summary>
    public ushort Length { get; set; }

    /// <summary>The FMT of an RTPFB packet.</summary>
    public RTCPFeedbackTypesEnum FeedbackMessageType => (RTCPFeedbackTypesEnum)ReceptionReportCount;

    /// <summary>The FMT of a PSFB packet.</summary>
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType => (PSFBFeedbackTypesEnum)ReceptionReportCount;

    public RTCPHeader(RTCPReportTypesEnum packetType, int countOrFormat)
    {
        PacketType = packetType;
        ReceptionReportCount = countOrFormat;
    }

    /// <summary>Parses the header at the start of <paramref name="packet"/>.</summary>
    /// <exception cref="ArgumentException">Fewer than 4 bytes.</exception>
    public RTCPHeader(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < HEADER_BYTES_LENGTH)
            throw new ArgumentException("RTCP header needs 4 bytes", nameof(packet));
        Version = packet[0] >> 6;
        PaddingFlag = (packet[0] >> 5) & 1;
        ReceptionReportCount = packet[0] & 0x1F;
        PacketType = (RTCPReportTypesEnum)packet[1];
        Length = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
    }

    /// <summary>Writes the header for a packet of <paramref name="packetBytes"/> bytes (a multiple of 4).</summary>
    public void WriteTo(Span<byte> buffer, int packetBytes)
    {
        Length = (ushort)(packetBytes / 4 - 1);
        buffer[0] = (byte)((Version << 6) | (PaddingFlag << 5) | (ReceptionReportCount & 0x1F));
        buffer[1] = (byte)PacketType;
        BinaryPrimitives.WriteUInt16BigEndian(buffer[2..], Length);
    }
}
