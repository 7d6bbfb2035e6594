// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers, including VideoStream.VideoRtx and the reorder buffer
// of the modified SIPSorcery NortaRel was written against.
namespace SIPSorcery.Net;

/// <summary>One media stream of a peer connection: its local track and its RTP transport.</summary>
public class MediaStream
{
    private readonly RTPChannel _rtpChannel;

    /// <summary>The track this side sends, once added.</summary>
    public MediaStreamTrack? LocalTrack { get; internal set; }

    /// <summary>Raise events for RTP header extensions other than the ones the stream uses itself.</summary>
    public bool EnableGenericRtpHeaderExtensionEvents { get; set; } = true;

    internal MediaStream(RTPChannel rtpChannel)
    {
        _rtpChannel = rtpChannel;
    }

    /// <summary>The RTP transport the stream sends and receives on (bundled: one per connection).</summary>
    public RTPChannel GetRTPChannel() => _rtpChannel;
}

/// <summary>The audio stream of a peer connection.</summary>
public class AudioStream : MediaStream
{
    internal AudioStream(RTPChannel rtpChannel) : base(rtpChannel)
    {
    }
}

/// <summary>
/// The video stream of a peer connection, with a reorder buffer that holds packets up to a timeout
/// before frames are reconstructed, and the RTX bridge that unwraps retransmissions.
/// </summary>
public class VideoStream : MediaStream
{
    /// <summary>RFC 4588 retransmission handling; null for none.</summary>
    public IVideoRtxBridge? VideoRtx { get; set; }

    /// <summary>How long the reorder buffer waits for a missing packet; null while there is no buffer.</summary>
    internal TimeSpan? ReorderBufferTimeout { get; private set; }

    internal VideoStream(RTPChannel rtpChannel) : base(rtpChannel)
    {
    }

    /// <summary>Puts a reorder buffer with the given timeout in front of frame reconstruction.</summary>
    public void AddBuffer(TimeSpan timeout) => ReorderBufferTimeout = timeout;

    /// <summary>Changes the reorder buffer's timeout; without a buffer there is nothing to change.</summary>
    public void UpdateBufferTimeout(TimeSpan timeout)
    {
        if (ReorderBufferTimeout.HasValue)
            ReorderBufferTimeout = timeout;
    }
}
