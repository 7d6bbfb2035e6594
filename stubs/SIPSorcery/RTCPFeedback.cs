// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
using System.Buffers.Binary;

namespace SIPSorcery.Net;

/// <summary>
/// An RTCP feedback message (RFC 4585 §6.1): a generic NACK (one PID/BLP pair), or a PLI or FIR.
/// </summary>
public class RTCPFeedback
{
    public RTCPHeader Header { get; }

    public uint SenderSSRC { get; set; }

    public uint MediaSSRC { get; set; }

    /// <summary>Generic NACK: the first lost sequence number.</summary>
    public ushort PID { get; set; }

    /// <summary>Generic NACK: bit i set means PID+i+1 was lost too.</summary>
    public ushort BLP { get; set; }

    /// <summary>FIR: the command sequence number.</summary>
    public byte FirSequenceNumber { get; set; }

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

    /// <summary>Parses the RTPFB or PSFB packet at the start of <paramref name="packet"/>.</summary>
    public RTCPFeedback(ReadOnlySpan<byte> packet)
    {
        Header = new RTCPHeader(packet);
        SenderSSRC = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        MediaSSRC = BinaryPrimitives.ReadUInt32BigEndian(packet[8..]);
        if (Header.PacketType == RTCPReportTypesEnum.RTPFB && Header.FeedbackMessageType == RTCPFeedbackTypesEnum.NACK)
        {
            // Only the first FCI entry is kept.
            PID = BinaryPrimitives.ReadUInt16BigEndian(packet[12..]);
            BLP = BinaryPrimitives.ReadUInt16BigEndian(packet[14..]);
        }
        else if (Header.PacketType == RTCPReportTypesEnum.PSFB && Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.FIR)
        {
            // FIR FCI (RFC 5104 §4.3.1.1): the target SSRC, then the command sequence number.
            MediaSSRC = BinaryPrimitives.ReadUInt32BigEndian(packet[12..]);
            FirSequenceNumber = packet[16];
        }
    }

    public byte[] GetBytes()
    {
        bool nack = Header.PacketType == RTCPReportTypesEnum.RTPFB;
        bool fir = Header.PacketType == RTCPReportTypesEnum.PSFB && Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.FIR;
        var buffer = new byte[12 + (nack ? 4 : fir ? 8 : 0)];
        var span = buffer.AsSpan();
        Header.WriteTo(span, buffer.Length);
        BinaryPrimitives.WriteUInt32BigEndian(span[4..], SenderSSRC);
        if (fir)
        {
            // The media source field is 0 for FIR; the target goes in the FCI.
            BinaryPrimitives.WriteUInt32BigEndian(span[12..], MediaSSRC);
            span[16] = FirSequenceNumber;
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(span[8..], MediaSSRC);
        }
        if (nack)
        {
            BinaryPrimitives.WriteUInt16BigEndian(span[12..], PID);
            BinaryPrimitives.WriteUInt16BigEndian(span[14..], BLP);
        }
        return buffer;
    }
}
