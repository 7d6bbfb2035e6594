// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>RTCP packet types (RFC 3550 §12.1, RFC 4585 §6.1).</summary>
public enum RTCPReportTypesEnum : byte
{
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
/// The RTCP common header (RFC 3550 §6.4.1) of a feedback packet: its packet type and the 5-bit
/// feedback message type.
/// </summary>
public class RTCPHeader
{
    private readonly int _format;

    public RTCPReportTypesEnum PacketType { get; }

    /// <summary>The FMT of an RTPFB packet.</summary>
    public RTCPFeedbackTypesEnum FeedbackMessageType => (RTCPFeedbackTypesEnum)_format;

    /// <summary>The FMT of a PSFB packet.</summary>
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType => (PSFBFeedbackTypesEnum)_format;

    public RTCPHeader(RTCPReportTypesEnum packetType, int format)
    {
        PacketType = packetType;
        _format = format;
    }
}
