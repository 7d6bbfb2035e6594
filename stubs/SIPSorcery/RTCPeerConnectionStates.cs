// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers. The names follow the W3C WebRTC state enums.
namespace SIPSorcery.Net;

/// <summary>Aggregate state of a peer connection.</summary>
public enum RTCPeerConnectionState
{
    @new,
    connected,
    disconnected,
    failed,
    closed,
}

/// <summary>State of the ICE agent's connectivity checks.</summary>
public enum RTCIceConnectionState
{
    @new,
    connected,
    failed,
    closed,
}

/// <summary>State of local candidate gathering.</summary>
public enum RTCIceGatheringState
{
    @new,
    gathering,
    complete,
}

/// <summary>Offer/answer state (JSEP §3.2).</summary>
public enum RTCSignalingState
{
    stable,
    have_local_offer,
    have_remote_offer,
    closed,
}

/// <summary>Type of a session description.</summary>
public enum RTCSdpType
{
    offer,
    answer,
}

/// <summary>Outcome of setting a remote description.</summary>
public enum SetDescriptionResultEnum
{
    OK,
    /// <summary>The text is not a session description (no v= line or no m= line).</summary>
    Error,
    /// <summary>The type does not fit the signalling state (e.g. an answer with no offer out).</summary>
    WrongSdpTypeForState,
    /// <summary>The connection was closed.</summary>
    Closed,
}
