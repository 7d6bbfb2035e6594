using NortaRel.Network.Congestion;
using SIPSorcery.Net;

namespace NortaRel.Tests.Network;

public class TwccTests
{
    [Fact]
    public void GeneratorReportsArrivalsGapsAndDeltasSinceTheLastFeedback()
    {
        var generator = new TwccFeedbackGenerator(publisherSsrc: 1, senderSsrc: 2);
        generator.OnPacketReceived(65534, 6400);
        generator.OnPacketReceived(65535, 6401);
        generator.OnPacketReceived(1, 6500);       // 0 lost; wraps past 65535

        var feedback = generator.GenerateFeedbackIfDue(6500)!;

        // ReferenceTime counts 64 ms units: 6400 / 64 = 100. Feedback comes from the publisher
        // SSRC and names the sender SSRC as the media source.
        Assert.Equal((1u, 2u, (ushort)65534, 100), (feedback.SenderSSRC, feedback.MediaSSRC, feedback.BaseSequenceNumber, feedback.ReferenceTime));
        // Deltas count 250 µs units. 6401 − 6400 = 1 ms gives 4. 6500 − 6401 = 99 ms gives 396,
        // too big for a small delta. Sequence 0, between 65535 and 1, is reported lost.
        Assert.Equal(
            new[] { (TWCCPacketStatusType.ReceivedSmallDelta, 0), (TWCCPacketStatusType.ReceivedSmallDelta, 4),
                    (TWCCPacketStatusType.NotReceived, 0), (TWCCPacketStatusType.ReceivedLargeDelta, 396) },
            feedback.PacketStatuses.Select(s => (s.Status, s.Delta)));

        // Nothing new, and the next one waits for the feedback interval.
        Assert.Null(generator.GenerateFeedbackIfDue(6700));
        generator.OnPacketReceived(2, 6550);
        // 50 ms after the last feedback at 6500 is too soon. At 6600, 100 ms later, it is due and
        // starts at the new packet.
        Assert.Null(generator.GenerateFeedbackIfDue(6550));
        Assert.Equal((ushort)2, generator.GenerateFeedbackIfDue(6600)!.BaseSequenceNumber);
    }

    [Fact]
    public void ProcessorTurnsFeedbackIntoLossAckedBytesAndQueueDelay()
    {
        var generator = new TwccFeedbackGenerator(1, 2);
        var processor = new TwccFeedbackProcessor();
        for (ushort seq = 0; seq < 10; seq++)
        {
            processor.OnPacketSent(seq, 1000 + seq * 10, 1000);
            // Packets 3 and 7 are lost; from packet 5 on each waits 2 ms longer in a queue.
            if (seq is not (3 or 7))
                generator.OnPacketReceived(seq, 5000 + seq * 10 + Math.Max(0, seq - 4) * 2);
        }
        // At 1100 no packet is a second old, so all ten 1000-byte packets, 10,000 bytes, stay in
        // flight.
        Assert.Equal(10_000, processor.ExpireStalePackets(1100));

        var result = processor.ProcessFeedback(generator.GenerateFeedbackIfDue(6000)!);

        // 8 of 10 arrived: loss 0.2 and 8 × 1000 acknowledged bytes. The feedback reports every
        // packet, so nothing stays in flight.
        Assert.Equal((8, 2, 0.2, 8000L, 0L), (result.ReceivedCount, result.LostCount, result.LossFraction, result.AcknowledgedBytes, result.BytesInFlight));
        // Packet 9 waits (9 − 4) × 2 = 10 ms longer than the first packets.
        Assert.Equal(10, result.OneWayQueueDelayMs, 3);
        Assert.True(result.ConfirmedBitrateBps > 0);
        Assert.True(result.DelayVariationMs > 0);
    }

    [Fact]
    public void CongestionWindowHoldsPacketsUntilFeedbackOrExpiry()
    {
        var processor = new TwccFeedbackProcessor();
        Assert.True(processor.CanSendWithinWindow(0, 1500, 1200));   // an empty pipe admits one packet
        processor.OnPacketSent(0, 0, 1200);

        // 1200 bytes are in flight, and another 1200 would pass the 1500-byte window.
        Assert.False(processor.CanSendWithinWindow(10, 1500, 1200));
        Assert.True(processor.CanSendWithinWindow(10, 0, 1200));     // no window set
        Assert.True(processor.CanSendWithinWindow(1000, 1500, 1200)); // unreported for a second: expired
        Assert.Equal(0, processor.ExpireStalePackets(1000));
    }
}
