/*
 * Holds a fixed-capacity circular buffer of 16-bit samples. When the buffer is full, a write drops
 * the oldest sample instead of failing. Reads drain samples in FIFO order, and Count tracks how
 * many samples are unread.
 */
namespace NortaRel.Media.Audio;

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
        var overwritten = 0;
        // When the buffer is full, advancing _read discards the oldest sample, and the returned 1
        // lets callers count overwritten samples.
        if (Count == _samples.Length)
        {
            _read = Next(_read);
            Count--;
            overwritten = 1;
        }

        _samples[_write] = sample;
        _write = Next(_write);
        Count++;
        return overwritten;
    }

    public int Read(Span<short> destination)
    {
        var samplesToRead = Math.Min(destination.Length, Count);
        // The copy wraps in at most two spans. For example, with capacity 8, _read 6 and 4 to
        // read, it copies indices 6–7, then 0–1, and _read becomes 2.
        var firstSegment = Math.Min(samplesToRead, _samples.Length - _read);
        _samples.AsSpan(_read, firstSegment).CopyTo(destination);

        var secondSegment = samplesToRead - firstSegment;
        if (secondSegment > 0)
        {
            _samples.AsSpan(0, secondSegment).CopyTo(destination[firstSegment..]);
        }

        _read = (_read + samplesToRead) % _samples.Length;
        Count -= samplesToRead;
        return samplesToRead;
    }

    public void Clear()
    {
        // Old values stay in the array but cannot be reached once Count is zero.
        _read = 0;
        _write = 0;
        Count = 0;
    }

    private int Next(int value)
    {
        return value + 1 == _samples.Length ? 0 : value + 1;
    }
}
