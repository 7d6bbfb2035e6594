/*
 * Maps a capture WaveFormat to a sample layout and converts one raw sample to a float near [-1,
 * 1]. This lets capture code handle IEEE float and 16-, 24- or 32-bit integer PCM the same way.
 */
using System.Runtime.CompilerServices;

using NAudio.Wave;
using WaveFormat = NAudio.Wave.WaveFormat;

namespace NortaRel.Media.Audio;

internal static class WasapiSampleFormat
{
    public readonly record struct SampleFormat(bool Supported, bool IsFloat, int BytesPerSample);

    public static SampleFormat Resolve(WaveFormat wf)
    {
        // Extensible formats are normalized first so their subformat can match plain PCM or float.
        // Any other format yields Supported false with zero width.
        if (wf is WaveFormatExtensible extensible)
        {
            wf = extensible.ToStandardWaveFormat();
        }

        return (wf.Encoding, wf.BitsPerSample) switch
        {
            (WaveFormatEncoding.IeeeFloat, 32) => new SampleFormat(true, true, 4),
            (WaveFormatEncoding.Pcm, 16) => new SampleFormat(true, false, 2),
            (WaveFormatEncoding.Pcm, 24) => new SampleFormat(true, false, 3),
            (WaveFormatEncoding.Pcm, 32) => new SampleFormat(true, false, 4),
            _ => new SampleFormat(false, false, 0)
        };
    }

    public static float ReadSample(byte[] buf, int offset, in SampleFormat fmt)
    {
        if (fmt.IsFloat)
        {
            return BitConverter.ToSingle(buf, offset);
        }

        // A 24-bit sample goes into the top three bytes of an int and is shifted right by 8 to
        // extend the sign. For example, bytes 00 00 80 give -8388608, which divides to -1.0.
        return fmt.BytesPerSample switch
        {
            2 => BitConverter.ToInt16(buf, offset) / 32768f,
            3 => (( (buf[offset] << 8) | (buf[offset + 1] << 16) | (buf[offset + 2] << 24) ) >> 8) / 8388608f,
            4 => BitConverter.ToInt32(buf, offset) / 2147483648f,
            _ => 0f
        };
    }
}
