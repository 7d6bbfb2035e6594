// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>
/// An RTCP compound packet (RFC 3550 §6.1): the reports and feedback it carries. SDES, BYE, APP and
/// feedback types not listed below are skipped.
/// </summary>
public class RTCPCompoundPacket
{
    public RTCPSenderReport? SenderReport { get; set; }

    public RTCPReceiverReport? ReceiverReport { get; set; }

    /// <summary>A generic NACK, PLI or FIR, if the packet holds one (the last one wins).</summary>
    public RTCPFeedback? Feedback { get; set; }

    /// <summary>Transport-wide congestion control feedback, if the packet holds one.</summary>
    public RTCPTWCCFeedback? TWCCFeedback { get; set; }

    public RTCPCompoundPacket()
    {
    }

    /// <summary>Parses each RTCP packet of <paramref name="packet"/> in turn by its header's type and length.</summary>
    /// <exception cref="ArgumentException">A header is malformed or claims more bytes than remain.</exception>
    public RTCPCompoundPacket(byte[] packet)
    {
        int offset = 0;
        while (offset + RTCPHeader.HEADER_BYTES_LENGTH <= packet.Length)
        {
            var span = packet.AsSpan(offset);
            var header = new RTCPHeader(span);
            if (header.Version != 2)
                throw new ArgumentException($"RTCP version {header.Version} at byte {offset}", nameof(packet));
            int length = (header.Length + 1) * 4;
            if (length > span.Length)
                throw new ArgumentException($"RTCP packet at byte {offset} claims {length} bytes, {span.Length} remain", nameof(packet));
            span = span[..length];

            switch (header.PacketType)
            {
                case RTCPReportTypesEnum.SR:
                    SenderReport = new RTCPSenderReport(span);
                    break;
                case RTCPReportTypesEnum.RR:
                    ReceiverReport = new RTCPReceiverReport(span);
                    break;
                case RTCPReportTypesEnum.RTPFB when header.FeedbackMessageType == RTCPFeedbackTypesEnum.TWCC:
                    TWCCFeedback = new RTCPTWCCFeedback(span);
                    break;
                case RTCPReportTypesEnum.RTPFB when header.FeedbackMessageType == RTCPFeedbackTypesEnum.NACK:
                case RTCPReportTypesEnum.PSFB when header.PayloadFeedbackMessageType is PSFBFeedbackTypesEnum.PLI or PSFBFeedbackTypesEnum.FIR:
                    Feedback = new RTCPFeedback(span);
                    break;
            }
            offset += length;
        }
    }

    /// <summary>The packets held, reports first, concatenated.</summary>
    public byte[] GetBytes()
    {
        var parts = new List<byte[]>();
        if (SenderReport != null) parts.Add(SenderReport.GetBytes());
        if (ReceiverReport != null) parts.Add(ReceiverReport.GetBytes());
        if (Feedback != null) parts.Add(Feedback.GetBytes());
        if (TWCCFeedback != null) parts.Add(TWCCFeedback.GetBytes());
        return parts.SelectMany(p => p).ToArray();
    }
}
