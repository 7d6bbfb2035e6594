using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class VideoDiagnosticsTests
{
    private static readonly byte[] Sps = { 0x67, 0x42, 0x00, 0x1F };
    private static readonly byte[] Pps = { 0x68, 0xCE, 0x3C };
    private static readonly byte[] Idr = { 0x65, 0x88, 0x84, 0x21 };

    /// <summary>
    /// Each NAL gets either a 4-byte or a 3-byte start code.
    /// </summary>
    private static byte[] AnnexB(bool longStartCodes, params byte[][] nals)
        => nals.SelectMany(n => (longStartCodes ? new byte[] { 0, 0, 0, 1 } : new byte[] { 0, 0, 1 }).Concat(n)).ToArray();

    [Fact]
    public void KeyframeSummaryFindsEveryNalWhateverTheStartCode()
    {
        // Two trailing zero bytes must not be counted as another NAL.
        var frame = AnnexB(true, Sps, Pps, Idr).Concat(new byte[] { 0, 0 }).ToArray();
        var summary = H264FrameDiagnostics.Analyze(frame);
        // Only the IDR is a VCL NAL. SPS and PPS are not.
        Assert.Equal((3, 1), (summary.NalCount, summary.VclNalCount));
        Assert.True(summary.HasSps && summary.HasPps && summary.HasIdr && summary.HasAnnexBStartCode);
        // The fingerprint ignores start-code length, so both framings match.
        Assert.Equal(summary.Fingerprint, H264FrameDiagnostics.Analyze(AnnexB(false, Sps, Pps, Idr)).Fingerprint);
        // AnalyzeStructure yields the same summary with the fingerprint left at 0.
        Assert.Equal(summary with { Fingerprint = 0 }, H264FrameDiagnostics.AnalyzeStructure(frame));
        Assert.False(VideoFrameAdmissionPolicy.Evaluate(summary, false, default, 0).Reject);
    }

    [Fact]
    public void FramesBeyondTheInlineRangeBufferAreStillCounted()
    {
        // 40 non-IDR slices exceed the inline buffer, and every one must still be counted.
        var slices = Enumerable.Repeat(new byte[] { 0x41, 0x9A }, 40).ToArray();
        var summary = H264FrameDiagnostics.Analyze(AnnexB(false, slices));
        Assert.Equal((40, 40), (summary.NalCount, summary.VclNalCount));
        // 40 VCL NALs against an expected 4 is rejected as "vcl-count".
        Assert.Equal("vcl-count", VideoFrameAdmissionPolicy.Evaluate(summary, false, default, expectedVclNalCount: 4).Reason);
    }

    [Fact]
    public void MalformedOrHeaderlessFramesAreRejected()
    {
        // Without a start code no NAL is found, and the frame is rejected as malformed.
        var raw = H264FrameDiagnostics.Analyze(Idr);
        Assert.Equal((0, false), (raw.NalCount, raw.HasAnnexBStartCode));
        Assert.Equal("malformed-annexb", VideoFrameAdmissionPolicy.Evaluate(raw, false, default, 0).Reason);
        // An IDR without SPS and PPS is rejected.
        var bareIdr = H264FrameDiagnostics.Analyze(AnnexB(true, Idr));
        Assert.Equal("idr-missing-headers", VideoFrameAdmissionPolicy.Evaluate(bareIdr, false, default, 0).Reason);
    }

    [Fact]
    public void VisualSignatureTravelsAsBase64AndComparesClean()
    {
        var bgra = new byte[64 * 48 * 4];
        // A deterministic, non-uniform pattern gives the signature something to measure.
        for (int i = 0; i < bgra.Length; i++) bgra[i] = (byte)(i * 7 % 251);
        // The stride is 64 × 4 bytes per BGRA row.
        var source = VisualFrameDiagnostics.Compute(bgra, 64 * 4, 64, 48);
        Assert.True(VisualFrameSignature.TryParse(source.PayloadBase64, source.DarkPercent, source.GrayPercent, source.EdgeEnergy, out var parsed));
        Assert.Equal("good", VisualFrameDiagnostics.Compare(source, parsed).Health);
        // A 3-byte payload is refused.
        Assert.False(VisualFrameSignature.TryParse(Convert.ToBase64String(new byte[3]), 0, 0, 0, out _));
        // A percentage above 100 is refused.
        Assert.False(VisualFrameSignature.TryParse(source.PayloadBase64, 101, 0, 0, out _));
    }
}
