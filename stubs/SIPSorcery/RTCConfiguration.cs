// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers. The names follow the W3C RTCConfiguration.
namespace SIPSorcery.Net;

/// <summary>A STUN or TURN server ICE may use.</summary>
public class RTCIceServer
{
    /// <summary>The server's URL(s), e.g. "stun:stun.example:3478"; several may be comma-separated.</summary>
    public string urls { get; set; } = string.Empty;
}

/// <summary>Configuration of a new peer connection.</summary>
public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers { get; set; }
}
