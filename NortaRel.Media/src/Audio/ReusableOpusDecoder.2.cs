/*
 * Wraps one Opus decoder with a single PCM buffer sized for the largest Opus frame, so decoding a
 * packet allocates nothing.
 */
using Concentus;

namespace NortaRel.Media.Audio;

internal sealed class ReusableOpusDecoder
{
    private const int MaximumFrameSamplesPerChannel = 5760;

    private readonly IOpusDecoder _decoder;

    public ReusableOpusDecoder(int sampleRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

        _decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
        _pcm = new short[MaximumFrameSamplesPerChannel * channels];
    }

    private readonly short[] _pcm;

    /// <summary>
    /// The pcm output is always the same shared buffer and is overwritten by the next call, so
    /// callers must use it first. Empty input returns 0 without calling the decoder.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> opus, out short[] pcm)
    {
        pcm = _pcm;
        return opus.IsEmpty
            ? 0
            : _decoder.Decode(opus, _pcm, MaximumFrameSamplesPerChannel, false);
    }
}
