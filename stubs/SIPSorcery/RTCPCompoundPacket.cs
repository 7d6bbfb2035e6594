// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>
/// An RTCP compound packet (RFC 3550 §6.1) as a peer connection hands it on: the reports and
/// feedback it carries.
/// </summary>
public class RTCPCompoundPacket
{
    public RTCPSenderReport? SenderReport { get; set; }

    public RTCPReceiverReport? ReceiverReport { get; set; }

    /// <summary>A generic NACK, PLI or FIR, if the packet holds one.</summary>
    public RTCPFeedback? Feedback { get; set; }

    /// <summary>Transport-wide congestion control feedback, if the packet holds one.</summary>
    public RTCPTWCCFeedback? TWCCFeedback { get; set; }
}
