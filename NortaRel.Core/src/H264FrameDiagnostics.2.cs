/*
 * Summarizes an Annex B H.264 frame by parsing it into NAL ranges and walking each range that lies
 * inside the frame. Analyze and AnalyzeStructure first parse into a 32-entry stack buffer. If that
 * parse throws ArgumentException, they count the NALs and parse again into a pooled array of that
 * size. For each valid range, the low five bits of the first byte give the NAL type, which sets a
 * bit mask, type flags and a slice count. AnalyzeParsed also folds each range's length and bytes
 * into a 64-bit FNV-1a hash, while AnalyzeStructure leaves the fingerprint at zero.
 */
using System.Runtime.CompilerServices;

namespace NortaRel.Core;

public static class H264FrameDiagnostics
{
    /// <summary>
    /// These are the standard 64-bit FNV-1a offset basis and prime; every hash step xors in a byte
    /// before multiplying.
    /// </summary>
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    public static H264FrameSummary Analyze(ReadOnlySpan<byte> frame)
    {
        // Up to 32 ranges are parsed without heap allocation, and the span is sliced to the count
        // that Parse returns.
        Span<H264NalRange> staticStorage = stackalloc H264NalRange[32];
        try
        {
            var staticCount = H264AnnexBParser.Parse(frame, staticStorage);
            return AnalyzeParsed(frame, staticStorage[..staticCount]);
        }
        catch (ArgumentException)
        {
            // On this fallback path a count of zero or less yields a summary with no ranges; for
            // Analyze that summary still carries a whole-frame fingerprint.
            var exactCount = H264AnnexBParser.Count(frame);
            if (exactCount <= 0) return AnalyzeParsed(frame, ReadOnlySpan<H264NalRange>.Empty);

            // Rent may return a longer array, so parsing and analysis are sliced to exactCount and
            // count; the array goes back to the pool in finally even when analysis throws.
            var rented = System.Buffers.ArrayPool<H264NalRange>.Shared.Rent(exactCount);
            try
            {
                var count = H264AnnexBParser.Parse(frame, rented.AsSpan(0, exactCount));
                return AnalyzeParsed(frame, rented.AsSpan(0, count));
            }
            finally
            {
                System.Buffers.ArrayPool<H264NalRange>.Shared.Return(rented);
            }
        }
    }

    public static H264FrameSummary AnalyzeStructure(ReadOnlySpan<byte> frame)
    {
        Span<H264NalRange> staticStorage = stackalloc H264NalRange[32];
        try
        {
            var staticCount = H264AnnexBParser.Parse(frame, staticStorage);
            return AnalyzeParsedStructure(frame, staticStorage[..staticCount]);
        }
        catch (ArgumentException)
        {
            var exactCount = H264AnnexBParser.Count(frame);
            if (exactCount <= 0) return AnalyzeParsedStructure(frame, ReadOnlySpan<H264NalRange>.Empty);

            var rented = System.Buffers.ArrayPool<H264NalRange>.Shared.Rent(exactCount);
            try
            {
                var count = H264AnnexBParser.Parse(frame, rented.AsSpan(0, exactCount));
                return AnalyzeParsedStructure(frame, rented.AsSpan(0, count));
            }
            finally
            {
                System.Buffers.ArrayPool<H264NalRange>.Shared.Return(rented);
            }
        }
    }

    private static H264FrameSummary AnalyzeParsedStructure(ReadOnlySpan<byte> frame, ReadOnlySpan<H264NalRange> ranges)
    {
        var hasStartCode = HasAnnexBStartCode(frame);
        // With no ranges every count, flag and the mask are zero, and the fingerprint is zero;
        // only the start-code check is reported.
        if (ranges.IsEmpty) return new H264FrameSummary(0, 0, 0, false, false, false, false, false, hasStartCode, 0);
        uint mask = 0;
        var idr = false;
        var sps = false;
        var pps = false;
        var sei = false;
        var aud = false;
        var vclCount = 0;
        var validRanges = 0;
        foreach (var range in ranges)
        {
            // Empty ranges and ranges reaching outside the frame are skipped and not counted, so
            // validRanges can be lower than ranges.Length.
            if (range.Length <= 0 || range.Offset < 0 || range.Offset >= frame.Length || range.Length > frame.Length - range.Offset)
                continue;
            validRanges++;
            // The low five bits of the NAL header byte give the type: 1 and 5 are slices, 5 is
            // IDR, 6 SEI, 7 SPS, 8 PPS and 9 access unit delimiter. A frame with SPS, PPS and IDR
            // sets bits 7, 8 and 5, giving a mask of 0x1A0.
            var type = frame[range.Offset] & 0x1F;
            if (type < 32) mask |= (uint)1 << type;
            idr |= type == 5;
            if (type is 1 or 5) vclCount++;
            sps |= type == 7;
            pps |= type == 8;
            sei |= type == 6;
            aud |= type == 9;
        }
        return new H264FrameSummary(0, validRanges, mask, idr, sps, pps, sei, aud, hasStartCode, vclCount);
    }

