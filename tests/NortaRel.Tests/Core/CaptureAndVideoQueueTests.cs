using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class CaptureAndVideoQueueTests
{
    [Fact]
    public void CaptureReinitBacksOffAfterThreeFailuresUpToTheCap()
    {
        // The first three failures retry at once. From the fourth, the wait grows from 5 s to 20 s
        // at the sixth.
        Assert.Equal(0, CaptureReinitBackoffPolicy.BackoffMsFor(3));
        Assert.Equal(5_000, CaptureReinitBackoffPolicy.BackoffMsFor(4));
        Assert.Equal(20_000, CaptureReinitBackoffPolicy.BackoffMsFor(6));
        // A very large failure count stays at the cap.
        Assert.Equal(CaptureReinitBackoffPolicy.MaxBackoffMs, CaptureReinitBackoffPolicy.BackoffMsFor(50));
        // A failure at 1,000 with a 5 s wait allows the next attempt at 6,000 exactly, but not at
        // 5,999.
        Assert.False(CaptureReinitBackoffPolicy.ShouldAttempt(4, lastFailureTickMs: 1_000, nowTickMs: 5_999));
        Assert.True(CaptureReinitBackoffPolicy.ShouldAttempt(4, lastFailureTickMs: 1_000, nowTickMs: 6_000));
    }

    [Fact]
    public void CaptureRecoveryEscalatesToBackendSwitchAndClosesAfterSustainedFrames()
    {
        // The first attempt retries the same backend, and the second switches backend.
        Assert.Equal(CaptureRecoveryAction.RecoverCurrentBackend, CaptureRecoveryEscalationPolicy.ActionForAttempt(1));
        Assert.Equal(CaptureRecoveryAction.ForceBackendSwitch, CaptureRecoveryEscalationPolicy.ActionForAttempt(2));

        var tracker = new CaptureRecoveryStabilityTracker();
        // The first healthy sample starts the clock. The tracker reports stable only after 3,000
        // ms of healthy capture (1,000 to 4,000).
        Assert.False(tracker.ObserveHealthyCapture(1_000));
        Assert.False(tracker.ObserveHealthyCapture(3_999));
        Assert.True(tracker.ObserveHealthyCapture(4_000));
        // Reset drops the start time, so 4,100 opens a new window.
        tracker.Reset();
        Assert.False(tracker.ObserveHealthyCapture(4_100));
    }

    [Fact]
    public void QueueAdmissionAdmitsHoldsAndReanchors()
    {
        var empty = VideoQueueControllerPolicy.EvaluateAdmission(0, 0, 20_000, 8_000_000, keyframePending: false);
        Assert.True(empty.Admit);
        // A backlog far past the given limits asks to reanchor and admits nothing.
        var backlog = VideoQueueControllerPolicy.EvaluateAdmission(150, 400_000, 20_000, 8_000_000, keyframePending: false);
        Assert.True(backlog.Reanchor);
        Assert.False(backlog.Admit);
        var keyframeWaits = VideoQueueControllerPolicy.EvaluateAdmission(10, 5_000, 20_000, 8_000_000, keyframePending: true);
        Assert.Equal("queue-keyframe-wait", keyframeWaits.Reason);
        // NaN input is reported as invalid instead of being compared.
        var invalid = VideoQueueControllerPolicy.EvaluateAdmission(double.NaN, 0, 20_000, 8_000_000, keyframePending: false);
        Assert.Equal("queue-invalid", invalid.Reason);
    }

    [Fact]
    public void FullDecodeQueueIsOnlyRelievedAtACompleteIdr()
    {
        Assert.True(DecodeQueueAdmissionPolicy.OnArrival(3, false, false).EnqueueArriving);
        // At 12 pending, an arriving IDR still goes in, but only with a decoder flush.
        var arrivingIdr = DecodeQueueAdmissionPolicy.OnArrival(12, false, true);
        Assert.True(arrivingIdr.EnqueueArriving && arrivingIdr.RequiresDecoderFlush && !arrivingIdr.RequiresKeyframeRequest);
        var queuedIdr = DecodeQueueAdmissionPolicy.OnArrival(12, true, false);
        Assert.True(queuedIdr.KeepQueuedIdr && !queuedIdr.EnqueueArriving);
        // With no IDR queued or arriving, a full queue drops the frame and asks for a keyframe.
        var none = DecodeQueueAdmissionPolicy.OnArrival(12, false, false);
        Assert.True(none.RequiresKeyframeRequest && !none.EnqueueArriving);
        // Over TCP a 4 ms decode average allows 24 pending frames. With no decode time measured
        // yet, the limit is 12.
        Assert.Equal(24, DecodeQueueAdmissionPolicy.MaximumPendingFramesForTransport(isTcp: true, decodeEmaMs: 4));
        Assert.Equal(12, DecodeQueueAdmissionPolicy.MaximumPendingFramesForTransport(isTcp: true, decodeEmaMs: 0));
    }

    [Fact]
    public void HostStallAsksOneRecoveryFrameThenEndsTheSession()
    {
        var policy = new HostMediaProgressPolicy();
        HostMediaProgressAction At(long now, long frames, bool loopExited = false)
            => policy.Observe(new HostMediaProgressSample(now, now, true, false, loopExited, frames));
        // The frame count stays at 10 from 1,000 on. One recovery frame is asked at 7,500, nothing
        // more at 10,000, and the session ends at 23,000.
        Assert.Equal(HostMediaProgressAction.None, At(1_000, 10));
        Assert.Equal(HostMediaProgressAction.RequestRecoveryFrame, At(7_500, 10));
        Assert.Equal(HostMediaProgressAction.None, At(10_000, 10));
        Assert.Equal(HostMediaProgressAction.DisconnectForFreshSession, At(23_000, 10));
        // A moving frame count clears the stall, but an exited loop ends the session at once.
        Assert.Equal(HostMediaProgressAction.None, At(24_000, 11));
        Assert.Equal(HostMediaProgressAction.DisconnectForFreshSession, At(24_100, 11, loopExited: true));
    }

    [Fact]
    public void KeyframeRequestsMoveFromRtcpToTheControlChannel()
    {
        // Up to three RTCP PLIs are sent, and none once the control channel has been asked.
        Assert.True(KeyframeEscalationPolicy.ShouldSendRtcpPli(3, alreadyAskedControl: false));
        Assert.False(KeyframeEscalationPolicy.ShouldSendRtcpPli(4, alreadyAskedControl: false));
        Assert.False(KeyframeEscalationPolicy.ShouldSendRtcpPli(0, alreadyAskedControl: true));
        // With -1 as the last argument, the control channel is used from a count of 1. A value of
        // 1,000 there, or a closed channel, blocks it.
        Assert.False(KeyframeEscalationPolicy.ShouldUseControlChannel(0, true, -1));
        Assert.True(KeyframeEscalationPolicy.ShouldUseControlChannel(1, true, -1));
        Assert.False(KeyframeEscalationPolicy.ShouldUseControlChannel(1, true, 1_000));
        Assert.False(KeyframeEscalationPolicy.ShouldUseControlChannel(1, controlChannelOpen: false, -1));
    }

    [Fact]
    public void SessionFallbackRestoresEarlyOnlyOnACleanProbe()
    {
        var clean = new SessionFallbackRecoveryEvidence(true, 30, 30, true, 0);
        // At 5,000 ms a restore needs clean probe evidence. A decode queue of 5 spoils that
        // evidence.
        Assert.True(SessionVideoFallbackRestorePolicy.ShouldRestore(true, false, 5_000, 100, 100, clean));
        Assert.False(SessionVideoFallbackRestorePolicy.ShouldRestore(true, false, 5_000, 100, 100));
        Assert.False(SessionVideoFallbackRestorePolicy.ShouldRestore(true, false, 5_000, 100, 100, clean with { DecodeQueueDepth = 5 }));
        // At 30,000 ms no probe is needed, but -1 still blocks the restore.
        Assert.True(SessionVideoFallbackRestorePolicy.ShouldRestore(true, false, 30_000, 5_000, 5_000));
        Assert.False(SessionVideoFallbackRestorePolicy.ShouldRestore(true, false, 30_000, -1, 100));
    }
}
