// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers. The video stream of NortaRel's modified SIPSorcery
// holds one in VideoStream.VideoRtx.
namespace SIPSorcery.Net;

/// <summary>
/// RFC 4588 retransmission handling a video stream hands its packets to: media packets teach it
/// the media SSRC, and packets of the RTX payload type are unwrapped back into media packets.
/// </summary>
public interface IVideoRtxBridge
{
    bool IsRtxPayloadType(int payloadType);

    void ObserveMediaPacket(RTPPacket mediaPacket);

    RTPPacket? UnwrapRtxPacket(RTPPacket rtxPacket);
}
