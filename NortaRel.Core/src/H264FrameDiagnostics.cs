/*
 * Summarizes one H.264 Annex-B frame and decides whether to accept it. Analyze and
 * AnalyzeStructure split the frame into NAL ranges with H264AnnexBParser, first into a 32-entry
 * stack buffer and, if Parse throws ArgumentException, into a pooled array sized by Count.
 * AnalyzeParsed and AnalyzeParsedStructure then skip out-of-bounds ranges and read each NAL type
 * to set flags and counts. Only AnalyzeParsed also folds each range's length and bytes into a
 * 64-bit FNV-1a hash. VideoFrameAdmissionPolicy.Evaluate turns a summary, plus optional pipeline
 * counters, into a reject-or-accept decision with a reason string.
 */
using System.Buffers;
using System.Globalization;

namespace NortaRel.Core;

/// <summary>
/// Zero-allocation structural summary of one reconstructed H.264 frame. The
/// fingerprint is FNV-1a over NAL headers and payloads, so it survives Annex-B
/// start-code changes while still catching corrupted or merged media bytes.
/// </summary>
public readonly record struct H264FrameSummary(
    ulong Fingerprint,
    int NalCount,
    uint NalTypeMask,
    bool HasIdr,
    bool HasSps,
    bool HasPps,
    bool HasSei,
    bool HasAud,
    bool HasAnnexBStartCode,
    int VclNalCount)
{
    /// <summary>
    /// Formats as 16 uppercase hex digits, zero-padded, with invariant culture so the text does not
    /// depend on locale; for example, 255 becomes "00000000000000FF".
    /// </summary>
    public string FingerprintHex =>
        Fingerprint.ToString("X16", CultureInfo.InvariantCulture);
}

public static class H264FrameDiagnostics
{
    /// <summary>
    /// These are the standard 64-bit FNV offset basis and prime, so hashes match any other 64-bit
    /// FNV-1a implementation over the same bytes.
    /// </summary>
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    public static H264FrameSummary Analyze(ReadOnlySpan<byte> frame)
    {
        // Uses a fixed stack buffer so no heap allocation is made on this path; if Parse throws
        // ArgumentException, the catch counts NALs exactly and parses again into a pooled array.
        Span<H264NalRange> inlineRanges = stackalloc H264NalRange[32];
        try
        {
            int count = H264AnnexBParser.Parse(frame, inlineRanges);
            return AnalyzeParsed(frame, inlineRanges[..count]);
        }
        catch (ArgumentException)
        {
            // With a count of zero or less, the summary is built from no ranges; for Analyze this
            // means the fingerprint is taken over the whole raw frame.
            int exactCount = H264AnnexBParser.Count(frame);
            if (exactCount <= 0)
                return AnalyzeParsed(frame, ReadOnlySpan<H264NalRange>.Empty);
            // Rent may return a longer array, so the parse and the analysis are both limited to
            // exactCount entries; the summary is built before the finally returns the array, so no
            // span outlives it.
            H264NalRange[] rented = ArrayPool<H264NalRange>.Shared.Rent(exactCount);
            try
            {
                int count = H264AnnexBParser.Parse(frame, rented.AsSpan(0, exactCount));
                return AnalyzeParsed(frame, rented.AsSpan(0, count));
            }
            finally
            {
                ArrayPool<H264NalRange>.Shared.Return(rented, clearArray: false);
            }
        }
    }

    /// <summary>
    /// Structural H.264 summary without fingerprinting payload bytes.
    /// </summary>
    public static H264FrameSummary AnalyzeStructure(ReadOnlySpan<byte> frame)
    {
        // Follows the same stack-then-pool parsing as Analyze, but hands the ranges to the
        // structure-only analysis.
        Span<H264NalRange> inlineRanges = stackalloc H264NalRange[32];
        try
        {
            int count = H264AnnexBParser.Parse(frame, inlineRanges);
            return AnalyzeParsedStructure(frame, inlineRanges[..count]);
        }
        catch (ArgumentException)
        {
            int exactCount = H264AnnexBParser.Count(frame);
            if (exactCount <= 0)
                return AnalyzeParsedStructure(frame, ReadOnlySpan<H264NalRange>.Empty);
            H264NalRange[] rented = ArrayPool<H264NalRange>.Shared.Rent(exactCount);
            try
            {
                int count = H264AnnexBParser.Parse(frame, rented.AsSpan(0, exactCount));
                return AnalyzeParsedStructure(frame, rented.AsSpan(0, count));
            }
            finally
            {
                ArrayPool<H264NalRange>.Shared.Return(rented, clearArray: false);
            }
        }
    }

