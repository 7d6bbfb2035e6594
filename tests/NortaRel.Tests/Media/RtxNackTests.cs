using NortaRel.Media.Rtp;

namespace NortaRel.Tests.Media;

public class RtxNackTests
{
    [Fact]
    public void RtxBufferHandsBackACopyOfTheSentPacket()
    {
        var rtx = new RtxBuffer(new RtpPayloadPool());
        var payload = new byte[] { 1, 2, 3, 4 };
        rtx.AddSentPacket(500, 9000, 1, 96, payload);
        payload[0] = 0xFF;   // the sender may reuse its buffer

        byte[]? resent = null;
        // The callback receives the bytes as they were added, unaffected by the later overwrite.
        Assert.True(rtx.TryUseForRetransmit(500, (copy, ts, marker, pt) =>
        {
            resent = copy[..4];
            Assert.Equal((9000u, 1, 96), (ts, marker, pt));
        }));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, resent);
    }

    [Fact]
    public void RtxBufferDoesNotAnswerForASeqWhoseSlotWasReused()
    {
        var rtx = new RtxBuffer(new RtpPayloadPool());
        rtx.AddSentPacket(100, 1, 0, 96, new byte[10]);
        // Seq 8292 reuses seq 100's slot. The stored seq is checked, so 100 is a miss counted in
        // TotalNotFound.
        rtx.AddSentPacket(100 + 8192, 2, 0, 96, new byte[10]);

        Assert.False(rtx.TryGetForRetransmit(100, out _, out _, out _, out _));
        Assert.True(rtx.TryGetForRetransmit(100 + 8192, out _, out var ts, out _, out _));
        Assert.Equal(2u, ts);
        Assert.Equal(1, rtx.TotalNotFound);
    }

    [Fact]
    public void NackSenderAsksForTheGapAndCountsLateArrivals()
    {
        var nack = new NackSender();
        Assert.Null(nack.OnPacketReceived(10));
        // 13 after 10 leaves 11 and 12 missing.
        Assert.Equal(new ushort[] { 11, 12 }, nack.OnPacketReceived(13));

        Assert.Null(nack.OnPacketReceived(11));   // recovered; the next NACK waits 30 ms anyway
        Assert.Equal(1, nack.MissingCount);
        Assert.Equal(1, nack.TotalRecovered);
        // A packet older than the highest that was never missing is ignored.
        Assert.Null(nack.OnPacketReceived(9));    // old packet
    }

    [Fact]
    public void NackSenderFollowsTheWrapAndIgnoresHugeGaps()
    {
        var nack = new NackSender();
        nack.OnPacketReceived(65534);
        // 65534 to 1 leaves 65535 and 0 missing across the wrap, listed as 0, 65535.
        Assert.Equal(new ushort[] { 0, 65535 }, nack.OnPacketReceived(1));

        var reset = new NackSender();
        reset.OnPacketReceived(10);
        Assert.Null(reset.OnPacketReceived(300));   // more than 100 lost: no NACK storm
        Assert.Equal(0, reset.MissingCount);
    }
}
