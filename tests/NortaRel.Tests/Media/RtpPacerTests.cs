using System.Diagnostics;
using System.Net.Sockets;
using NortaRel.Media.Rtp;

namespace NortaRel.Tests.Media;

public class RtpPacerTests
{
    /// <summary>
    /// One frame: consecutive sequence numbers, a shared timestamp, the start flag on the first
    /// packet and the marker on the last.
    /// </summary>
    private static PacedPacket[] Frame(uint ts, ushort firstSeq, int count, int bytes) =>
        Enumerable.Range(0, count).Select(i => new PacedPacket
        {
            Payload = new byte[bytes],
            Timestamp = ts,
            SeqNum = (ushort)(firstSeq + i),
            IsFrameStart = i == 0,
            MarkerBit = i == count - 1 ? 1 : 0,
        }).ToArray();

    [Fact]
    public void ReleasesPriorityFirstThenFramePacketsAsTheBudgetAllows()
    {
        var sent = new List<ushort>();
        // 800 kbps pays 100 bytes per ms; each drain 5 ms apart adds 500 bytes.
        using var pacer = new RtpPacer(800, p => sent.Add(p.SeqNum));
        // 3 × 1000 frame bytes plus the 100-byte retransmission gives 3100 queued.
        Assert.True(pacer.TryEnqueueFrame(Frame(1000, 10, 3, 1000), 3, isKeyframe: false));
        Assert.True(pacer.Enqueue(new PacedPacket { Payload = new byte[100], SeqNum = 99, IsRetransmission = true }));
        Assert.Equal(3100, pacer.QueuedBytes);
        // ms5 is 5 ms of ticks.
        long t0 = Stopwatch.GetTimestamp(), ms5 = Stopwatch.Frequency / 200;

        pacer.DrainAtTicksForTest(t0 + ms5);
        Assert.Equal(new ushort[] { 99, 10 }, sent);   // 500 - 100 - 1000: a 600-byte debt

        pacer.DrainAtTicksForTest(t0 + 2 * ms5);       // the debt is paid first
        Assert.Equal(new ushort[] { 99, 10 }, sent);

        // The debt goes from -600 to -100 to +400, and that budget lets packet 11 go.
        pacer.DrainAtTicksForTest(t0 + 3 * ms5);
        Assert.Equal(new ushort[] { 99, 10, 11 }, sent);
        Assert.Equal(1000, pacer.QueuedBytes);
        Assert.Equal(1, pacer.QueueCount);
    }

    [Theory]
    [InlineData("marker")]
    [InlineData("seq")]
    [InlineData("timestamp")]
    [InlineData("rtx")]
    public void RejectsMalformedFramesWhole(string fault)
    {
        using var pacer = new RtpPacer(800, _ => { });
        var f = Frame(1000, 10, 3, 100);
        // Each case spoils one packet. The whole frame must be refused and nothing queued.
        var expected = fault switch
        {
            "marker" => Spoil(ref f[2], f[2] with { MarkerBit = 0 }, RtpFrameEnqueueRejectReason.MissingFrameBoundary),
            "seq" => Spoil(ref f[1], f[1] with { SeqNum = 50 }, RtpFrameEnqueueRejectReason.SequenceMismatch),
            "timestamp" => Spoil(ref f[1], f[1] with { Timestamp = 7 }, RtpFrameEnqueueRejectReason.TimestampMismatch),
            _ => Spoil(ref f[1], f[1] with { IsRetransmission = true }, RtpFrameEnqueueRejectReason.RetransmissionPacket),
        };
        Assert.False(pacer.TryEnqueueFrame(f, 3, false, false, out var reason));
        Assert.Equal(expected, reason);
        Assert.Equal(0, pacer.QueueCount);
    }

    /// <summary>
    /// Replaces the packet and returns the reason the spoiled frame should get.
    /// </summary>
    private static RtpFrameEnqueueRejectReason Spoil(ref PacedPacket slot, PacedPacket spoiled, RtpFrameEnqueueRejectReason reason)
    {
        slot = spoiled;
        return reason;
    }

    [Fact]
    public void RejectsAFrameThatDoesNotFitTheNormalQueue()
    {
        using var pacer = new RtpPacer(800, _ => { });
        // 380 packets fit, but 5 more exceed the normal queue.
        Assert.True(pacer.TryEnqueueFrame(Frame(1, 0, 380, 10), 380, false));
        Assert.False(pacer.TryEnqueueFrame(Frame(2, 380, 5, 10), 5, false, false, out var reason));
        Assert.Equal(RtpFrameEnqueueRejectReason.Capacity, reason);
        Assert.Equal(380, pacer.QueueCount);
    }

    [Fact]
    public void AFailedSendAbandonsTheQueuedFramesAndReportsThem()
    {
        (uint Ts, int Packets)? failed = null;
        // Every send throws HostUnreachable. Both frames are dropped, and the report carries
        // timestamp 1000 and all 5 packets.
        using var pacer = new RtpPacer(8000, _ => throw new SocketException((int)SocketError.HostUnreachable),
            frameSendFailed: (ts, _, packets) => failed = (ts, packets));
        pacer.TryEnqueueFrame(Frame(1000, 10, 3, 100), 3, false);
        pacer.TryEnqueueFrame(Frame(2000, 13, 2, 100), 2, false);

        pacer.DrainForTest(5);

        Assert.Equal((1000u, 5), failed);
        Assert.Equal(0, pacer.QueueCount);
        Assert.Equal(0, pacer.QueuedBytes);
        // The failure is counted once, not once per packet.
        Assert.Equal(1, pacer.TotalSendErrors);
    }

    [Fact]
    public void APendingIoSendCountsAsSent()
    {
        // IOPending counts as sent and pending, not as an error.
        using var pacer = new RtpPacer(8000, _ => throw new SocketException((int)SocketError.IOPending));
        pacer.TryEnqueueFrame(Frame(1000, 10, 2, 100), 2, false);

        pacer.DrainForTest(5);

        Assert.Equal(2, pacer.TotalSent);
        Assert.Equal(2, pacer.TotalSendPending);
        Assert.Equal(0, pacer.TotalSendErrors);
    }

    [Fact]
    public void AStuckFrameIsPurgedAndReported()
    {
        (uint Ts, int Packets)? failed = null;
        using var pacer = new RtpPacer(800, _ => { }, frameSendFailed: (ts, _, packets) => failed = (ts, packets));
        pacer.TryEnqueueFrame(Frame(1000, 10, 3, 100), 3, false);
        // A frame 5 s old is purged and reported with its 3 packets.
        pacer.BackdateNormalQueueForTest(5000);

        pacer.DrainForTest(0);

        Assert.Equal((1000u, 3), failed);
        Assert.Equal(0, pacer.QueueCount);
    }

    [Fact]
    public void AFullPriorityQueueRejectsAndCounts()
    {
        using var pacer = new RtpPacer(800, _ => { });
        // The priority queue takes 96 packets. The 97th is refused and counted.
        for (var i = 0; i < 96; i++)
            Assert.True(pacer.Enqueue(new PacedPacket { Payload = new byte[10], SeqNum = (ushort)i }));
        Assert.False(pacer.Enqueue(new PacedPacket { Payload = new byte[10], SeqNum = 96 }));
        Assert.Equal(1, pacer.DroppedPriorityFull);
    }
}
