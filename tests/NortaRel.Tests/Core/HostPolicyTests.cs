using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class HostPolicyTests
{
    [Fact]
    public void KeyframeRequestsAreCoalescedUntilTheRetryTimeThenRetried()
    {
        var policy = new AdaptiveKeyframeRecoveryPolicy();
        // The first request is accepted as attempt 1. A request while the keyframe is still
        // pending is coalesced.
        var fresh = policy.TryAcceptRequest(1_000, false, 2_000_000, 60);
        Assert.True(fresh.Accepted);
        Assert.Equal(1, fresh.Attempt);
        Assert.Equal("keyframe_pending", policy.TryAcceptRequest(1_010, true, 2_000_000, 60).Reason);

        // 60,000 bytes at 2 Mbps (240 ms) with a 60 ms RTT: retry after 600 ms.
        policy.OnIdrQueued(9_000, 60_000, 1_100, 2_000_000, 60);
        Assert.Equal(600, policy.CurrentRetryMs);
        // The IDR was queued at 1,100, so the retry opens at 1,700, and at 1,500 there are 200 ms
        // left.
        var early = policy.TryAcceptRequest(1_500, false, 2_000_000, 60);
        Assert.False(early.Accepted);
        Assert.Equal(200, early.RemainingMs);

        // Exactly at the retry time the request is accepted as the next attempt.
        var retry = policy.TryAcceptRequest(1_700, false, 2_000_000, 60);
        Assert.True(retry.Accepted);
        Assert.Equal(2, retry.Attempt);
        // The retry restarts the clock, so the next request is coalesced again.
        Assert.False(policy.TryAcceptRequest(1_710, false, 2_000_000, 60).Accepted);
    }

    [Fact]
    public void RetryTimeStaysWithinItsBounds()
    {
        var policy = new AdaptiveKeyframeRecoveryPolicy();
        // A tiny IDR on a fast link clamps to the minimum. A 2 MB IDR at 1 Mbps with a NaN RTT
        // clamps to the maximum.
        policy.OnIdrQueued(1, 1_000, 0, 10_000_000, 5);
        Assert.Equal(AdaptiveKeyframeRecoveryPolicy.MinimumRetryMs, policy.CurrentRetryMs);
        policy.OnIdrQueued(2, 2_000_000, 0, 1_000_000, double.NaN);
        Assert.Equal(AdaptiveKeyframeRecoveryPolicy.MaximumRetryMs, policy.CurrentRetryMs);
    }

    [Fact]
    public void PostIdrHoldEndsOnlyAfterTheMatchingConfirmationAndADrain()
    {
        var policy = new AdaptiveKeyframeRecoveryPolicy();
        // With no IDR queued, a decode report confirms nothing.
        Assert.False(policy.OnIdrDecoded(0));
        policy.OnIdrQueued(9_000, 40_000, 0, 2_000_000, 40);
        // Capture pauses after a queued IDR, unless a keyframe is pending.
        Assert.True(policy.ShouldSuppressCapture(keyframePending: false));
        Assert.False(policy.ShouldSuppressCapture(keyframePending: true));
        // The hold cannot end before its IDR is confirmed.
        Assert.False(policy.TryReleasePostIdrHold(true, true));

        // Only the queued IDR's id, 9,000, confirms the hold, and 8,000 does not.
        Assert.False(policy.OnIdrDecoded(8_000));
        Assert.True(policy.OnIdrDecoded(9_000));
        Assert.False(policy.TryReleasePostIdrHold(false, false));
        Assert.True(policy.ShouldSuppressCapture(false));
        // No congestion window and empty local queues count as drained.
        Assert.True(policy.TryReleasePostIdrHold(false, true));
        Assert.False(policy.PostIdrHoldActive);
        Assert.False(policy.ShouldSuppressCapture(false));
    }

    [Fact]
    public void DxgiUpgradeRetryDoublesFromFiveToThirtySeconds()
    {
        // The delay is 5 s at 0 and 20 s at 2, capped at 30 s. Even int.MaxValue stays at the cap.
        Assert.Equal(5_000, DxgiUpgradeRetryPolicy.DelayMs(0));
        Assert.Equal(20_000, DxgiUpgradeRetryPolicy.DelayMs(2));
        Assert.Equal(30_000, DxgiUpgradeRetryPolicy.DelayMs(3));
        Assert.Equal(30_000, DxgiUpgradeRetryPolicy.DelayMs(int.MaxValue));
    }

    [Fact]
    public void ViewerReconnectsOnlyWhenProducerRecoveryCannotHelp()
    {
        Assert.False(VideoProducerRecoveryPolicy.ShouldReconnect(true, false, -1, -1, 8_000));
        Assert.True(VideoProducerRecoveryPolicy.ShouldReconnect(false, false, 100, 100, 8_000));
        // RTP still flowing: decoder-local, no reconnect.
        Assert.False(VideoProducerRecoveryPolicy.ShouldReconnect(false, true, 8_000, -1, 8_000));
        // No RTP yet but control alive: the producer gets its recovery window.
        Assert.False(VideoProducerRecoveryPolicy.ShouldReconnect(false, true, -1, 500, 8_000));
        // RTP and control both silent past 8,000 lead to a reconnect. RTP silent past the 25,000
        // window also reconnects, even with control alive.
        Assert.True(VideoProducerRecoveryPolicy.ShouldReconnect(false, true, -1, 9_000, 8_000));
        Assert.True(VideoProducerRecoveryPolicy.ShouldReconnect(false, true, 26_000, 500, 25_000));
    }

    [Fact]
    public void HostReinitializesCaptureOnlyWhenItStoppedSending()
    {
        // Capture is reinitialized once sending has stalled long enough (6,500 but not 1,000). A
        // value of -1 counts as stalled unless the viewer has paused video.
        Assert.False(VideoProducerRecoveryPolicy.ShouldReinitialize(1_000, viewerVideoPaused: false));
        Assert.True(VideoProducerRecoveryPolicy.ShouldReinitialize(6_500, viewerVideoPaused: false));
        Assert.True(VideoProducerRecoveryPolicy.ShouldReinitialize(-1, viewerVideoPaused: false));
        Assert.False(VideoProducerRecoveryPolicy.ShouldReinitialize(-1, viewerVideoPaused: true));
    }

    [Fact]
    public void FrameIntegrityVerdictNamesTheFirstFailingStage()
    {
        var host = new VideoFrameSenderDiagnostics(1, 0xABCDEF, 5_000, 3, 5, 5, 10, 14, false);
        static VideoFramePipelineDiagnostics Viewer(int accepted, int delivered, int rejects = 0) => new(
            new VideoFrameTransportDiagnostics(1, 10, 14, accepted, 0, 0, 0, 1, 0),
            new VideoFrameTransportDiagnostics(1, 10, 14, delivered, 0, 0, 0, 1, 0),
            rejects, 0);

        // Each case breaks one stage, and the first failing stage names the verdict.
        Assert.Equal("host_frame_unknown", VideoFrameIntegrityClassifier.Classify(false, default, 0, Viewer(5, 5)));
        Assert.Equal("host_send_incomplete", VideoFrameIntegrityClassifier.Classify(true, host with { QueuedPackets = 4 }, 0xABCDEF, Viewer(4, 4)));
        Assert.Equal("viewer_security_rejected", VideoFrameIntegrityClassifier.Classify(true, host, 0, Viewer(4, 4, rejects: 1)));
        Assert.Equal("network_packet_loss", VideoFrameIntegrityClassifier.Classify(true, host, 0, Viewer(4, 4)));
        Assert.Equal("viewer_reorder_dropped", VideoFrameIntegrityClassifier.Classify(true, host, 0, Viewer(5, 4)));
        Assert.Equal("payload_mismatch", VideoFrameIntegrityClassifier.Classify(true, host, 0x1234, Viewer(5, 5)));
        Assert.Equal("intact", VideoFrameIntegrityClassifier.Classify(true, host, 0xABCDEF, Viewer(5, 5)));
    }
}
