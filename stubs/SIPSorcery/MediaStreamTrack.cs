// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
using System.Security.Cryptography;

namespace SIPSorcery.Net;

/// <summary>Direction of a media stream, as the SDP a=sendrecv/sendonly/recvonly/inactive line says.</summary>
public enum MediaStreamStatusEnum
{
    SendRecv,
    SendOnly,
    RecvOnly,
    Inactive,
}

/// <summary>A local or remote media track: its kind, payload formats, direction and SSRC.</summary>
public class MediaStreamTrack
{
    internal SDPMediaTypesEnum Kind { get; }

    /// <summary>The payload formats offered, in order of preference.</summary>
    internal List<SDPAudioVideoMediaFormat> Capabilities { get; }

    internal MediaStreamStatusEnum StreamStatus { get; }

    /// <summary>Header extensions by local id.</summary>
    internal Dictionary<int, RTPHeaderExtension> HeaderExtensions { get; }

    /// <summary>The synchronisation source of the track's RTP stream, drawn at random (RFC 3550 §8).</summary>
    public uint Ssrc { get; set; }

    /// <summary>True to leave telephone-event (RFC 4733) out of an audio track's formats.</summary>
    public bool NoDtmfSupport { get; set; }

    public MediaStreamTrack(
        SDPMediaTypesEnum kind,
        bool isRemote,
        List<SDPAudioVideoMediaFormat> capabilities,
        MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv,
        Dictionary<int, RTPHeaderExtension>? headerExtensions = null)
    {
        Kind = kind;
        Capabilities = capabilities;
        StreamStatus = streamStatus;
        HeaderExtensions = headerExtensions ?? new Dictionary<int, RTPHeaderExtension>();
        Ssrc = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
    }
}
