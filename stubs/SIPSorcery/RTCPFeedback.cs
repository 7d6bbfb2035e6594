// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>
/// An RTCP feedback message (RFC 4585 §6.1): a generic NACK (one PID/BLP pair), or a PLI or FIR.
/// </summary>
public class RTCPFeedback
{
    public RTCPHeader Header { get; }

    public uint SenderSSRC { get; }

    public uint MediaSSRC { get; }

    /// <summary>Generic NACK: the first lost sequence number.</summary>
    public ushort PID { get; }

    /// <summary>Generic NACK: bit i set means PID+i+1 was lost too.</summary>
    public ushort BLP { get; }

    /// <summary>A transport-layer feedback message; for NACK, one PID/BLP pair.</summary>
    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, RTCPFeedbackTypesEnum feedbackType, ushort pid, ushort blp)
    {
        Header = new RTCPHeader(RTCPReportTypesEnum.RTPFB, (int)feedbackType);
        SenderSSRC = senderSsrc;
        MediaSSRC = mediaSsrc;
        PID = pid;
        BLP = blp;
    }

    /// <summary>A payload-specific feedback message (PLI or FIR) for <paramref name="mediaSsrc"/>.</summary>
    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackType)
    {
        Header = new RTCPHeader(RTCPReportTypesEnum.PSFB, (int)feedbackType);
        SenderSSRC = senderSsrc;
        MediaSSRC = mediaSsrc;
    }
}
