/*
 * Handles transport recovery and teardown for the host session. The RTCP and TWCC callbacks write
 * the shared volatile fields (confirmed bitrate, selected and smoothed RTT, loss), and
 * RecoveryDeliveryBitrateBps and RecoveryRttMs read them back to size adaptive keyframe recovery.
 * OnKeyframeRequested uses those estimates to accept or coalesce viewer keyframe requests, either
 * calling capture directly or setting _adaptiveRetryPreparationRequested and signalling
 * _inputSignal. Every event handler returns early once Dispose has set _disposed. Dispose is the
 * one-way shutdown path: it emits the final telemetry, cancels work, unsubscribes events and
 * releases capture, audio, chat and timers.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows;
using NortaRel.Core;
using NortaRel.Media.Audio;
using NortaRel.Media.Video;
using NortaRel.Network.Congestion;
using NortaRel.Network.Signaling;
using NortaRel.Views;

namespace NortaRel.Services;

internal sealed partial class HostSession : IDisposable
{
    /// <summary>
    /// Static, so the path is resolved once and shared by every HostSession instance.
    /// </summary>
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    /// <summary>
    /// LocalTransportDrained means bytes in flight plus pacer-queued bytes fit within
    /// max(3600, window/4) and pacer delay is at most 35 ms. Negative counters are clamped to zero
    /// first.
    /// </summary>
    private (bool LocalTransportDrained, double PacerMs, long PacerQueuedBytes, long InflightBytes, long CongestionWindowBytes, double WindowFillRatio) GetPostIdrTransportDrainSnapshot()
    {
        // The delay is used as reported and is not clamped, unlike the three byte counters below.
        double queueDelayMs = _peer.VideoPacerQueueDelayMs;
        long queuedBytes = Math.Max(0L, _peer.VideoPacerQueuedBytes);
        long bytesInFlight = Math.Max(0L, _peer.VideoBytesInFlight);
        long congestionWindow = Math.Max(0L, _peer.VideoCongestionWindowBytes);
        long outstanding = bytesInFlight + queuedBytes;
        // Worked example: a window of 20000 gives max(3600, 5000) = 5000, a window of 8000 gives
        // max(3600, 2000) = 3600, and an unknown window of 0 falls back to 3600.
        long drainThreshold = congestionWindow > 0 ? Math.Max(3600L, congestionWindow / 4) : 3600L;
        // With a known window the fill is outstanding/window, so 3000 bytes outstanding against
        // 12000 gives 0.25. With no window it reports 1 if anything is outstanding and 0
        // otherwise, which avoids a division by zero.
        double windowFill = congestionWindow > 0 ? (double)outstanding / Math.Max(1L, congestionWindow) : outstanding != 0 ? 1 : 0;
        return (outstanding <= drainThreshold && queueDelayMs <= 35.0, queueDelayMs, queuedBytes, bytesInFlight, congestionWindow, windowFill);
    }

    /// <summary>
    /// Caps the pacer target at the TWCC-confirmed rate, but only when that rate is finite and
    /// positive. The result is floored at 200000 bps either way. For a target of 3000000, a
    /// confirmed rate of 1250400.6 gives 1250401 and a confirmed rate of 150000 gives 200000. A NaN
    /// or zero confirmed rate leaves max(200000, target).
    /// </summary>
    private int RecoveryDeliveryBitrateBps(int pacingTargetBps)
    {
        double confirmed = Volatile.Read(ref _latestTwccConfirmedBitrateBps);
        if (double.IsFinite(confirmed) && confirmed > 0)
            return Math.Max(200000, (int)Math.Round(Math.Min((double)pacingTargetBps, confirmed)));
        return Math.Max(200000, pacingTargetBps);
    }

    /// <summary>
    /// Falls back in order: the smoothed RTT from OnRtcpReport, then the latest selected RTT, then
    /// a fixed 80 ms. Non-finite or non-positive values are skipped at each step.
    /// </summary>
    private double RecoveryRttMs()
    {
        double smoothed = Volatile.Read(ref _smoothedRecoveryRttMs);
        if (double.IsFinite(smoothed) && smoothed > 0) return smoothed;
        double latest = Volatile.Read(ref _latestNetworkRttMs);
        if (!double.IsFinite(latest) || !(latest > 0)) return 80.0;
        return latest;
    }

    /// <summary>
    /// If capture cannot prepare the recovery keyframe now, the retry flag is set instead. While
    /// that flag is set, OnKeyframeRequested treats recovery as active and coalesces new requests.
    /// </summary>
    private bool TryPrepareAdaptiveRetryKeyframe()
    {
        if (_capture.PrepareTransportRecoveryKeyframe("adaptive_idr_retry")) return true;
        Interlocked.Exchange(ref _adaptiveRetryPreparationRequested, 1);
        return false;
    }

    /// <summary>
    /// Handler for the peer's KeyframeRequested event; it is detached in Dispose. Exceptions are
    /// logged rather than propagated to the raiser.
    /// </summary>
    private void OnKeyframeRequested()
    {
        if (_disposed != 0) return;
        try
        {
            long nowTicks = Environment.TickCount64;
            // If backpressure recovery, a pending adaptive retry or a pending capture recovery
            // keyframe is already in progress, the request is only counted and logged as
            // coalesced.
            if (_backpressureKeyframeRecovery.Required || Volatile.Read(ref _adaptiveRetryPreparationRequested) != 0 || _capture.RecoveryKeyframePending)
            {
                long coalesced = Interlocked.Increment(ref _pliCoalescedByTransportRecovery);
                _qualityTelemetry.Event(
                    "pli_coalesced",
                    $"reason=transport-recovery-active count={coalesced} " +
                    $"pending={(_capture.RecoveryKeyframePending ? 1 : 0)} " +
                    $"request_outstanding={(_backpressureKeyframeRecovery.RequestOutstanding ? 1 : 0)}");
                return;
            }
            int pacerTarget;
            // The pacer bitrate is read under _mediaTargetLock, the same lock that guards
            // _currentPacerBitrate.
            lock (_mediaTargetLock) { pacerTarget = _currentPacerBitrate; }
            int deliveryBitrate = RecoveryDeliveryBitrateBps(pacerTarget);
            double rttMs = RecoveryRttMs();
            AdaptiveKeyframeRequestDecision decision;
            uint awaitingTimestamp;
            // The decision and the awaited RTP timestamp are read under one lock, so the timestamp
            // reported below matches the state that produced the decision.
            lock (_adaptiveKeyframeRecoveryLock)
            {
                decision = _adaptiveKeyframeRecovery.TryAcceptRequest(nowTicks, _capture.HasPendingKeyframe, deliveryBitrate, rttMs);
                awaitingTimestamp = _adaptiveKeyframeRecovery.AwaitingRtpTimestamp;
            }
            if (!decision.Accepted)
            {
                _qualityTelemetry.Event(
                    "pli_coalesced",
                    $"reason={decision.Reason} pending={(_capture.HasPendingKeyframe ? 1 : 0)} " +
                    $"remaining_ms={decision.RemainingMs} retry_ms={decision.RetryMs} attempt={decision.Attempt} " +
                    $"pacer_target_kbps={deliveryBitrate / 1000} rtt_ms={SessionQualityTelemetry.F(rttMs, "F1")}");
                return;
            }
            Log($"PLI aceito — IDR adaptativo reason={decision.Reason} retry={decision.RetryMs}ms attempt={decision.Attempt}");
            _qualityTelemetry.Event(
                "pli_received",
                $"reason={decision.Reason} retry_ms={decision.RetryMs} attempt={decision.Attempt} " +
                $"pacer_target_kbps={deliveryBitrate / 1000} rtt_ms={SessionQualityTelemetry.F(rttMs, "F1")} " +
                $"loss_pct={SessionQualityTelemetry.F(Volatile.Read(ref _latestNetworkLossFraction) * 100.0, "F2")}");
            ReportVideoPipelineTelemetry("idr_state", decision.Reason, 0, "pli_accepted", awaitingTimestamp);
            // The first attempt asks capture for a keyframe directly. Later attempts only raise
            // the retry flag and wake whatever waits on _inputSignal.
            if (decision.Attempt > 1)
            {
                Interlocked.Exchange(ref _adaptiveRetryPreparationRequested, 1);
                _inputSignal.Set();
            }
            else
            {
                _capture.RequestKeyframe(true, false);
            }
        }
        catch (Exception ex) { Log("OnKeyframeRequested ERR: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Only a positive RTT updates the RTT state; loss and jitter are stored on every report. A
    /// report raised after Dispose is ignored.
    /// </summary>
    private void OnRtcpReport(double rttMs, double lossFraction, double jitterMs)
    {
        if (_disposed != 0) return;
        try
        {
            if (rttMs > 0)
            {
                Volatile.Write(ref _latestRawMediaRttMs, rttMs);
                double minimumRtt = Volatile.Read(ref _minimumObservedNetworkRttMs);
                // The minimum baseline only moves down, and only for samples that the policy
                // accepts as baseline samples. The first accepted sample seeds it when the stored
                // minimum is still 0 or less.
                if (DirectP2pRttPolicy.IsBaselineSample(rttMs) && (minimumRtt <= 0 || rttMs < minimumRtt))
                {
                    minimumRtt = rttMs;
                    Volatile.Write(ref _minimumObservedNetworkRttMs, minimumRtt);
                }
                // The candidate type is compared case-insensitively; a null type counts as not
                // host.
                bool hostCandidate = string.Equals(_peer.GetActiveIceCandidateType(), "host", StringComparison.OrdinalIgnoreCase);
                double selected = DirectP2pRttPolicy.Select(rttMs, Volatile.Read(ref _latestNetworkRttMs), minimumRtt, hostCandidate, lossFraction, _peer.VideoPacerQueueDelayMs, _peer.VideoPacerQueuedBytes);
                if (selected > 0)
                {
                    Volatile.Write(ref _latestNetworkRttMs, selected);
                    double smoothed = Volatile.Read(ref _smoothedRecoveryRttMs);
                    // Exponential smoothing with weight 0.2 on the new sample: smoothed 100 and
                    // selected 50 give 90. The first sample seeds the value directly.
                    Volatile.Write(ref _smoothedRecoveryRttMs, smoothed > 0 ? smoothed * 0.8 + selected * 0.2 : selected);
                }
            }
            Volatile.Write(ref _latestNetworkLossFraction, lossFraction);
            Volatile.Write(ref _latestNetworkJitterMs, jitterMs);
            // Stamps the time of the latest feedback and marks that network feedback has been seen
            // at least once. The TWCC handler writes the same two fields.
            Interlocked.Exchange(ref _lastNetworkFeedbackTick, Environment.TickCount64);
            Volatile.Write(ref _networkFeedbackSeen, 1);
        }
        catch (Exception ex) { Log("OnRtcpReport ERR: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// TWCC loss goes both to the shared loss field, which OnRtcpReport also writes so the last
    /// report wins, and to the TWCC-only copy.
    /// </summary>
    private void OnTwccFeedback(TwccProcessResult result)
    {
        if (_disposed != 0) return;
        try
        {
            Volatile.Write(ref _latestNetworkLossFraction, result.LossFraction);
            Volatile.Write(ref _latestTwccDelayVariationMs, result.DelayVariationMs);
            Volatile.Write(ref _latestTwccOneWayQueueDelayMs, result.OneWayQueueDelayMs);
            Volatile.Write(ref _latestTwccConfirmedBitrateBps, result.ConfirmedBitrateBps);
            Interlocked.Exchange(ref _latestTwccBytesInFlight, result.BytesInFlight);
            Interlocked.Exchange(ref _latestTwccAcknowledgedBytes, result.AcknowledgedBytes);
            Volatile.Write(ref _latestTwccLossFraction, result.LossFraction);
            Volatile.Write(ref _latestTwccReceivedCount, result.ReceivedCount);
            Volatile.Write(ref _latestTwccLostCount, result.LostCount);
            Interlocked.Exchange(ref _lastNetworkFeedbackTick, Environment.TickCount64);
            Volatile.Write(ref _networkFeedbackSeen, 1);
            _twccFeedbackCount++;
            DateTime now = DateTime.UtcNow;
            // The debug line is throttled to at most once every 5 seconds of wall-clock time.
            if ((now - _lastTwccDebugLog).TotalSeconds >= 5)
            {
                Log($"TWCC transport: count={_twccFeedbackCount} confirmed={result.ConfirmedBitrateBps / 1000.0:F0}k " +
                    $"inflight={result.BytesInFlight}B one_way_q={result.OneWayQueueDelayMs:F1}ms " +
                    $"loss={result.LossFraction * 100.0:F2}% recv={result.ReceivedCount} lost={result.LostCount} " +
                    $"target={_currentBitrate / 1000}k/{_currentControllerFps}fps");
                _lastTwccDebugLog = now;
            }
        }
        catch (Exception ex) { Log("OnTwccFeedback ERR: " + ex.GetType().Name + ": " + ex.Message); }
    }

    public bool IsDisposed => _disposed != 0;

    /// <summary>
    /// Interlocked.Exchange lets exactly one caller run the teardown; any later call returns
    /// immediately. After this, the event handlers above also return early.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The telemetry timer is stopped first so no further ticks are scheduled during teardown.
        try { _pipelineTelemetryTimer?.Dispose(); } catch (ObjectDisposedException) { } _pipelineTelemetryTimer = null;
        // Runs before the summary below reads the per-fps time counters.
        AccumulateQualityBucket(_capture.TargetFps, Environment.TickCount64);
        // A missing audio snapshot becomes the default struct, so its counters are reported as
        // zero.
        AudioCaptureTelemetrySnapshot audioCapture = _peer.AudioCaptureTelemetry ?? default;
        AudioPlaybackTelemetrySnapshot audioPlayback = _peer.AudioPlaybackTelemetry ?? default;
        TelemetryDistributionSnapshot captureToRender = _peer.CaptureToRenderLatency;
        _qualityTelemetry.Event(
            "session_end",
            $"established={_peer.IsEstablished} bitrate_kbps={_currentBitrate / 1000} viewer_ok={_viewerDecodedOk}");
        _qualityTelemetry.Event(
            "session_summary",
            $"duration_ms={Math.Max(0, Environment.TickCount64 - _sessionStartedTick)} frames_sent={Interlocked.Read(ref _totalFramesSent)} bytes_sent={Interlocked.Read(ref _totalBytesSent)} " +
            $"time_10fps_ms={Interlocked.Read(ref _timeAt10FpsMs)} time_20fps_ms={Interlocked.Read(ref _timeAt20FpsMs)} time_30fps_ms={Interlocked.Read(ref _timeAt30FpsMs)} " +
            $"time_40fps_ms={Interlocked.Read(ref _timeAt40FpsMs)} time_50fps_ms={Interlocked.Read(ref _timeAt50FpsMs)} time_60fps_ms={Interlocked.Read(ref _timeAt60FpsMs)} " +
            $"final_bitrate_kbps={_currentBitrate / 1000} e2e_p95_ms={SessionQualityTelemetry.F(captureToRender.P95, "F1")} e2e_p99_ms={SessionQualityTelemetry.F(captureToRender.P99, "F1")} " +
            $"visual_failures={Interlocked.Read(ref _visualProbeFailures)} visual_timeouts={Interlocked.Read(ref _visualProbeTimeouts)} " +
            $"input_apply_failures={Interlocked.Read(ref _inputApplyFailures)} input_host_p95_ms={SessionQualityTelemetry.F(_inputHostQueueLatency.Snapshot(false).P95, "F1")} input_agent_p95_ms={SessionQualityTelemetry.F(_inputAgentLatency.Snapshot(false).P95, "F1")} " +
            $"audio_errors={audioCapture.Errors} audio_loop_restarts={audioCapture.LoopbackRestarts} audio_mic_restarts={audioCapture.MicRestarts} " +
            $"audio_trim_loop={audioCapture.LoopbackTrimmedSamples} audio_trim_mic={audioCapture.MicTrimmedSamples} " +
            $"audio_playback_low_buffer={audioPlayback.PotentialUnderruns} audio_playback_underruns={audioPlayback.ConfirmedUnderruns} " +
            $"audio_playback_rebuffers={audioPlayback.Rebuffers} audio_playback_rebuffer_recoveries={audioPlayback.RebufferRecoveries} " +
            $"audio_playback_latency_trims={audioPlayback.LatencyTrims} audio_playback_latency_trimmed_bytes={audioPlayback.LatencyTrimmedBytes} " +
            $"tx_incomplete={Math.Max(0, _peer.TxIncompleteFrames - _txIncompleteBaseline)} video_admission_skips={Interlocked.Read(ref _videoAdmissionSkips)} " +
            $"pacer_drop_stale={_peer.VideoPacerDroppedStale} pacer_drop_full={_peer.VideoPacerDroppedFull} " +
            $"rtp_gap_events={_peer.RxGapEventsTotal} rtp_late_after_finalize={_peer.RxLateAfterFinalizeTotal} " +
            $"final_ice_type={_peer.GetActiveIceCandidateType() ?? "unknown"} " +
            $"final_protocol={_peer.GetActiveIceProtocol() ?? "unknown"} final_connection={_peer.ConnectionType}");
        // Telemetry is emitted before cancellation and unsubscription, while the peer and capture
        // can still be queried.
        ReportVideoPipelineTelemetry("session_end", "", 0, "");
        SafeRun.Safe(() => _cts.Cancel());
        foreach (var reg in _messageRegs) { SafeRun.Safe(reg.Dispose); } _messageRegs.Clear();
        _pendingVisualProbes.Clear();
        // Handlers are detached here, and their own _disposed checks cover any event raised at the
        // same moment.
        _peer.KeyframeRequested -= OnKeyframeRequested; _peer.RtcpReportReceived -= OnRtcpReport; _peer.TwccFeedbackProcessed -= OnTwccFeedback;
        _peer.PeerDisconnected -= OnPeerDisconnected; _peer.IceRestartCompleted -= OnIceRestartCompleted;
        NetworkChangeWatcher.NetworkChanged -= OnNetworkChanged; _capture.EncodedFrameReady -= OnEncodedFrameReady;
        _capture.AsyncCaptureFallbackActivated -= OnAsyncCaptureFallbackActivated;
        _capture.StagingRingFallbackActivated -= OnStagingRingFallbackActivated;
        _capture.CaptureRecoveryStateChanged -= OnCaptureRecoveryStateChanged;
        SafeRun.Safe(() => _peer.DisableAudioCapture());
        SafeRun.Safe(() => _peer.DisableAudioPlayback());
        // _inputSignal is set before it is disposed further down, so any waiter is woken rather
        // than left blocked.
        ReleaseTrackedInput(); _inputSignal.Set();
        try { _capture.Dispose(); } catch (Exception ex) { Log("ScreenCapture dispose ERR: " + ex.Message); }
        try { _hardwareUsageTimer?.Dispose(); } catch (ObjectDisposedException) { } _hardwareUsageTimer = null;
        try { _hardwareUsage.Dispose(); } catch (Exception ex) { Log("HardwareUsageSampler dispose ERR: " + ex.Message); }
        try { _cts.Dispose(); } catch (ObjectDisposedException) { }
        try { _inputSignal.Dispose(); } catch (ObjectDisposedException) { }
        // Chat teardown and SessionOptimizer.Restore run last, after capture, timers and the
        // cancellation source have been disposed.
        TearDownChat();
        SessionOptimizer.Restore();
    }
    /// <summary>
    /// Window handling is queued to the UI dispatcher with BeginInvoke, so it runs later on the UI
    /// thread, while the chat and ping responder are disposed at once on the calling thread. With
    /// no current Application, the window step is skipped.
    /// </summary>
    private void TearDownChat() {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null) {
            try { dispatcher.BeginInvoke(() => {
                try {
                    // A visible window is kept open and only marked as ended. Otherwise it is
                    // force-closed and the reference is dropped.
                    if (_chatWindow is { IsVisible: true }) _chatWindow.MarkSessionEnded();
                    else { _chatWindow?.ForceClose(); _chatWindow = null; }
                } catch (InvalidOperationException) { }
            }); }
            catch (TaskCanceledException) { } catch (InvalidOperationException) { } }
        try { _chat?.Dispose(); } catch (ObjectDisposedException) { } _chat = null;
        try { _pingResponder?.Dispose(); } catch (ObjectDisposedException) { } _pingResponder = null;
    }

    /// <summary>
    /// With no frames sent yet, startup is treated as a capture stall; once video has flowed, a
    /// keyframe request is enough. A capture already disposed is ignored silently.
    /// </summary>
    private void RecoverMediaStartup()
    {
        try
        {
            if (Interlocked.Read(ref _totalFramesSent) == 0)
            {
                _capture.TryRecoverCaptureStall("startup_no_video_progress");
            }
            else
            {
                _capture.RequestKeyframe(true, false);
            }
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException ex) { Log("Host media recovery ERR: " + ex.Message); }
    }

    /// <summary>
    /// Immutable value type with value equality; FrameCaptureTicks defaults to 0 when omitted.
    /// </summary>
    private readonly record struct InputRenderCandidate(long Sequence, string Action, long AppliedTicks, long FrameCaptureTicks = 0);

    /// <summary>
    /// Immutable value type holding an input acknowledgement's outcome, reply and latency fields,
    /// compared by value.
    /// </summary>
    private readonly record struct CachedInputAck(string Action, bool Applied, string Reply, double ViewerQueueMs, double HostQueueMs, double AgentMs, int HighQueueDepth);
}
