using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class CongestionControlTests
{
    // A busy screen whose decoded image is not yet good asks for more bitrate.
    private static AdaptiveSessionSample Sample(long now, double loss, double pacerMs, double rtt) => new(
        NowMs: now, WindowSeconds: 1, SentBytes: 1_000_000, SentFrames: 60, EncodedFps: 60,
        WorkerCapacityFps: 120, MaximumFps: 60, Activity: ContentActivity.FullMotion,
        FeedbackAvailable: true, RttMs: rtt, LossFraction: loss, PacerQueueMs: pacerMs,
        AsyncRawReplacements: 0, TwccFeedbackAvailable: true, TwccLossFraction: loss,
        VisualHealthKnown: true, VisualHealthGood: false, ChangedFraction: 0.5,
        ConfirmedBitrateBps: 8_000_000, EncoderAverageQp: 40, EncoderQpSamples: 60);

    [Fact]
    public void CleanFeedbackRampsUpAndLossPullsTheTargetBackDown()
    {
        // Twenty seconds of clean feedback must raise the target and settle in Steady.
        var controller = new RealtimeNetworkController();
        int start = controller.NetworkBitrateBps;
        long now = 0;
        AdaptiveSessionDecision decision = default;
        for (int i = 0; i < 20; i++)
            decision = controller.Observe(Sample(now += 1_000, loss: 0, pacerMs: 0, rtt: 20));
        int ramped = decision.NetworkBitrateBps;
        Assert.True(ramped > start);
        Assert.Equal(RealtimeNetworkState.Steady, controller.State);
        // Three seconds of 20 % loss, a 400 ms pacer queue and a 300 ms RTT mark severe pressure.
        // They cut the target, but never below the minimum.
        for (int i = 0; i < 3; i++)
            decision = controller.Observe(Sample(now += 1_000, loss: 0.2, pacerMs: 400, rtt: 300));
        Assert.True(decision.SeverePressure);
        Assert.True(decision.NetworkBitrateBps < ramped);
        Assert.True(decision.NetworkBitrateBps >= RealtimeNetworkController.MinimumNetworkBitrateBps);
    }
}
