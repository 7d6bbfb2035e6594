using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class ViewerPolicyTests
{
    /// <summary>
    /// The defaults describe a stall: 9 s without a decode, no inbound-video age (-1), control 500
    /// ms old, stage 0, and no evidence.
    /// </summary>
    private static VideoStallDecisionSample Stall(
        long decodedAgeMs = 9_000,
        long inboundVideoAgeMs = -1,
        long controlAgeMs = 500,
        int stage = 0,
        long stageElapsedMs = 0,
        int recentReconnects = 0,
        long evidenceAgeMs = long.MaxValue,
        long routerFrames = 0) =>
        new(decodedAgeMs, inboundVideoAgeMs, controlAgeMs, -1, true, stage, stageElapsedMs,
            recentReconnects, evidenceAgeMs, HasDecodedFrames: true, RouterFramesDelta: routerFrames);

    [Fact]
    public void StallLadderRestartsTheDecoderThenEscalatesOneStageAtATime()
    {
        // Under 2.5 s without a decode nothing happens, even with fresh video.
        Assert.Equal(VideoStallAction.None, VideoStallDecisionPolicy.Evaluate(Stall(decodedAgeMs: 2_499, inboundVideoAgeMs: 100)));
        // Without inbound video, 7.999 s is still too early to act.
        Assert.Equal(VideoStallAction.None, VideoStallDecisionPolicy.Evaluate(Stall(decodedAgeMs: 7_999)));
        // Three frames reached the router, so the decoder itself is restarted.
        Assert.Equal(VideoStallAction.RestartDecoderSoftware,
            VideoStallDecisionPolicy.Evaluate(Stall(decodedAgeMs: 2_500, inboundVideoAgeMs: 100, routerFrames: 3)));
        // Packets but no frames for the decoder: a keyframe, not a decoder restart.
        Assert.Equal(VideoStallAction.RequestKeyframe,
            VideoStallDecisionPolicy.Evaluate(Stall(decodedAgeMs: 2_500, inboundVideoAgeMs: 100)));
        // Each stage waits 8 s. Before that a keyframe is requested; after it, stages 1, 2 and 3
        // escalate to safe mode, producer recovery and reconnect.
        Assert.Equal(VideoStallAction.RequestKeyframe, VideoStallDecisionPolicy.Evaluate(Stall(stage: 1, stageElapsedMs: 7_999)));
        Assert.Equal(VideoStallAction.EnterSafeMode, VideoStallDecisionPolicy.Evaluate(Stall(stage: 1, stageElapsedMs: 8_000)));
        Assert.Equal(VideoStallAction.RecoverVideoProducer, VideoStallDecisionPolicy.Evaluate(Stall(stage: 2, stageElapsedMs: 8_000)));
        Assert.Equal(VideoStallAction.Reconnect, VideoStallDecisionPolicy.Evaluate(Stall(stage: 3, stageElapsedMs: 8_000)));
    }

    [Fact]
    public void StallSkipsStepsOnlyOnDeadLossyOrRepeatedStalls()
    {
        // No video and no control for the reconnect limit: reconnect from stage 0.
        Assert.Equal(VideoStallAction.Reconnect, VideoStallDecisionPolicy.Evaluate(Stall(decodedAgeMs: 14_000, controlAgeMs: 9_000)));
        // Dead video with live control skips the keyframe step and goes to safe mode.
        Assert.Equal(VideoStallAction.EnterSafeMode, VideoStallDecisionPolicy.Evaluate(Stall(decodedAgeMs: 14_000)));
        // A recent reconnect sends even a 9 s stall straight to safe mode.
        Assert.Equal(VideoStallAction.EnterSafeMode, VideoStallDecisionPolicy.Evaluate(Stall(recentReconnects: 1)));

        // UDP RTP keeps arriving with 40 packets missing, but no frame completes.
        var lossyUdp = Stall(decodedAgeMs: 14_000, inboundVideoAgeMs: 100) with
        {
            PreferUdpTransport = true,
            MissingVideoPackets = 40,
            TransportRxRtpPackets = 900,
            TransportRxLastPacketAgeMs = 100,
            TransportRxLastFrameAgeMs = -1,
        };
        // Loss on a live UDP stream justifies a reconnect. Without the missing packets it is only
        // safe mode.
        Assert.Equal(VideoStallAction.Reconnect, VideoStallDecisionPolicy.Evaluate(lossyUdp));
        Assert.Equal(VideoStallAction.EnterSafeMode, VideoStallDecisionPolicy.Evaluate(lossyUdp with { MissingVideoPackets = 0 }));

        // Fresh RTP without a decode holds the last reconnect back until the evidence is 14 s old.
        Assert.Equal(VideoStallAction.RequestKeyframe,
            VideoStallDecisionPolicy.Evaluate(Stall(stage: 3, stageElapsedMs: 8_000, evidenceAgeMs: 13_999)));
        // The 14 000 ms boundary is inclusive.
        Assert.Equal(VideoStallAction.Reconnect,
            VideoStallDecisionPolicy.Evaluate(Stall(stage: 3, stageElapsedMs: 8_000, evidenceAgeMs: 14_000)));
    }

    [Fact]
    public void FullscreenBarRevealsAtTheTopEdgeAndHidesBelowTheBar()
    {
        // Reveal happens within 4 units of the top edge, including negative positions. NaN never
        // reveals.
        Assert.True(ViewerFullscreenBarPolicy.ShouldReveal(4));
        Assert.True(ViewerFullscreenBarPolicy.ShouldReveal(-3));
        Assert.False(ViewerFullscreenBarPolicy.ShouldReveal(4.5));
        Assert.False(ViewerFullscreenBarPolicy.ShouldReveal(double.NaN));
        // "Below" is strictly greater than the bar height. A NaN height counts any point as below.
        Assert.False(ViewerFullscreenBarPolicy.IsBelowBar(40, 40));
        Assert.True(ViewerFullscreenBarPolicy.IsBelowBar(40.5, 40));
        Assert.True(ViewerFullscreenBarPolicy.IsBelowBar(10, double.NaN));
    }

    [Fact]
    public void PixelPerfectSizingUsesPhysicalPixelsOnlyWhenTheWindowFits()
    {
        // 1920 / 1.5 + 16 = 1296 wide and 1080 / 1.5 + 70 = 790 tall, both inside 1900 × 1000.
        var fits = ViewerPixelPerfectSizingPolicy.Evaluate(1920, 1080, 1.5, 1.5, 16, 70, 320, 1900, 1000);
        Assert.True(fits.UsePixelPerfect);
        Assert.Equal(1296, fits.WindowWidthDip, 6);
        Assert.Equal(790, fits.WindowHeightDip, 6);

        // At scale 1.0, 1920 + 16 = 1936 exceeds 1900.
        Assert.Equal("too_wide", ViewerPixelPerfectSizingPolicy.Evaluate(1920, 1080, 1.0, 1.0, 16, 70, 320, 1900, 1200).Reason);
        // The 790 required exceeds the 789 available.
        Assert.Equal("too_tall", ViewerPixelPerfectSizingPolicy.Evaluate(1920, 1080, 1.5, 1.5, 16, 70, 320, 1900, 789).Reason);
        Assert.Equal("below_min_height", ViewerPixelPerfectSizingPolicy.Evaluate(640, 100, 1.0, 1.0, 16, 70, 320, 1900, 1000).Reason);
        // A zero scale is reported as invalid_input instead of being divided by.
        var invalid = ViewerPixelPerfectSizingPolicy.Evaluate(1920, 1080, 0, 1.5, 16, 70, 320, 1900, 1000);
        Assert.False(invalid.UsePixelPerfect);
        Assert.Equal("invalid_input", invalid.Reason);
    }

    [Fact]
    public void ReconnectBudgetIsRapidOnlyForAReadyPeerAndLearnsFromTheLastConnect()
    {
        // A ready peer gets 5.5 s on UDP and 9.5 s on TCP, and the route name is case-insensitive.
        Assert.Equal(5_500, ReconnectBudgetPolicy.LearnedDataChannelTimeoutMs(true, "udp", 0, hasReadyPeer: true));
        Assert.Equal(9_500, ReconnectBudgetPolicy.LearnedDataChannelTimeoutMs(true, "TCP", 0, hasReadyPeer: true));
        // A learned 6 s connect gives 12 s.
        Assert.Equal(12_000, ReconnectBudgetPolicy.LearnedDataChannelTimeoutMs(true, null, 6_000, hasReadyPeer: true));
        // A 30 s learned connect is held to KnownConnectCapMs.
        Assert.Equal(ConnectRetryPolicy.KnownConnectCapMs,
            ReconnectBudgetPolicy.LearnedDataChannelTimeoutMs(true, "udp", 30_000, hasReadyPeer: true));
        // Without a ready peer, or with the first flag false, the full 30 s applies.
        Assert.Equal(30_000, ReconnectBudgetPolicy.LearnedDataChannelTimeoutMs(true, "udp", 0, hasReadyPeer: false));
        Assert.Equal(30_000, ReconnectBudgetPolicy.LearnedDataChannelTimeoutMs(false, "udp", 6_000, hasReadyPeer: true));
    }
}
