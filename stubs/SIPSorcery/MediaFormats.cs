// Stand-in for SIPSorcery (SIPSorceryMedia.Abstractions), which no registry here serves: only the
// members NortaRel calls, written from its callers.
namespace SIPSorceryMedia.Abstractions;

/// <summary>A video format as offered in SDP: codec, RTP payload type, clock rate, fmtp.</summary>
public readonly struct VideoFormat
{
    public VideoCodecsEnum Codec { get; }

    /// <summary>The RTP payload type.</summary>
    public int FormatID { get; }

    public int ClockRate { get; }

    /// <summary>The fmtp parameters, e.g. "packetization-mode=1".</summary>
    public string? Parameters { get; }

    /// <summary>The rtpmap encoding name, e.g. "H264".</summary>
    public string FormatName => Codec.ToString();

    public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000, string? parameters = null)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        Parameters = parameters;
    }
}

/// <summary>An audio format as offered in SDP.</summary>
public readonly struct AudioFormat
{
    /// <summary>The RTP payload type.</summary>
    public int FormatID { get; }

    public int ClockRate { get; }

    public int ChannelCount { get; }

    /// <summary>The fmtp parameters.</summary>
    public string? Parameters { get; }

    public AudioFormat(int formatID, int clockRate, int channelCount, string? parameters = null)
    {
        FormatID = formatID;
        ClockRate = clockRate;
        ChannelCount = channelCount;
        Parameters = parameters;
    }
}

/// <summary>Audio formats in common use.</summary>
public static class AudioCommonlyUsedFormats
{
    /// <summary>Opus as browsers offer it (RFC 7587): payload type 111, 48 kHz, two channels, in-band FEC.</summary>
    public static readonly AudioFormat OpusWebRTC =
        new(111, 48000, 2, "minptime=10;useinbandfec=1");
}