    /// <summary>
    /// Does the same per-NAL classification as AnalyzeParsed, but the Fingerprint field is always
    /// 0.
    /// </summary>
    static H264FrameSummary AnalyzeParsedStructure(
        ReadOnlySpan<byte> frame, ReadOnlySpan<H264NalRange> ranges)
    {
        bool annexB = HasAnnexBStartCode(frame);
        if (ranges.IsEmpty)
            return new H264FrameSummary(0, 0, 0, false, false, false, false, false, annexB, 0);

        uint mask = 0;
        bool idr = false, sps = false, pps = false, sei = false, aud = false;
        int vcl = 0;
        int valid = 0;
        foreach (H264NalRange range in ranges)
        {
            // Written as Length > frame.Length - Offset rather than Offset + Length > frame.Length
            // so the sum cannot overflow; skipped ranges are not counted in NalCount.
            if (range.Length <= 0 || range.Offset < 0 ||
                range.Offset >= frame.Length ||
                range.Length > frame.Length - range.Offset)
            {
                continue;
            }
            valid++;
            // The NAL type is the low five bits of the NAL header byte. Type 5, for example, sets
            // bit 5, so the mask gains 0x20.
            int type = frame[range.Offset] & 0x1F;
            if ((uint)type < 32)
                mask |= 1u << type;
            idr |= type == 5;
            // Only types 1 (non-IDR slice) and 5 (IDR slice) count as VCL here; the remaining
            // flags follow the H.264 types 6 SEI, 7 SPS, 8 PPS and 9 AUD.
            if (type is 1 or 5)
                vcl++;
            sei |= type == 6;
            sps |= type == 7;
            pps |= type == 8;
            aud |= type == 9;
        }
        return new H264FrameSummary(0, valid, mask, idr, sps, pps, sei, aud, annexB, vcl);
    }

    public static H264FrameSummary AnalyzeParsed(
        ReadOnlySpan<byte> frame, ReadOnlySpan<H264NalRange> ranges)
    {
        bool annexB = HasAnnexBStartCode(frame);
        // With no ranges, the fingerprint covers every frame byte, including any start code, so it
        // is not comparable with a range-based hash.
        if (ranges.IsEmpty)
            return new H264FrameSummary(Fingerprint64(frame), 0, 0, false, false, false, false, false, annexB, 0);

        uint mask = 0;
        bool idr = false, sps = false, pps = false, sei = false, aud = false;
        int vcl = 0;
        int valid = 0;
        ulong hash = FnvOffsetBasis;
        foreach (H264NalRange range in ranges)
        {
            if (range.Length <= 0 || range.Offset < 0 ||
                range.Offset >= frame.Length || range.Length > frame.Length - range.Offset)
            {
                continue;
            }
            ReadOnlySpan<byte> nal = frame.Slice(range.Offset, range.Length);
            valid++;
            // Hashing each length before its bytes keeps boundaries distinct: ranges [AB][C] and
            // [A][BC] give different hashes. Only bytes inside ranges are hashed.
            AddInt32(ref hash, nal.Length);
            AddBytes(ref hash, nal);

            int type = nal[0] & 0x1F;
            if ((uint)type < 32)
                mask |= 1u << type;
            idr |= type == 5;
            if (type is 1 or 5)
                vcl++;
            sei |= type == 6;
            sps |= type == 7;
            pps |= type == 8;
            aud |= type == 9;
        }
        return new H264FrameSummary(hash, valid, mask, idr, sps, pps, sei, aud, annexB, vcl);
    }

    public static ulong Fingerprint64(ReadOnlySpan<byte> data)
    {
        ulong hash = FnvOffsetBasis;
        AddBytes(ref hash, data);
        return hash;
    }

