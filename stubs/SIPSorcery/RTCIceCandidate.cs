// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>ICE candidate type (RFC 8445): host, server reflexive, peer reflexive or relayed.</summary>
public enum RTCIceCandidateType
{
    host,
    srflx,
    prflx,
    relay
}

/// <summary>Transport protocol of an ICE candidate.</summary>
public enum RTCIceProtocol
{
    udp,
    tcp
}

/// <summary>An ICE candidate as gathered or received over signalling.</summary>
public class RTCIceCandidate
{
    public RTCIceCandidateType type { get; set; }

    public RTCIceProtocol protocol { get; set; }

    /// <summary>The candidate's IP address (or host name) as text.</summary>
    public string address { get; set; } = string.Empty;
}