    public static H264FrameSummary AnalyzeParsed(ReadOnlySpan<byte> frame, ReadOnlySpan<H264NalRange> ranges)
    {
        var hasStartCode = HasAnnexBStartCode(frame);

        // Without ranges the fingerprint covers the whole frame. With ranges it covers only NAL
        // bytes, so start codes and bytes outside ranges do not change it. If every range is
        // invalid, the hash stays at the offset basis.
        if (ranges.IsEmpty) return new H264FrameSummary(Fingerprint64(frame), 0, 0, false, false, false, false, false, hasStartCode, 0);

        uint mask = 0;
        var idr = false;
        var sps = false;
        var pps = false;
        var sei = false;
        var aud = false;
        var vclCount = 0;
        var validRanges = 0;
        var hash = FnvOffsetBasis;

        foreach (var range in ranges)
        {
            if (range.Length <= 0 || range.Offset < 0 || range.Offset >= frame.Length || range.Length > frame.Length - range.Offset)
                continue;
            validRanges++;

            // The length is mixed in before the bytes, so the same bytes split into different NALs
            // feed a different byte sequence to the hash.
            AddInt32(ref hash, range.Length);
            AddBytes(ref hash, frame.Slice(range.Offset, range.Length));

            var type = frame[range.Offset] & 0x1F;
            if (type < 32) mask |= (uint)1 << type;
            idr |= type == 5;
            if (type is 1 or 5) vclCount++;
            sps |= type == 7;
            pps |= type == 8;
            sei |= type == 6;
            aud |= type == 9;
        }

        return new H264FrameSummary(hash, validRanges, mask, idr, sps, pps, sei, aud, hasStartCode, vclCount);
    }

    public static ulong Fingerprint64(ReadOnlySpan<byte> data)
    {
        var hash = FnvOffsetBasis;
        AddBytes(ref hash, data);
        return hash;
    }

    private static void AddBytes(ref ulong hash, ReadOnlySpan<byte> data)
    {
        var index = 0;
        // Eight bytes are hashed per pass while index+7 is in range, then the rest one at a time,
        // which gives the same result as a plain loop. For 20 bytes, blocks start at 0 and 8, and
        // bytes 16 to 19 go through the tail.
        var unrolledEnd = data.Length - 7;
        while (index < unrolledEnd)
        {
            hash = (hash ^ data[index]) * FnvPrime;
            hash = (hash ^ data[index + 1]) * FnvPrime;
            hash = (hash ^ data[index + 2]) * FnvPrime;
            hash = (hash ^ data[index + 3]) * FnvPrime;
            hash = (hash ^ data[index + 4]) * FnvPrime;
            hash = (hash ^ data[index + 5]) * FnvPrime;
            hash = (hash ^ data[index + 6]) * FnvPrime;
            hash = (hash ^ data[index + 7]) * FnvPrime;
            index += 8;
        }
        for (; index < data.Length; index++)
            hash = (hash ^ data[index]) * FnvPrime;
    }

    private static void AddInt32(ref ulong hash, int value)
    {
        // Bytes are added in little-endian order, so 1000 (0x3E8) adds E8, 03, 00, 00.
        AddByte(ref hash, (byte)value);
        AddByte(ref hash, (byte)(value >> 8));
        AddByte(ref hash, (byte)(value >> 16));
        AddByte(ref hash, (byte)(value >> 24));
    }

    private static void AddByte(ref ulong hash, byte value)
    {
        hash ^= value;
        hash *= FnvPrime;
    }

    private static bool HasAnnexBStartCode(ReadOnlySpan<byte> frame)
    {
        // Only the start of the frame is checked, for 00 00 01 or 00 00 00 01.
        if (frame.Length < 3 || frame[0] != 0 || frame[1] != 0) return false;
        return frame[2] == 1 || (frame.Length >= 4 && frame[2] == 0 && frame[3] == 1);
    }
}
