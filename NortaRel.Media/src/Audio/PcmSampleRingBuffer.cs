/*
 * Fixed-capacity circular store of 16-bit PCM samples. Write appends one sample; when the buffer
 * is full it first advances the read index to drop the oldest sample, and returns 1 so the caller
 * can count the overwrite. Read copies up to the requested length in at most two contiguous
 * pieces, splitting at the array end.
 */
namespace NortaRel.Media.Audio;

/// <summary>
/// Buffer circular de amostras PCM.
/// Com o buffer cheio, a amostra mais recente substitui a mais antiga.
/// </summary>
internal sealed class PcmSampleRingBuffer
{
    private readonly short[] _samples;
    private int _read;
    private int _write;

    public PcmSampleRingBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _samples = new short[capacity];
    }

    public int Count { get; private set; }
    public int Capacity => _samples.Length;

    public int Write(short sample)
    {
        var overflow = 0;
        if (Count == _samples.Length)
        {
            _read = Next(_read);
            --Count;
            overflow = 1;
        }

        _samples[_write] = sample;
        _write = Next(_write);
        ++Count;
        return overflow;
    }

    public int Read(Span<short> destination)
    {
        var count = Math.Min(destination.Length, Count);
        var first = Math.Min(count, _samples.Length - _read);
        var source = _samples.AsSpan(_read, first);
        source.CopyTo(destination);
        // Example: with capacity 8, _read 6, Count 5 and a destination of 10, count is 5 and first
        // is 2 (indices 6–7). Wrapped is 3 (indices 0–2), and _read becomes (6+5)%8 = 3.
        var wrapped = count - first;
        if (wrapped > 0)
        {
            source = _samples.AsSpan(0, wrapped);
            source.CopyTo(destination[first..]);
        }

        _read = (_read + count) % _samples.Length;
        Count -= count;
        return count;
    }

    public void Clear()
    {
        _read = 0;
        _write = 0;
        Count = 0;
    }

    private int Next(int value) => value + 1 == _samples.Length ? 0 : value + 1;
}
