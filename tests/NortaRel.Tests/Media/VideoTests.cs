using NortaRel.Media.Video;

namespace NortaRel.Tests.Media;

public class VideoTests
{
    /// <summary>
    /// Both 4-byte and 3-byte start codes appear, so the scanner is tested with both lengths,
    /// including back to back.
    /// </summary>
    private static readonly byte[] Sps = [0, 0, 0, 1, 0x67, 0x42], Pps = [0, 0, 1, 0x68, 0xCE], Idr = [0, 0, 1, 0x65, 0x88],
        Slice = [0, 0, 0, 1, 0x41, 0x9A];

    private static byte[] Au(params byte[][] nals) => nals.SelectMany(n => n).ToArray();

    [Fact]
    public void AnnexBRecoveryIdrNeedsSpsPpsAndIdr()
    {
        var full = Au(Sps, Pps, Idr);
        // All three of SPS, PPS and IDR must fall inside the range for a recovery point to be
        // found.
        Assert.True(H264AnnexB.ContainsCompleteRecoveryIdr(full, 0, full.Length));

        var idrOnly = Au(Slice, Idr);
        Assert.False(H264AnnexB.ContainsCompleteRecoveryIdr(idrOnly, 0, idrOnly.Length));
        // A bare IDR still counts as a keyframe NAL even though it cannot start decoding on its
        // own.
        Assert.True(H264AnnexB.ContainsKeyframeNal(idrOnly, 0, idrOnly.Length));
        Assert.False(H264AnnexB.ContainsKeyframeNal(Slice, 0, Slice.Length));
        // The range is honoured: the IDR past its end is not seen.
        Assert.False(H264AnnexB.ContainsKeyframeNal(idrOnly, 0, Slice.Length));
    }

    [Fact]
    public void KeyframeGateHoldsDeltasUntilARecoveryIdr()
    {
        var gate = new KeyframeGate();
        gate.OnDecoderInitialized();
        var key = Au(Sps, Pps, Idr);

        // After decoder initialisation everything is held back until an access unit with SPS, PPS
        // and IDR arrives.
        Assert.False(gate.ShouldFeed(Slice, 0, Slice.Length));
        Assert.False(gate.ShouldFeed(Idr, 0, Idr.Length));   // an IDR without SPS/PPS does not unlock
        Assert.True(gate.ShouldFeed(key, 0, key.Length));
        // Two access units were held back before the unlock (the slice and the bare IDR). The
        // count is handed out once and then reads as null.
        Assert.Equal(2, gate.ConsumeUnlockedSkipCount());
        Assert.Null(gate.ConsumeUnlockedSkipCount());
        Assert.True(gate.ShouldFeed(Slice, 0, Slice.Length));

        // A flush locks the gate again, so deltas wait for the next complete recovery IDR.
        gate.OnFlushed();
        Assert.False(gate.ShouldFeed(Slice, 0, Slice.Length));
    }

    [Fact]
    public void FrameBufferPoolCountsWhatIsOutAndADecodedFrameGivesItBack()
    {
        // The pool telemetry is static, so the asserts compare deltas against this snapshot rather
        // than absolute counts.
        var before = FrameBufferPool.GetTelemetrySnapshot();
        // 64 pixels × 4 bytes × 8 rows = 2048 bytes, which matches the stride of 256 times the
        // height of 8.
        var pixels = FrameBufferPool.Rent(64 * 4 * 8);
        var frame = DecodedVideoFrame.Cpu(pixels, 256, 64, 8);
        Assert.Equal(2048, frame.CpuBufferLength);
        Assert.Equal(before.Rents + 1, FrameBufferPool.GetTelemetrySnapshot().Rents);

        frame.ReleaseCpuBuffer();
        var after = FrameBufferPool.GetTelemetrySnapshot();
        Assert.Equal(before.Returns + 1, after.Returns);
        // The peak only grows, so it must cover at least this rent.
        Assert.True(after.PeakOutstandingBytes >= pixels.Length);
    }

    [Fact]
    public void NativeFramePoolRoundsToMebibytesAndReusesReturnedBlocks()
    {
        var lease = NativeFrameBufferPool.Rent(1_500_000);
        // 1,500,000 bytes round up to the next whole mebibyte: 2 MiB = 2,097,152.
        Assert.Equal(2 * 1024 * 1024, lease.Capacity);
        Assert.Equal(0, lease.Address % 64);
        var before = NativeFrameBufferPool.GetTelemetrySnapshot();
        lease.Dispose();
        lease.Dispose();   // a second dispose returns nothing

        // Asking for exactly the returned capacity reuses that block. Returns going up by exactly
        // one shows that the double dispose was counted once.
        using var again = NativeFrameBufferPool.Rent(2 * 1024 * 1024);
        var after = NativeFrameBufferPool.GetTelemetrySnapshot();
        Assert.Equal(before.Returns + 1, after.Returns);
        Assert.Equal(before.Reuses + 1, after.Reuses);
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeFrameBufferPool.Rent(0));
    }
}
