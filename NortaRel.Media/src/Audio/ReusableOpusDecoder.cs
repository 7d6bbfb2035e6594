using Concentus;

namespace NortaRel.Media.Audio;

/// <summary>
/// One decoder keeps its state across packets. One PCM buffer holds the longest 120 ms packet.
/// </summary>
internal sealed class ReusableOpusDecoder
{
    /// <summary>
    /// 48000 * 120 / 1000 = 5760 samples per channel. The buffer is this times channels, for
    /// example 11520 for stereo.
    /// </summary>
    private const int MaximumFrameSamplesPerChannel = 48000 * 120 / 1000;
    private readonly IOpusDecoder _decoder;
    private readonly short[] _pcm;

    public ReusableOpusDecoder(int sampleRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        _decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
        _pcm = new short[MaximumFrameSamplesPerChannel * channels];
    }

    /// <summary>Decodes a packet; an empty payload yields no samples.</summary>
    public int Decode(ReadOnlySpan<byte> opus, out short[] pcm)
    {
        // The same array is returned on every call, so the next Decode overwrites it. Callers must
        // copy the samples they need first.
        pcm = _pcm;
        return opus.IsEmpty ? 0 : _decoder.Decode(opus, _pcm, MaximumFrameSamplesPerChannel);
    }
}