    static void AddBytes(ref ulong hash, ReadOnlySpan<byte> data)
    {
        // For a length of 10, last is 3, so one 8-byte block covers indexes 0 to 7 and the tail
        // loop covers 8 and 9; any length under 8 skips the block loop entirely.
        int i = 0;
        // FNV-1a has a serial dependency, so this unrolling keeps the exact
        // same byte order while reducing loop overhead once per 8 bytes.
        for (int last = data.Length - 7; i < last; i += 8)
        {
            hash = unchecked((hash ^ data[i]) * FnvPrime);
            hash = unchecked((hash ^ data[i + 1]) * FnvPrime);
            hash = unchecked((hash ^ data[i + 2]) * FnvPrime);
            hash = unchecked((hash ^ data[i + 3]) * FnvPrime);
            hash = unchecked((hash ^ data[i + 4]) * FnvPrime);
            hash = unchecked((hash ^ data[i + 5]) * FnvPrime);
            hash = unchecked((hash ^ data[i + 6]) * FnvPrime);
            hash = unchecked((hash ^ data[i + 7]) * FnvPrime);
        }
        for (; i < data.Length; i++)
            hash = unchecked((hash ^ data[i]) * FnvPrime);
    }

    static void AddInt32(ref ulong hash, int value)
    {
        // The value is fed low byte first; for example, 300 (0x12C) adds 0x2C, 0x01, 0x00, 0x00.
        AddByte(ref hash, (byte)value);
        AddByte(ref hash, (byte)(value >> 8));
        AddByte(ref hash, (byte)(value >> 16));
        AddByte(ref hash, (byte)(value >> 24));
    }

    static void AddByte(ref ulong hash, byte value)
    {
        hash = unchecked((hash ^ value) * FnvPrime);
    }

    static bool HasAnnexBStartCode(ReadOnlySpan<byte> frame)
    {
        // Only the very start of the frame is checked, for 00 00 01 or 00 00 00 01; later start
        // codes are not examined.
        if (frame.Length < 3)
            return false;
        if (frame[0] != 0 || frame[1] != 0)
            return false;
        return frame[2] == 1 || (frame.Length >= 4 && frame[2] == 0 && frame[3] == 1);
    }
}

/// <summary>
/// Reason is "complete" whenever Reject is false; otherwise it names the first rule that failed.
/// </summary>
public readonly record struct VideoFrameAdmissionDecision(bool Reject, string Reason);

public static class VideoFrameAdmissionPolicy
{
    /// <summary>
    /// The rules are checked in a fixed order and the first failure is returned. pipeline is read
    /// only when hasPipelineDiagnostics is true.
    /// </summary>
    public static VideoFrameAdmissionDecision Evaluate(
        in H264FrameSummary summary,
        bool hasPipelineDiagnostics,
        in VideoFramePipelineDiagnostics pipeline,
        int expectedVclNalCount)
    {
        if (!summary.HasAnnexBStartCode || summary.NalCount <= 0 || summary.VclNalCount <= 0)
            return new VideoFrameAdmissionDecision(true, "malformed-annexb");
        // An IDR frame is rejected unless both SPS and PPS are present in the same frame.
        if (summary.HasIdr && (!summary.HasSps || !summary.HasPps))
            return new VideoFrameAdmissionDecision(true, "idr-missing-headers");

        if (hasPipelineDiagnostics)
        {
            if (pipeline.SecurityRejectCount > 0)
                return new VideoFrameAdmissionDecision(true, "srtp-reject");
            if (pipeline.Accepted.MissingEstimated > 0 || pipeline.Delivered.MissingEstimated > 0)
                return new VideoFrameAdmissionDecision(true, "rtp-gap");
            // An inter-frame gap rejects only non-IDR frames; an IDR frame passes this check.
            if (!summary.HasIdr && pipeline.InterFrameMissingCount > 0)
                return new VideoFrameAdmissionDecision(true, "rtp-interframe-gap");
            if (!pipeline.Accepted.MarkerValid || !pipeline.Delivered.MarkerValid)
                return new VideoFrameAdmissionDecision(true, "rtp-marker");
            if (pipeline.ReorderDroppedPackets > 0)
                return new VideoFrameAdmissionDecision(true, "rtp-reorder-drop");
        }

        // The count check applies only to non-IDR frames and only when expectedVclNalCount is
        // positive; for example, if 4 are expected and 3 are present, the reason is "vcl-count".
        if (!summary.HasIdr && expectedVclNalCount > 0 && summary.VclNalCount != expectedVclNalCount)
            return new VideoFrameAdmissionDecision(true, "vcl-count");
        return new VideoFrameAdmissionDecision(false, "complete");
    }
}
