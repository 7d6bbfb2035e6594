namespace NortaRel.Core;

/// <summary>
/// Splits an Annex-B buffer at its 3- and 4-byte start codes into NAL ranges, without copying.
/// </summary>
public static class H264AnnexBParser
{
    /// <summary>
    /// Writes the NAL ranges into <paramref name="ranges"/> and returns how many were found. Throws
    /// ArgumentException when <paramref name="ranges"/> is too small; <see cref="Count"/> gives the
    /// size needed.
    /// </summary>
    public static int Parse(ReadOnlySpan<byte> frame, Span<H264NalRange> ranges)
    {
        int count = 0;
        int start = NextNalStart(frame, 0, out _);
        while (start >= 0)
        {
            int next = NextNalStart(frame, start, out int end);
            if (end > start)
            {
                if (count >= ranges.Length)
                    throw new ArgumentException("Too many NAL units for the range buffer", nameof(ranges));
                ranges[count++] = new H264NalRange(start, end - start);
            }
            start = next;
        }
        return count;
    }

    public static int Count(ReadOnlySpan<byte> frame)
    {
        int count = 0;
        int start = NextNalStart(frame, 0, out _);
        while (start >= 0)
        {
            int next = NextNalStart(frame, start, out int end);
            if (end > start) count++;
            start = next;
        }
        return count;
    }

    /// <summary>
    /// RFC 6184 FU-A header: the indicator keeps F and NRI of the original NAL header with type 28,
    /// the header carries the start and end bits and the original type.
    /// </summary>
    public static void WriteFuAHeader(byte nalHeader, bool isStart, bool isEnd, Span<byte> destination)
    {
        destination[0] = (byte)((nalHeader & 0xE0) | 28);
        destination[1] = (byte)((isStart ? 0x80 : 0) | (isEnd ? 0x40 : 0) | (nalHeader & 0x1F));
    }

    /// <summary>
    /// Returns the position after the next start code at or after <paramref name="from"/>, or -1.
    /// <paramref name="nalEnd"/> is where the NAL that began at <paramref name="from"/> ends: before
    /// that start code, without trailing zero bytes.
    /// </summary>
    private static int NextNalStart(ReadOnlySpan<byte> frame, int from, out int nalEnd)
    {
        for (int i = from; i + 2 < frame.Length; i++)
        {
            if (frame[i] == 0 && frame[i + 1] == 0 && frame[i + 2] == 1)
            {
                nalEnd = TrimZeros(frame, from, i);
                return i + 3;
            }
        }
        nalEnd = TrimZeros(frame, from, frame.Length);
        return -1;
    }

    private static int TrimZeros(ReadOnlySpan<byte> frame, int from, int end)
    {
        while (end > from && frame[end - 1] == 0) end--;
        return end;
    }
}
