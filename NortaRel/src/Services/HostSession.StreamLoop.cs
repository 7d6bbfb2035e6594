/*
 * Runs the host's video send loop for one session. It pulls at most one encoded frame per pass
 * from `_capture`, passes it through the post-IDR hold and backpressure keyframe recovery gates,
 * hands it to `_peer`, and updates session and shared counters. Between passes it waits on
 * `_inputSignal` for the governed frame interval, unless a newer encoded frame has already been
 * published. Watchdogs on the same thread retry the DXGI reinit, request warm-up keyframes at
 * startup and restart a stalled capture with a growing cooldown. Every three seconds it folds
 * counters into a quality bucket and, with detailed telemetry, grades health and emits a sample.
 * On an exit that was neither a cancellation nor a disposal, it tells the peer that it
 * disconnected.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;
using NortaRel.Core;
using NortaRel.Media.Audio;
using NortaRel.Media.Video;
using NortaRel.Network;

namespace NortaRel.Services;

internal sealed partial class HostSession : IDisposable
{
    /// <summary>
    /// Runs until `ct` is cancelled, until the peer is neither established nor in a recoverable
    /// disconnect, or until a send throws. Most state lives in locals, so one call equals one
    /// streaming run. Fields touched here are also touched by other threads, which is why they go
    /// through `Interlocked`, `Volatile` or the named locks.
    /// </summary>
    private void StreamLoop(CancellationToken ct)
    {
        // Entered once for the whole loop and disposed when the method returns, on every path,
        // including the `break` statements.
        using var realtimeThread = RealtimeThreadScope.Enter("Capture",
            RealtimeThreadPriority.High, Log);
        // Also scoped to the method, so it is released on every exit path.
        using var displayAwake = DisplayAwakeScope.Enter(Log);
    // Raises the managed thread priority on a best-effort basis. The exception is swallowed so
    // that a refused priority change never stops streaming.
    try { Thread.CurrentThread.Priority = ThreadPriority.AboveNormal; } catch (InvalidOperationException) { }

        Log("StreamLoop START");
        // Restarted at the top of each pass. The elapsed work time is subtracted from the
        // end-of-pass wait, so a slow pass waits less.
        var loopTimer = new Stopwatch();
        // `sessEnc` counts passes where acquisition reported a keyframe. `sessSent` counts frames
        // the peer accepted, `sessEmpty` counts passes with no frame, and `sessBytes` sums the
        // accepted encoded bytes. All four are local to this run and feed the 3 s report deltas.
        long sessEnc = 0, sessSent = 0, sessEmpty = 0, sessBytes = 0;
        // Holds when the loop ends because the `while` condition failed. It is replaced only by
        // cancellation or by a send exception.
        string exitReason = "transport_state_changed";

        // `reportTimer` gates the three-second report. `reportSw` measures time since the loop
        // started and drives the startup keyframe warm-up window.
        var reportTimer = Stopwatch.StartNew();
        var reportSw = Stopwatch.StartNew();
        // Measured in milliseconds on `reportSw`. Zero means no warm-up request yet, since real
        // values are always at least 1000.
        long idrWarmupLastSent = 0;
        // The timer, delay and attempt count are shared by three DXGI reinit paths: the background
        // upgrade while streaming, the startup no-frames retry and the post-stall retry.
        var dxgiUpgradeRetryTimer = Stopwatch.StartNew();
        int dxgiUpgradeRetryDelayMs = DxgiUpgradeRetryPolicy.DelayMs(0);
        int dxgiUpgradeRetryAttempts = 0;
        // A 0/1 flag claimed with `CompareExchange`, so at most one background reinit task runs at
        // a time.
        int dxgiUpgradeInFlight = 0;
        // Stall watchdog: if video stops being admitted while the connection is established,
        // trigger capture recovery.
        var lastVideoAdmissionSw = Stopwatch.StartNew();
        // Remembers that a pause was observed, so the resume handling below runs once, on the
        // first pass after the pause ends.
        bool viewerPausedSeen = false;
        // Time since the last stall recovery. It is compared with `hostStallCooldownMs` so
        // recoveries are spaced out.
        var lastCaptureRecoverySw = Stopwatch.StartNew();
        // Recovery attempts in the current stall episode. This selects the escalation action and
        // is cleared once sustained healthy capture is seen.
        int hostRecoveryAttempts = 0;
        var stallRecoveryProgress = new CaptureRecoveryStabilityTracker();
        // Starts at 1500 ms and doubles after each stall recovery, capped at 12000: 1500, 3000,
        // 6000, 12000, 12000. It returns to 1500 when the episode ends.
        int hostStallCooldownMs = 1500;

        // A recoverable disconnect keeps the loop alive, so streaming resumes in the same run once
        // the transport is re-established.
        while (!ct.IsCancellationRequested &&
               (_peer.IsEstablished || _peer.IsRecoverableDisconnect))
        {
            // `OperationCanceledException` ends the loop with reason "cancelled". Any other
            // exception is logged, followed by a 50 ms pause and the next pass.
            try
            {
                // Measures only this pass's work, which shortens the idle wait at the end.
                loopTimer.Restart();
                // Snapshot the encoded-frame version so the end-of-loop wait is skipped
                // if a frame became ready in the meantime.
                long encodedReadySnapshot =
                    Interlocked.Read(ref _encodedFrameReadyVersion);

                // Still recovering: poll every 200 ms or on an input signal. A `Wait` that
                // observes cancellation throws `OperationCanceledException`, which the outer catch
                // turns into a clean exit.
                if (!_peer.IsEstablished)
                {
                    // `Reset` before `Wait`, so only a signal raised after this point can end the
                    // wait early.
                    _inputSignal.Reset(); _inputSignal.Wait(200, ct);
                    // Keep polling: connection may still be in RecoveringTransport state after ICE disconnect.
                    continue;
                }

                // Runs before the pause check, so cursor shape updates keep flowing while video is
                // paused.
                PublishCursorShapeIfChanged();

                // While the viewer has video paused, nothing is captured or sent. The loop just
                // polls every 100 ms.
                if (Volatile.Read(ref _viewerVideoPaused))
                {
                    viewerPausedSeen = true;
                    // Same reset-then-wait pattern as the reconnect poll, with a shorter period.
                    _inputSignal.Reset(); _inputSignal.Wait(100, ct);
                    continue;
                }
                // First active pass after a pause.
                if (viewerPausedSeen)
                {
                    // The `&&` short-circuits: a transport recovery keyframe is prepared only when
                    // an encoded frame from before the pause is still queued. The event is
                    // recorded only if that preparation succeeds.
                    var pausedQueuedFrame = default(ReadyEncodedFrameInfo);
                    if (_capture.TryPeekReadyEncodedFrame(ref pausedQueuedFrame) &&
                        _capture.PrepareTransportRecoveryKeyframe("viewer_resume"))
                    {
                        _qualityTelemetry.Event("viewer_resume_queued_frame_replaced");
                    }
                    // Cleared here, so the resume handling runs once per pause.
                    viewerPausedSeen = false;
                    lastVideoAdmissionSw.Restart(); // re-arm watchdog after a user-driven idle period
                    Log("StreamLoop: video resumed after pause — stall watchdog re-armed");
                }

                // Upgrade attempt while streaming. It needs at least one frame already sent, DXGI
                // still unavailable, the retry delay elapsed and no reinit running.
                // `CompareExchange` atomically claims the in-flight flag, so overlapping passes
                // cannot start a second task.
                if (sessSent > 0 && !_capture.IsDxgiAvailable && dxgiUpgradeRetryTimer.ElapsedMilliseconds >= dxgiUpgradeRetryDelayMs &&
                    Interlocked.CompareExchange(ref dxgiUpgradeInFlight, 1, 0) == 0)
                {
                    // The attempt count is bumped before the next delay is computed, so the policy
                    // sees 1, 2, 3… for successive retries.
                    dxgiUpgradeRetryAttempts++;
                    Log($"StreamLoop: DXGI ausente com stream ativo — reinit off-thread #{dxgiUpgradeRetryAttempts}");
                    dxgiUpgradeRetryDelayMs = DxgiUpgradeRetryPolicy.DelayMs(dxgiUpgradeRetryAttempts);
                    dxgiUpgradeRetryTimer.Restart();
                    // Runs off the loop thread and is not awaited, so the reinit never blocks
                    // sending. `CancellationToken.None` means loop cancellation does not prevent
                    // it from starting.
                    _ = Task.Run(() =>
                    {
                        // The `finally` clears the in-flight flag even after an exception, so a
                        // later pass can retry.
                        try { _capture.TryReinitGdi("dxgi_unavailable_stream_active"); }
                        catch (Exception exception) { Log($"StreamLoop DXGI upgrade ERR: {exception.Message}"); }
                        finally { Interlocked.Exchange(ref dxgiUpgradeInFlight, 0); }
                    }, CancellationToken.None);
                }

                // Startup warm-up window, measured from loop start.
                long sinceSessionStart = reportSw.ElapsedMilliseconds;
                // Applies only while the viewer has not reported a decoded frame, no post-IDR hold
                // is active, and the time since start is in [1000, 2800) ms.
                if (!_viewerDecodedOk && !IsPostIdrHoldActive() && sinceSessionStart >= 1000 && sinceSessionStart < 2800)
                {
                    // Spaces requests at least 800 ms apart. Passes at 1000, 1800 and 2600 ms give
                    // at most three requests before the window closes.
                    if (idrWarmupLastSent == 0 || sinceSessionStart - idrWarmupLastSent >= 800)
                    {
                        // A non-urgent keyframe request that does not force past skipping.
                        _capture.RequestKeyframe(false, urgent: false, forceNoSkip: false);
                        idrWarmupLastSent = sinceSessionStart;
                        _qualityTelemetry.Event("startup_recovery_idr_requested",
                            $"retry_at_ms={sinceSessionStart} period_ms={800}");
                    }
                }

                // Apply a pending monitor switch BEFORE reading screen dimensions so the new
                // resolution is reflected in screen_config and encoder initialisation.
                bool switchApplied = _capture.ApplyPendingSwitchIfAny();
                // A monitor switch was applied this pass. The new size and configuration version
                // are read after the switch, so the announced config matches the new source.
                if (switchApplied)
                {
                    var (sw2, sh2) = _capture.ScreenSize();
                    var configVersion = _capture.ScreenConfigurationVersion;
                    // Arms the new configuration version before the config is sent.
                    // `TryBindScreenConfigurationPresentation` is called after each accepted send
                    // to tie it to a sent frame.
                    ArmScreenConfigurationPresentation(configVersion);
                    Log($"Post-switch screen size: {sw2}x{sh2} config_version={configVersion}");
                    // Sent unconditionally after a switch, unlike the change-only send in the
                    // `else` branch.
                    SendScreenConfig();
                    // Re-broadcast monitor_list on manual/automatic selection changes so the
                    // viewer's combo always shows the authoritative active selection.
                    SendMonitorList();
                }
                else
                {
                    // Without a switch, the config is sent only if it changed. It is checked again
                    // right after frame acquisition.
                    SendScreenConfigIfChanged();
                }

                // `Exchange` reads and clears the request in one step, so one request leads to one
                // preparation attempt. If preparation fails, the flag stays cleared and the pass
                // is skipped.
                if (Interlocked.Exchange(ref _adaptiveRetryPreparationRequested, 0) != 0 &&
                    !TryPrepareAdaptiveRetryKeyframe())
                {
                    // No `Reset` here, so an input signal that is already set makes this wait
                    // return at once.
                    _inputSignal.Wait(100, ct);
                    continue;
                }
                // Fallback send timestamp, used when the capture layer reports no positive capture
                // timestamp for the frame.
                long acquireTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                int pendingTargetBps;
                // A per-frame byte budget: encoder bits per second ÷ 8 ÷ controller fps, floored
                // at 1200. For example, 4,000,000 bps at 30 fps gives 16,666 bytes. `Max(1, …)`
                // keeps an fps of 0 from dividing by zero.
                lock (_mediaTargetLock) pendingTargetBps = Math.Max(1200, _currentEncoderBudget / 8 / Math.Max(1, _currentControllerFps));
                // Post-IDR hold: after a keyframe is queued for viewer confirmation, capture can
                // be paused until the transport drains. A retry IDR can be armed if confirmation
                // is late.
                if (IsPostIdrHoldActive())
                {
                    // One drain snapshot is used for the whole hold decision and its telemetry, so
                    // all values describe the same moment.
                    var (drainReady, drainPacerMs, drainQueuedBytes, drainInflightBytes, drainCwndBytes, drainFillRatio) =
                        GetPostIdrTransportDrainSnapshot();
                    bool keyframePending = _capture.HasPendingKeyframe;
                    AdaptiveKeyframeRequestDecision retryDecision = default;
                    int delivery;
                    // The pacer bitrate is read under the media lock, then adjusted for recovery
                    // delivery before it is passed to the retry decision.
                    lock (_mediaTargetLock) delivery = _currentPacerBitrate;
                    delivery = RecoveryDeliveryBitrateBps(delivery);
                    double recoveryRtt = RecoveryRttMs();
                    uint awaitedAtAttempt;
                    bool confirmationAtAttempt;
                    // The first critical section decides only whether to accept a retry IDR. No
                    // retry is considered once confirmation has arrived or while a keyframe is
                    // already pending capture.
                    lock (_adaptiveKeyframeRecoveryLock)
                    {
                        awaitedAtAttempt = _adaptiveKeyframeRecovery.AwaitingRtpTimestamp;
                        confirmationAtAttempt = _adaptiveKeyframeRecovery.ConfirmationReceived;
                        // A viewer confirmation can arrive between the first read above
                        // and this point. Keep the stale decision from being committed.
                        if (!confirmationAtAttempt && !keyframePending)
                            retryDecision = _adaptiveKeyframeRecovery.TryAcceptRequest(
                                Environment.TickCount64, false, delivery, recoveryRtt);
                    }
                    // An accepted retry must have its keyframe prepared. If preparation fails, the
                    // pass is skipped after up to 100 ms, and the hold is re-evaluated next pass.
                    if (retryDecision.Accepted)
                    {
                        if (!TryPrepareAdaptiveRetryKeyframe())
                        {
                            _inputSignal.Wait(100, ct);
                            continue;
                        }
                        // Re-read after preparation, so the suppression check below sees the newly
                        // pending retry keyframe.
                        keyframePending = _capture.HasPendingKeyframe;
                        _qualityTelemetry.Event("post_idr_retry_armed",
                            $"reason={retryDecision.Reason} retry_ms={retryDecision.RetryMs} " +
                            $"attempt={retryDecision.Attempt} previous_rtp_ts={awaitedAtAttempt} " +
                            $"pacer_ms={SessionQualityTelemetry.F(drainPacerMs)} " +
                            $"window_fill_ratio={SessionQualityTelemetry.F(drainFillRatio, "F2")}");
                        ReportVideoPipelineTelemetry("idr_state", retryDecision.Reason, 0,
                            "idr_retry_armed", awaitedAtAttempt);
                    }
                    // The second critical section re-reads the awaited timestamp and confirmation,
                    // because the retry above may have changed them.
                    bool releaseHold;
                    bool suppressDuringDrain;
                    lock (_adaptiveKeyframeRecoveryLock)
                    {
                        awaitedAtAttempt = _adaptiveKeyframeRecovery.AwaitingRtpTimestamp;
                        confirmationAtAttempt = _adaptiveKeyframeRecovery.ConfirmationReceived;
                        // The second argument is true only when the transport is fully idle:
                        // congestion window bytes, pacer queue bytes, pacer delay and direct TCP
                        // queue are all zero.
                        releaseHold = _adaptiveKeyframeRecovery.TryReleasePostIdrHold(
                            drainReady,
                            drainCwndBytes == 0 && drainQueuedBytes == 0 &&
                            drainPacerMs == 0.0 && _peer.DirectTcpQueuedBytes == 0);
                        // Suppression is asked only when the hold was not released, and it
                        // receives the pending-keyframe state.
                        suppressDuringDrain = !releaseHold && _adaptiveKeyframeRecovery.ShouldSuppressCapture(keyframePending);
                    }
                    // A released hold falls through, so capture resumes in this same pass.
                    if (releaseHold)
                    {
                        _qualityTelemetry.Event("post_idr_hold_released",
                            $"rtp_ts={awaitedAtAttempt} confirmation=1 pacer_ms={SessionQualityTelemetry.F(drainPacerMs)} " +
                            $"pacer_queued_bytes={drainQueuedBytes} inflight_bytes={drainInflightBytes} " +
                            $"cwnd_bytes={drainCwndBytes} window_fill_ratio={SessionQualityTelemetry.F(drainFillRatio, "F2")}");
                        ReportVideoPipelineTelemetry("idr_state", "hold_released", 0,
                            "idr_hold_released", awaitedAtAttempt);
                    }
                    else if (suppressDuringDrain)
                    {
                        // Counts hold passes. The drain counter is added only when confirmation
                        // had already arrived, so the hold is then waiting purely on the
                        // transport.
                        PerfCounter.Record("net.video_post_idr_hold", 1);
                        if (confirmationAtAttempt) PerfCounter.Record("net.video_post_idr_drain_hold", 1);
                        // Short 8 ms poll, so the drain is rechecked promptly. The reset means
                        // only a fresh signal wakes it sooner.
                        _inputSignal.Reset(); _inputSignal.Wait(8, ct);
                        continue;
                    }
                }
                // One tick value is shared by the transport-failure and backpressure decisions in
                // this pass.
                long frameNow = Environment.TickCount64;
                // Consumes at most one reported send failure per pass. On TCP, consecutive P-frame
                // failures are counted. A keyframe failure or a non-TCP path resets the count to
                // zero.
                if (_peer.TryConsumeVideoTransportFailure(out bool transportKeyframeFailure))
                {
                    var tcpPath = TcpPathAdaptationPolicy.IsTcpProtocol(_peer.GetActiveIceProtocol());
                    if (tcpPath && !transportKeyframeFailure) _tcpConsecutivePDrops++;
                    else _tcpConsecutivePDrops = 0;
                    // The policy decides from the path, the frame type and the consecutive count
                    // whether to force an IDR. The counter is zeroed when it does, so the next run
                    // of failures counts from scratch.
                    bool armRecovery = TcpPathAdaptationPolicy.ShouldArmIdrAfterSendFailure(
                        tcpPath, transportKeyframeFailure, _tcpConsecutivePDrops);
                    if (armRecovery) _tcpConsecutivePDrops = 0;
                    // Only an armed recovery is reported to the backpressure tracker, flagged as a
                    // keyframe loss when the failed frame was a keyframe.
                    if (armRecovery) _backpressureKeyframeRecovery.OnEncodedFrameDropped(transportKeyframeFailure, frameNow);
                    _qualityTelemetry.Event("transport_frame_send_failed",
                        $"key={(transportKeyframeFailure ? 1 : 0)} recovery_required={(armRecovery ? 1 : 0)} tcp={(tcpPath ? 1 : 0)} " +
                        $"pacer_ms={SessionQualityTelemetry.F(_peer.VideoPacerQueueDelayMs)} " +
                        $"network_kbps={_currentBitrate / 1000}");
                    // Reason precedence: keyframe failure, then an armed P-frame failure, then a
                    // plain P-frame drop.
                    ReportVideoPipelineTelemetry("transport_failure",
                        transportKeyframeFailure ? "socket_keyframe_failure" :
                        armRecovery ? "socket_pframe_failure" : "socket_pframe_dropped",
                        0, "pacer_socket_send", 0);
                    Log($"Transport frame failure consumed: key={(transportKeyframeFailure ? 1 : 0)} tcp={(tcpPath ? 1 : 0)} arm_idr={(armRecovery ? 1 : 0)}");
                }
                // This read is provisional. It is always refreshed after the backpressure step,
                // which may itself prepare a keyframe.
                bool keyframeRequest = _capture.HasPendingKeyframe;
                // Backpressure recovery needs an IDR and none is outstanding yet. A direct-path
                // slot is checked with the per-frame budget before a request is reserved.
                if (_backpressureKeyframeRecovery.Required && !_backpressureKeyframeRecovery.RequestOutstanding)
                {
                    bool directSlotAvailable = _peer.CanAdmitVideoFrame(pendingTargetBps, true);
                    if (_backpressureKeyframeRecovery.TryReserveKeyframeRequest(
                            _capture.RecoveryKeyframePending, directSlotAvailable, frameNow))
                    {
                        // Counts as armed only if preparation succeeded and the capture still
                        // reports the recovery keyframe as pending afterwards.
                        keyframeRequest = _capture.PrepareTransportRecoveryKeyframe("backpressure_reference_chain") &&
                            _capture.RecoveryKeyframePending;
                        if (keyframeRequest)
                        {
                            _qualityTelemetry.Event("backpressure_recovery_idr_armed",
                                $"pacer_ms={SessionQualityTelemetry.F(_peer.VideoPacerQueueDelayMs)} " +
                                $"network_kbps={_currentBitrate / 1000} encoder_budget_kbps={_currentEncoderBudget / 1000} " +
                                "direct=1 queues_purged=1 outstanding=1");
                            ReportVideoPipelineTelemetry("idr_state", "direct_recovery_armed", 0,
                                "backpressure_recovery_armed", 0);
                        }
                        else
                        {
                            // A failed arm is reported with the same tick, so the tracker can time
                            // its next attempt.
                            _backpressureKeyframeRecovery.OnKeyframeRequestFailed(frameNow);
                            _qualityTelemetry.Event("backpressure_recovery_idr_arm_failed",
                                $"pacer_ms={SessionQualityTelemetry.F(_peer.VideoPacerQueueDelayMs)} retry_ms=100");
                        }
                    }
                }
                // Refreshed so that acquisition and admission sizing see any keyframe prepared
                // above.
                keyframeRequest = _capture.HasPendingKeyframe;
                // While recovery is required, normal capture may be held until the recovery
                // keyframe goes out. The loop polls every 8 ms.
                if (_backpressureKeyframeRecovery.Required &&
                    _backpressureKeyframeRecovery.ShouldSuppressNormalCapture(_capture.RecoveryKeyframePending))
                {
                    PerfCounter.Record("net.video_backpressure_recovery_hold", 1);
                    _inputSignal.Reset(); _inputSignal.Wait(8, ct);
                    continue;
                }
                // Sizing the admission check: a keyframe request uses only the per-frame budget.
                // Other frames use the larger of the budget and the learned normal-frame estimate.
                // For example, a budget of 16,666 with an estimate of 25,000 gives 25,000 for a
                // P-frame and 16,666 for a keyframe.
                int admissionEstimateBytes = EffectiveNormalFrameAdmissionEstimateBytes();
                int admissionBytes = keyframeRequest
                    ? pendingTargetBps
                    : Math.Max(pendingTargetBps, admissionEstimateBytes);
                // May return null when no frame is ready or admitted. `wasKeyframe` is reported
                // separately from the frame object.
                var frame = AcquireVideoFrameForTransport(admissionBytes, keyframeRequest, out bool wasKeyframe);

                // The `finally` disposes the frame on every path out of this block, including
                // `continue`, `break` and exceptions.
                try
                {
                    // Counted before the null check, so `sessEnc` follows what acquisition
                    // reported, not what was sent.
                    if (wasKeyframe) sessEnc++;
                    // Second change check, after acquisition may have altered the screen
                    // configuration.
                    SendScreenConfigIfChanged();

                    if (frame != null)
                    {
                        var encodedBuffer = frame.Buffer;
                        int encodedLength = frame.Length;
                        bool isKeyFrameNow = frame.IsKey;
                        // Only non-key sizes feed the normal-frame estimate, so keyframe sizes do
                        // not enter the admission size used for P-frames.
                        if (!isKeyFrameNow) UpdateNormalFrameAdmissionEstimate(encodedLength);

                        // Logged on every pass with a frame until the first accepted send, because
                        // `sessSent` counts only accepted frames.
                        if (sessSent == 0)
                        {
                            Log($"StreamLoop FIRST frame ready: {encodedLength}B isKey={isKeyFrameNow}");
                            _qualityTelemetry.Event("first_frame_ready",
                                $"bytes={encodedLength} key={isKeyFrameNow} network_kbps={_currentBitrate / 1000} target_fps={_capture.TargetFps}");
                        }
                        // Stamps the frame with its capture time when known, otherwise with the
                        // time just before acquisition.
                        long captureTimestampTicks = _capture.LastFrameCaptureTimestampTicks;
                        uint? sentTimestamp;
                        // A keyframe sent while backpressure recovery is required is flagged as a
                        // direct recovery frame for the peer.
                        bool directRecoveryFrame = isKeyFrameNow && _backpressureKeyframeRecovery.Required;
                        try
                        {
                            // Returns the RTP timestamp when the peer accepted the frame, or null
                            // when it was not admitted.
                            sentTimestamp = _peer.SendVideoFrame(encodedBuffer, encodedLength,
                                captureTimestampTicks > 0 ? captureTimestampTicks : acquireTimestamp, directRecoveryFrame);
                        }
                        catch (Exception fex)
                        {
                            // Peer-level send failure: exit the loop.
                            exitReason = $"send_video_frame_{fex.GetType().Name}";
                            // A throwing send ends the loop. `exitReason` carries the exception
                            // type, and the post-loop check may notify a disconnect if the peer is
                            // still established.
                            Log($"SendVideoFrame ERR: {fex.Message}");
                            break;
                        }
                        // Not admitted. A pending recovery keyframe is finished as failed, so the
                        // capture side does not wait on it.
                        if (!sentTimestamp.HasValue)
                        {
                            if (isKeyFrameNow && _capture.RecoveryKeyframePending) _capture.FinishTransportRecoveryKeyframe(false);
                            // If the peer explains the drop, the backpressure tracker records it.
                            // The drop counts as a keyframe loss when the peer flags recovery or
                            // the frame itself was a keyframe.
                            if (_peer.TryConsumeVideoBackpressureDrop(out var dropReason, out var dropRecoveryRequired))
                            {
                                _backpressureKeyframeRecovery.OnEncodedFrameDropped(dropRecoveryRequired || isKeyFrameNow, Environment.TickCount64);
                                // Unrecognised reasons fall back to a generic label, so telemetry
                                // never carries an empty reason.
                                var dropReasonText = dropReason switch
                                {
                                    VideoFrameDropReason.DeadlineExpired => "deadline_expired",
                                    VideoFrameDropReason.PacerCapacity => "pacer_capacity",
                                    VideoFrameDropReason.PacketTtlExpired => "packet_ttl_expired",
                                    VideoFrameDropReason.AtomicEnqueueRejected => "atomic_enqueue_rejected",
                                    _ => "unknown_prepacketization_drop"
                                };
                                _qualityTelemetry.Event("video_frame_superseded",
                                    $"reason={dropReasonText} key={(dropRecoveryRequired || isKeyFrameNow ? 1 : 0)} recovery_required=1 " +
                                    $"pacer_ms={SessionQualityTelemetry.F(_peer.VideoPacerQueueDelayMs)} " +
                                    $"network_kbps={_currentBitrate / 1000} encoder_budget_kbps={_currentEncoderBudget / 1000} " +
                                    $"target_fps={_capture.TargetFps}");
                                ReportVideoPipelineTelemetry("frame_drop", dropReasonText, 0,
                                    "prepacketization_drop", 0);
                            }
                            else if (_backpressureKeyframeRecovery.Required && isKeyFrameNow)
                            {
                                // Fail closed: if a frame-context drop did not expose the
                                // recovery flag, never permit unlimited rejected IDRs.
                                _backpressureKeyframeRecovery.OnEncodedFrameDropped(true, Environment.TickCount64);
                                // Marks the unexplained recovery IDR rejection in pipeline
                                // telemetry.
                                ReportVideoPipelineTelemetry("pipeline_recovery",
                                    "unclassified_recovery_idr_reject", 0,
                                    "recovery_idr_rejected", 0);
                            }
                            continue; // pacer ring full or otherwise not admitted: frame dropped safely
                        }
                        // Binds pending input-to-render correlations to this frame's RTP timestamp
                        // and capture time.
                        BindPendingInputRenderCorrelations(sentTimestamp.Value, captureTimestampTicks);
                        // Tries to attach the armed screen configuration to this sent frame,
                        // giving the keyframe flag.
                        TryBindScreenConfigurationPresentation(sentTimestamp.Value, isKeyFrameNow);
                        // A sent keyframe is either tracked for viewer confirmation, which feeds
                        // the post-IDR hold, or counted as routine.
                        if (isKeyFrameNow)
                        {
                            // Decided under the recovery lock from the direct-recovery flag and
                            // the tracker's awaiting and hold state, so a concurrent confirmation
                            // cannot split the read.
                            bool trackForConfirmation;
                            lock (_adaptiveKeyframeRecoveryLock)
                                trackForConfirmation = KeyframeConfirmationPolicy.ShouldTrack(
                                    directRecoveryFrame, _adaptiveKeyframeRecovery.AwaitingConfirmation,
                                    _adaptiveKeyframeRecovery.PostIdrHoldActive);
                            if (trackForConfirmation)
                            {
                                // The pacer rate and RTT are read outside the recovery lock, then
                                // recorded with the IDR's RTP timestamp, size and queue time.
                                int deliveryBps;
                                lock (_mediaTargetLock) deliveryBps = _currentPacerBitrate;
                                double rttMs = RecoveryRttMs();
                                lock (_adaptiveKeyframeRecoveryLock)
                                    _adaptiveKeyframeRecovery.OnIdrQueued(sentTimestamp.Value, encodedLength,
                                        Environment.TickCount64, deliveryBps, rttMs);
                                Interlocked.Increment(ref _recoveryKeyframesTracked);
                                // Only the drain fields go into the telemetry. The ready flag is
                                // discarded.
                                var (_, queuedPacerMs, queuedPacerBytes, queuedInflightBytes, queuedCwndBytes, queuedFillRatio) =
                                    GetPostIdrTransportDrainSnapshot();
                                _qualityTelemetry.Event("idr_queued_for_confirmation",
                                    $"rtp_ts={sentTimestamp.Value} bytes={encodedLength} " +
                                    $"pacer_target_kbps={deliveryBps / 1000} rtt_ms={SessionQualityTelemetry.F(rttMs)} " +
                                    $"post_idr_hold=1 pacer_ms={SessionQualityTelemetry.F(queuedPacerMs)} " +
                                    $"pacer_queued_bytes={queuedPacerBytes} inflight_bytes={queuedInflightBytes} " +
                                    $"cwnd_bytes={queuedCwndBytes} window_fill_ratio={SessionQualityTelemetry.F(queuedFillRatio, "F2")}");
                                ReportVideoPipelineTelemetry("idr_state", "queued_for_confirmation",
                                    0, "idr_queued", sentTimestamp.Value);
                            }
                            else
                            {
                                // The routine counter is shared. Events are logged for the first
                                // two and then every 60th: counts 1, 2, 60, 120…
                                long routineIdr = Interlocked.Increment(ref _routineKeyframesSent);
                                if (routineIdr <= 2 || routineIdr % 60 == 0)
                                    _qualityTelemetry.Event("routine_keyframe_queued",
                                        $"count={routineIdr} rtp_ts={sentTimestamp.Value} bytes={encodedLength} hold=0");
                            }
                        }
                        // Finished as successful only after the send returned a timestamp. The
                        // failure path above finishes it as false.
                        if (isKeyFrameNow && _capture.RecoveryKeyframePending) _capture.FinishTransportRecoveryKeyframe(true);
                        // A keyframe sent under required backpressure recovery completes that
                        // recovery's send step.
                        if (isKeyFrameNow && _backpressureKeyframeRecovery.Required)
                        {
                            _backpressureKeyframeRecovery.OnFrameSent(true);
                            _qualityTelemetry.Event("backpressure_recovery_idr_sent",
                                $"bytes={encodedLength} pacer_ms={SessionQualityTelemetry.F(_peer.VideoPacerQueueDelayMs)}");
                        }
                        // Visual probe: needs a signature from the last capture and viewer
                        // support. The pending map is keyed by RTP timestamp with the send tick,
                        // and entries are aged out by `ExpireVisualProbes` during reports.
                        var visualSignature = _capture.LastVisualSignature;
                        if (sentTimestamp.HasValue && visualSignature is not null && Volatile.Read(ref _viewerSupportsVisualProbes))
                        {
                            long probeNumber = Interlocked.Increment(ref _visualProbesSent);
                            _pendingVisualProbes[sentTimestamp.Value] = Environment.TickCount64;
                            // Not awaited. The probe request goes out alongside the video without
                            // delaying the loop.
                            _peer.SendJsonAsync(new
                            {
                                type = "visual_probe_request",
                                rtp_timestamp = sentTimestamp.Value,
                                payload = visualSignature.PayloadBase64,
                                dark_percent = visualSignature.DarkPercent,
                                gray_percent = visualSignature.GrayPercent,
                                edge = visualSignature.EdgeEnergy,
                                width = _capture.LastVisualSignatureWidth,
                                height = _capture.LastVisualSignatureHeight
                            });
                            // Logged for the first three probes and then every 30th.
                            if (probeNumber <= 3 || probeNumber % 30 == 0)
                                _qualityTelemetry.Event("visual_probe_sent",
                                    $"sample={probeNumber} rtp_ts={sentTimestamp.Value} dark_pct={visualSignature.DarkPercent} " +
                                    $"gray_pct={visualSignature.GrayPercent} edge={visualSignature.EdgeEnergy}");
                        }
                        // Adaptive and total counters are shared with other threads and updated
                        // atomically. The `sess*` counters are local to this run.
                        Interlocked.Add(ref _adaptiveBytesSent, encodedLength);
                        Interlocked.Increment(ref _adaptiveFramesSent);
                        sessSent++; sessBytes += encodedLength;
                        Interlocked.Increment(ref _totalFramesSent);
                        Interlocked.Add(ref _totalBytesSent, encodedLength);
                        // Every accepted frame re-arms the stall watchdog.
                        lastVideoAdmissionSw.Restart();
                        // During a stall episode, the tracker decides when capture has been
                        // healthy long enough. Then the attempts and the cooldown return to their
                        // starting values.
                        if (hostRecoveryAttempts > 0 && stallRecoveryProgress.ObserveHealthyCapture(Environment.TickCount64))
                        {
                            Log($"StreamLoop: episodio de stall encerrado apos {hostRecoveryAttempts} tentativa(s) — frames sustentados");
                            hostRecoveryAttempts = 0;
                            hostStallCooldownMs = 1500;
                        }
                        // True on exactly one pass per run: the first accepted send.
                        if (sessSent == 1)
                        {
                            Log("StreamLoop FIRST SendVideoFrame OK");
                            _qualityTelemetry.Event("first_frame_sent",
                                $"bytes={encodedLength} key={isKeyFrameNow}");
                            // Connection attempt time clamped to 0–120,000 ms before it is
                            // reported as the first-frame latency.
                            int firstFrameMs = (int)Math.Clamp(_peer.ConnectionTiming.AttemptElapsedMs, 0L, 120_000L);
                            ReportVideoPipelineTelemetry("first_frame_sent", "", firstFrameMs,
                                "frame_queued", sentTimestamp.Value);
                            ScheduleStablePipelineTelemetry(firstFrameMs);
                        }
                    }
                    else
                    {
                        // Empty pass: no frame was available or admitted.
                        sessEmpty++;

                        // If the stream hasn't produced any frame yet, force a capture
                        // re-initialization with a growing retry delay.
                        if (sessSent == 0 && dxgiUpgradeRetryTimer.ElapsedMilliseconds >= dxgiUpgradeRetryDelayMs)
                        {
                            // Startup retry with growing delay, clamped to 5000–30000 ms. A 2000
                            // ms delay becomes max(5000, 4000) = 5000, then 10000, 20000, 30000,
                            // 30000.
                            dxgiUpgradeRetryAttempts++;
                            Log($"StreamLoop: sem frames por {dxgiUpgradeRetryTimer.ElapsedMilliseconds}ms — tentando reinit DXGI #{dxgiUpgradeRetryAttempts}");
                            _capture.TryReinitGdi("startup_no_frames");
                            dxgiUpgradeRetryDelayMs = Math.Min(30000, Math.Max(5000, dxgiUpgradeRetryDelayMs * 2));
                            dxgiUpgradeRetryTimer.Restart();
                        }
                        else if (sessSent > 0 && !_capture.IsAccessLostHoldActive)
                        {
                            // CRITICAL: static capture is valid data, not a host outage.
                            // Restarting it causes repeated low-fps/full recovery IDRs and
                            // clears ROI/backpressure state during a quiet period.
                            bool explainedByCaptureWork = _capture.CurrentActivity != ContentActivity.Static ||
                                _capture.CaptureRecoveryActive || CaptureStallOverridePolicy.ShouldOverrideStaticGate(lastVideoAdmissionSw.ElapsedMilliseconds);
                            // A stall recovery needs all of the following. The silence is
                            // explained by capture work (content not static, recovery active, or
                            // the override policy for long silence). It is at least 6500 ms since
                            // the last accepted frame. Recent admission blocks do not account for
                            // the silence. The cooldown has elapsed. The access-lost hold excludes
                            // all of this.
                            if (explainedByCaptureWork &&
                                lastVideoAdmissionSw.ElapsedMilliseconds >= 6500 &&
                                !CaptureStallOverridePolicy.IsSilenceExplainedByTransport(
                                    MillisecondsSinceLastVideoAdmissionBlock(),
                                    stallThresholdMs: 6500) &&
                                lastCaptureRecoverySw.ElapsedMilliseconds >= hostStallCooldownMs)
                            {
                                // A new attempt resets the healthy-capture tracker, so the episode
                                // ends only after fresh sustained frames.
                                hostRecoveryAttempts++;
                                stallRecoveryProgress.Reset();
                                long stalledMs = lastVideoAdmissionSw.ElapsedMilliseconds;
                                Log($"StreamLoop: host frame stall {stalledMs}ms — recovery #{hostRecoveryAttempts} dxgi={(_capture.IsDxgiAvailable ? 1 : 0)} cooldown={hostStallCooldownMs}ms");
                                _qualityTelemetry.Event("host_frame_stall",
                                    $"stalled_ms={stalledMs} attempt={hostRecoveryAttempts} dxgi={(_capture.IsDxgiAvailable ? 1 : 0)} " +
                                    $"sent={sessSent} empty={sessEmpty}");
                                ReportVideoPipelineTelemetry("watchdog_action",
                                    $"host_frame_stall_{stalledMs}ms_attempt_{hostRecoveryAttempts}", 0,
                                    "host_capture_recovery", 0);
                                try
                                {
                                    // The escalation policy can add a backend switch before the
                                    // stall recovery, which is always attempted. Errors are
                                    // logged, and the cooldown update below still runs.
                                    if (CaptureRecoveryEscalationPolicy.ActionForAttempt(hostRecoveryAttempts) ==
                                        CaptureRecoveryAction.ForceBackendSwitch)
                                    {
                                        Log($"StreamLoop: escalada de stall — forcando troca de backend (tentativa {hostRecoveryAttempts})");
                                        _capture.TryReinitGdi($"stall_escalation_attempt_{hostRecoveryAttempts}");
                                    }
                                    _capture.TryRecoverCaptureStall($"host_frame_stall_{stalledMs}ms");
                                }
                                catch (Exception ex) { Log($"StreamLoop host stall recovery ERR: {ex.Message}"); }
                                // Doubles the spacing between recoveries within an episode,
                                // clamped to 1500–12000 ms.
                                hostStallCooldownMs = Math.Min(12000, Math.Max(1500, hostStallCooldownMs * 2));
                                lastCaptureRecoverySw.Restart();
                                // If DXGI is still unavailable after recovery, a reinit is added
                                // using the shared DXGI retry counters, with the same 5000–30000
                                // ms doubling.
                                if (!_capture.IsDxgiAvailable)
                                {
                                    dxgiUpgradeRetryAttempts++;
                                    _capture.TryReinitGdi("dxgi_unavailable_after_stall");
                                    dxgiUpgradeRetryDelayMs = Math.Min(30000, Math.Max(5000, dxgiUpgradeRetryDelayMs * 2));
                                    dxgiUpgradeRetryTimer.Restart();
                                }
                            }
                        }
                    }

                    // Three-second report. Both branches accumulate the quality bucket and reset
                    // the delta baselines. Only detailed mode computes health and emits samples.
                    if (reportTimer.ElapsedMilliseconds >= 3000)
                    {
                        if (!RuntimeDiagnostics.DetailedTelemetryEnabled)
                        {
                            AccumulateQualityBucket(_capture.TargetFps, Environment.TickCount64);
                            _lastReportCap = sessEnc; _lastReportSent = sessSent;
                            _lastReportEmpty = sessEmpty; _lastReportSentBytes = sessBytes;
                            reportTimer.Restart();
                        }
                        else
                        {
                            // Deltas are taken against the previous report's baselines. For
                            // example, 90 frames sent over 3.0 s gives 30 fps, and 1,500,000 bytes
                            // gives 1,500,000 × 8 ÷ 3 ÷ 1000 = 4000 kbps.
                            long dCap = sessEnc - _lastReportCap;
                            long dSent = sessSent - _lastReportSent;
                            long dEmpty = sessEmpty - _lastReportEmpty;
                            long dBytes = sessBytes - _lastReportSentBytes;
                            double elapsed = reportTimer.ElapsedMilliseconds / 1000.0;
                            double actualFps = dSent / elapsed;
                            double outKbps = dBytes * 8.0 / elapsed / 1000.0;
                            var hardware = _hardwareUsage.Latest;
                            AccumulateQualityBucket(_capture.TargetFps, Environment.TickCount64);
                            // Missing audio telemetry becomes a default value, so the fields below
                            // can be read without null checks.
                            var audioCapture = _peer.AudioCaptureTelemetry ?? default;
                            var audioPlayback = _peer.AudioPlaybackTelemetry ?? default;
                            var framePool = FrameBufferPool.GetTelemetrySnapshot();
                            var rtpPool = NortaRel.Media.Rtp.RtpPayloadPool.Shared.Stats;
                            var latency = _peer.CaptureToRenderLatency;
                            var capturePerf = PerfCounter.Snapshot("capture");
                            var conversionPerf = PerfCounter.Snapshot("convert");
                            var codecPerf = PerfCounter.Snapshot("x264");
                            var encodePerf = PerfCounter.Snapshot("encode");
                            // Feeds the latest CPU and GPU load to the capture side.
                            _capture.UpdateHardwareLoad(hardware.ProcessCpuPercent, hardware.GpuPercent, hardware.SystemCpuPercent);
                            string gpuText = hardware.GpuCountersSupported
                                ? $"{hardware.GpuPercent:F1}%/{hardware.GpuDedicatedMemoryMb:F0}MB"
                                : "n/a";
                            // Human-readable log line with cumulative and three-second figures.
                            Log($"StreamLoop tele: cap={sessEnc} sent={sessSent} empty={sessEmpty} " +
                                $"(Δ3s cap={dCap} sent={dSent} empty={dEmpty} fps={actualFps:F1}) " +
                                $"network={_currentBitrate / 1000}k encoder={_capture.EffectiveEncoderBitrate / 1000}k " +
                                $"cpu={hardware.ProcessCpuPercent:F1}% gpu={gpuText} mem={hardware.WorkingSetMb:F0}MB " +
                                $"governor={_capture.TargetFps}fps/{_capture.EncoderThreadCount}t preset={_capture.EncoderPreset} " +
                                $"roi={(_capture.IsRoiActive ? "on" : "off")} " +
                                $"pacer={_peer.VideoPacerQueueCount}pkts/{_peer.VideoPacerQueueDelayMs:F1}ms");
                            // Ages out visual probes before the probe counters are sampled.
                            ExpireVisualProbes(Environment.TickCount64);
                            long lastFeedbackTick = Interlocked.Read(ref _lastNetworkFeedbackTick);
                            // -1 means no network feedback has been seen yet. Such a value does
                            // not trip the 3000 ms warning below.
                            long feedbackAgeMs = lastFeedbackTick > 0 ? Math.Max(0, Environment.TickCount64 - lastFeedbackTick) : -1;
                            // Counts incomplete transmissions since the baseline, floored at zero.
                            long txIncompleteDelta = Math.Max(0, _peer.TxIncompleteFrames - _txIncompleteBaseline);
                            long visualFailures = Interlocked.Read(ref _visualProbeFailures);
                            long visualTimeouts = Interlocked.Read(ref _visualProbeTimeouts);
                            long visualWarnings = Interlocked.Read(ref _visualProbeWarnings);
                            double networkLoss = Volatile.Read(ref _latestNetworkLossFraction);
                            double twccLoss = Volatile.Read(ref _latestTwccLossFraction);
                            long nowTick = Environment.TickCount64;
                            // Stores the latest delta. The tick advances only when the delta grew,
                            // so `txIncompleteAge` measures time since the last increase.
                            long oldTxIncomplete = Interlocked.Exchange(ref _lastTxIncompleteObserved, txIncompleteDelta);
                            if (txIncompleteDelta > oldTxIncomplete) Interlocked.Exchange(ref _lastTxIncompleteTick, nowTick);
                            long visualWarningAge = TelemetryHealthPolicy.AgeMs(nowTick, Interlocked.Read(ref _lastVisualWarningTick));
                            long visualFailureAge = TelemetryHealthPolicy.AgeMs(nowTick, Interlocked.Read(ref _lastVisualFailureTick));
                            long visualTimeoutAge = TelemetryHealthPolicy.AgeMs(nowTick, Interlocked.Read(ref _lastVisualTimeoutTick));
                            long txIncompleteAge = TelemetryHealthPolicy.AgeMs(nowTick, Interlocked.Read(ref _lastTxIncompleteTick));
                            // Visual probe warnings are a local hint, not periodic proof of
                            // corruption: false positives have been observed on ordinary
                            // desktops. Keep them visible for fifteen seconds, but do not force
                            // controller state or an automatic recovery IDR.
                            const long VisualWarningHealthWindowMs = 15_000;
                            // Recency windows: visual warnings count for 15 s. Visual failures,
                            // timeouts and incomplete transmissions count for 30 s.
                            bool recentVisualWarning = TelemetryHealthPolicy.IsRecent(
                                nowTick, Interlocked.Read(ref _lastVisualWarningTick),
                                VisualWarningHealthWindowMs);
                            bool recentVisualFailure = TelemetryHealthPolicy.IsRecent(
                                nowTick, Interlocked.Read(ref _lastVisualFailureTick), 30_000);
                            bool recentVisualTimeout = TelemetryHealthPolicy.IsRecent(
                                nowTick, Interlocked.Read(ref _lastVisualTimeoutTick), 30_000);
                            bool recentTxIncomplete = TelemetryHealthPolicy.IsRecent(
                                nowTick, Interlocked.Read(ref _lastTxIncompleteTick), 30_000);
                            // Growth in full or stale pacer drops since the last report stamps a
                            // severe network fault, which counts for 30 s.
                            long pacerDropFull = _peer.VideoPacerDroppedFull;
                            long pacerDropStale = _peer.VideoPacerDroppedStale;
                            bool severePacerDropsChanged = pacerDropFull > _lastPacerDroppedFullObserved ||
                                pacerDropStale > _lastPacerDroppedStaleObserved;
                            _lastPacerDroppedFullObserved = pacerDropFull;
                            _lastPacerDroppedStaleObserved = pacerDropStale;
                            if (severePacerDropsChanged) _lastSevereNetworkFaultTick = nowTick;
                            bool recentSevereNetworkFault = TelemetryHealthPolicy.IsRecent(
                                nowTick, _lastSevereNetworkFaultTick, 30_000);
                            // Unhealthy at 2% or more loss on either measure, or after a recent
                            // severe fault. Warning at 0.5% or more loss, feedback older than 3000
                            // ms, or RTT of 150 ms or more.
                            bool networkUnhealthy = networkLoss >= 0.02 || twccLoss >= 0.02 || recentSevereNetworkFault;
                            bool networkWarning = networkLoss >= 0.005 || twccLoss >= 0.005 ||
                                feedbackAgeMs > 3000 ||
                                Volatile.Read(ref _latestNetworkRttMs) >= 150;
                            var liveness = _peer.GetTransportLivenessSnapshot();
                            // Combines transport connectivity with the two network flags into a
                            // health label.
                            string connectionHealth = TelemetryHealthPolicy.ConnectionHealth(
                                _peer.IsTransportConnected, networkUnhealthy, networkWarning);
                            // Image health is bad on any recent timeout, incomplete transmission
                            // or visual failure, and warn on a recent warning alone.
                            string imageHealth = recentVisualTimeout ||
                                recentTxIncomplete || recentVisualFailure ? "bad" :
                                recentVisualWarning ? "warn" : "good";
                            // The quality floor holds while bitrate is at or below `BITRATE_MIN`,
                            // fps is 20 or less, and at least 30 frames went out this interval.
                            // The start tick is set once via `CompareExchange`, and any other
                            // sample clears it.
                            if (_currentBitrate <= BITRATE_MIN &&
                                _capture.TargetFps <= 20 && dSent >= 30)
                            {
                                if (Interlocked.Read(ref _qualityFloorSinceTick) == 0)
                                    Interlocked.CompareExchange(ref _qualityFloorSinceTick, nowTick, 0);
                            }
                            else Interlocked.Exchange(ref _qualityFloorSinceTick, 0);
                            long qualityFloorSince = Interlocked.Read(ref _qualityFloorSinceTick);
                            long qualityFloorAge = qualityFloorSince > 0
                                ? Math.Max(0, nowTick - qualityFloorSince) : 0;
                            // For example, a floor that started 20 s ago gives warn. At 60 s it
                            // becomes bad.
                            string videoQualityHealth = qualityFloorAge >= 60_000 ? "bad" :
                                qualityFloorAge >= 15_000 ? "warn" : "good";
                            // An audio fault is any increase in capture errors, decode errors or
                            // overflows since the last report. It counts for 15 s.
                            bool audioFaultDelta = audioCapture.Errors > _lastAudioCaptureErrorsObserved ||
                                audioPlayback.DecodeErrors > _lastAudioDecodeErrorsObserved ||
                                audioPlayback.BufferOverflows > _lastAudioOverflowsObserved;
                            _lastAudioCaptureErrorsObserved = audioCapture.Errors;
                            _lastAudioDecodeErrorsObserved = audioPlayback.DecodeErrors;
                            _lastAudioOverflowsObserved = audioPlayback.BufferOverflows;
                            if (audioFaultDelta) _lastAudioFaultTick = nowTick;
                            bool recentAudioFault = TelemetryHealthPolicy.IsRecent(
                                nowTick, _lastAudioFaultTick, 15_000);
                            // Only recent confirmed underruns affect current audio health.
                            // Missing packets may be ordinary VBR frame period variation.
                            bool recentPlaybackUnderrun = audioPlayback.Started &&
                                audioPlayback.ConfirmedUnderruns > 0 &&
                                audioPlayback.ConfirmedUnderrunAgeMs >= 0 &&
                                audioPlayback.ConfirmedUnderrunAgeMs <= 15_000;
                            // Audio never makes overall health bad, only warn.
                            string audioHealth = recentAudioFault || recentPlaybackUnderrun ? "warn" : "good";
                            // Runtime warns when any of these hits 100: last GC pause in ms,
                            // pending thread-pool items, or MB allocated per second.
                            string runtimeHealth = hardware.LastGcPauseMs >= 100 ||
                                hardware.ThreadPoolPendingCount >= 100 ||
                                hardware.AllocatedMbPerSec >= 100 ? "warn" : "good";
                            // Bad comes only from connection, image or video quality. Audio and
                            // runtime can raise overall health to warn at most.
                            string health = connectionHealth == "bad" || imageHealth == "bad" || videoQualityHealth == "bad" ? "bad" :
                                connectionHealth == "warn" || imageHealth == "warn" ||
                                videoQualityHealth == "warn" || audioHealth == "warn" || runtimeHealth == "warn" ? "warn" : "good";
                            AdaptiveSessionDecision adaptiveDecision;
                            long adaptiveDecisionTick;
                            // Read under the decision lock, so the decision and its tick come from
                            // the same update.
                            lock (_adaptiveDecisionLock)
                            {
                                adaptiveDecision = _lastAdaptiveDecision;
                                adaptiveDecisionTick = _lastAdaptiveDecisionTick;
                            }
                            // -1 when no adaptive decision has been recorded yet.
                            long adaptiveAge = adaptiveDecisionTick > 0
                                ? Math.Max(0, nowTick - adaptiveDecisionTick) : -1;
                            if (RuntimeDiagnostics.DetailedTelemetryEnabled) {
                            // Spaces become underscores, so the reason stays a single `key=value`
                            // token in the sample.
                            string controlReason =
                                string.IsNullOrWhiteSpace(adaptiveDecision.Reason) ? "not_started" :
                                adaptiveDecision.Reason.Replace(' ', '_');
                            // The first matching condition names what is holding quality down,
                            // checked in this order: not started, hysteresis hold, idle, severe
                            // pressure, moderate pressure, unclean evidence, route warm-up.
                            string lowestQualityBlocker = controlReason == "not_started" ? "not_started" :
                                adaptiveDecision.HoldRemainingMs > 0 ? "hysteresis_hold" :
                                !adaptiveDecision.ActiveTraffic ? "idle" :
                                adaptiveDecision.SeverePressure ? "severe_network_pressure" :
                                adaptiveDecision.ModeratePressure ? "network_pressure_observing" :
                                controlReason == "waiting-clean-evidence" ? "feedback_or_queue_not_clean" :
                                controlReason == "route-warmup" ? "route_warmup" : "none";
                            var (sourceWidth, sourceHeight) = _capture.ScreenSize();
                            // Wide single-line sample combining video, network, adaptive
                            // controller, input, latency, audio, memory and health fields.
                            _qualityTelemetry.Event("host_sample",
                                $"actual_fps={SessionQualityTelemetry.F(actualFps)} target_fps={_capture.TargetFps} " +
                                $"source_change_fps={SessionQualityTelemetry.F(_capture.LastSourceChangeFps)} " +
                                $"rate_control_fps={_capture.EncoderRateControlFps} nominal_rc_kbps={_capture.EncoderRateControlBitrate / 1000} " +
                                $"output_kbps={SessionQualityTelemetry.F(outKbps, "F0")} network_kbps={_currentBitrate / 1000} " +
                                $"encoder_kbps={_capture.EffectiveEncoderBitrate / 1000} cap={dCap} sent={dSent} empty={dEmpty} " +
                                $"source_width={sourceWidth} source_height={sourceHeight} " +
                                $"encoded_width={_capture.EncodedWidth} encoded_height={_capture.EncodedHeight} " +
                                $"content_width={_capture.EncodedContentWidth} content_height={_capture.EncodedContentHeight} " +
                                $"content_x={_capture.EncodedContentOffsetX} content_y={_capture.EncodedContentOffsetY} " +
                                $"transport_connected={(_peer.IsTransportConnected ? 1 : 0)} rtp_age_ms={liveness.InboundRtpAgeMs} " +
                                $"data_age_ms={liveness.InboundDataAgeMs} pong_age_ms={liveness.PongAgeMs} " +
                                $"rtt_ms={SessionQualityTelemetry.F(Volatile.Read(ref _latestNetworkRttMs))} loss_pct={SessionQualityTelemetry.F(Volatile.Read(ref _latestNetworkLossFraction) * 100, "F2")} jitter_ms={SessionQualityTelemetry.F(Volatile.Read(ref _latestNetworkJitterMs))} " +
                                $"twcc_delay_var_ms={SessionQualityTelemetry.F(Volatile.Read(ref _latestTwccDelayVariationMs))} " +
                                $"twcc_one_way_qdelay_ms={SessionQualityTelemetry.F(Volatile.Read(ref _latestTwccOneWayQueueDelayMs))} " +
                                $"twcc_confirmed_kbps={SessionQualityTelemetry.F(Volatile.Read(ref _latestTwccConfirmedBitrateBps) / 1000, "F0")} " +
                                $"twcc_inflight_bytes={Interlocked.Read(ref _latestTwccBytesInFlight)} twcc_acked_bytes={Interlocked.Read(ref _latestTwccAcknowledgedBytes)} " +
                                $"twcc_loss_pct={SessionQualityTelemetry.F(Volatile.Read(ref _latestTwccLossFraction) * 100, "F2")} twcc_recv={Volatile.Read(ref _latestTwccReceivedCount)} twcc_lost={Volatile.Read(ref _latestTwccLostCount)} " +
                                $"feedback_age_ms={feedbackAgeMs} feedback_seen={Volatile.Read(ref _networkFeedbackSeen)} " +
                                $"pacer_packets={_peer.VideoPacerQueueCount} pacer_priority={_peer.VideoPacerPriorityCount} pacer_ms={SessionQualityTelemetry.F(_peer.VideoPacerQueueDelayMs)} pacing_factor={SessionQualityTelemetry.F(_peer.VideoPacerFactor, "F2")} cwnd_bytes={_peer.VideoCongestionWindowBytes} transport_inflight_bytes={_peer.VideoBytesInFlight} video_admission_skips={Interlocked.Read(ref _videoAdmissionSkips)} frame_admission_estimate_bytes={EffectiveNormalFrameAdmissionEstimateBytes()} " +
                                $"pacer_drop_stale={_peer.VideoPacerDroppedStale} pacer_drop_full={_peer.VideoPacerDroppedFull} " +
                                $"pacer_drop_rtx={_peer.VideoPacerDroppedPriority} pacer_drop_superseded={_peer.VideoPacerDroppedSuperseded} " +
                                $"pacer_drop_superseded_frames={_peer.VideoPacerDroppedSupersededFrames} pacer_drop_stale_frames={_peer.VideoPacerDroppedStaleFrames} frames_drop_before_packetization={_peer.VideoFramesDroppedBeforePacketization} " +
                                $"tx_incomplete_frames={txIncompleteDelta} working_set_mb={SessionQualityTelemetry.F(hardware.WorkingSetMb, "F0")} cpu_pct={SessionQualityTelemetry.F(hardware.ProcessCpuPercent)} gpu_pct={SessionQualityTelemetry.F(hardware.GpuPercent)} " +
                                $"roi={(_capture.IsRoiActive ? 1 : 0)} threads={_capture.EncoderThreadCount} scaler={_capture.EncoderScaler} worker_capacity_fps={SessionQualityTelemetry.F(_capture.MeasuredWorkerCapacityFps)} worker_capacity_smoothed_fps={SessionQualityTelemetry.F(_capture.SmoothedWorkerCapacityFps)} worker_capacity_low_fps={SessionQualityTelemetry.F(_capture.LowWorkerCapacityFps)} worker_capacity_safe_fps={SessionQualityTelemetry.F(_capture.SafeWorkerCapacityFps)} scale_avg_ms={SessionQualityTelemetry.F(_capture.AverageScaleMs)} x264_avg_ms={SessionQualityTelemetry.F(_capture.AverageCodecMs)} " +
                                $"visual_probes_sent={Interlocked.Read(ref _visualProbesSent)} visual_results={Interlocked.Read(ref _visualProbeResults)} visual_pending={_pendingVisualProbes.Count} visual_timeouts={visualTimeouts} visual_warnings={visualWarnings} visual_failures={visualFailures} visual_good_streak={Volatile.Read(ref _consecutiveVisualGoodResults)} visual_warning_age_ms={visualWarningAge} visual_failure_age_ms={visualFailureAge} visual_timeout_age_ms={visualTimeoutAge} tx_incomplete_age_ms={txIncompleteAge} connection_health={connectionHealth} image_health={imageHealth} video_quality_health={videoQualityHealth} quality_floor_age_ms={qualityFloorAge} controller=free_bandwidth_queue adapt_state={adaptiveDecision.ControlState} adapt_reason={controlReason} adapt_blocker={lowestQualityBlocker} adapt_age_ms={adaptiveAge} adapt_target_kbps={adaptiveDecision.NetworkBitrateBps / 1000} adapt_encoder_budget_kbps={adaptiveDecision.EncoderBudgetBps / 1000} adapt_target_fps={adaptiveDecision.TargetFps} adapt_util_pct={SessionQualityTelemetry.F(adaptiveDecision.Utilization * 100, "F0")} adapt_qdelay_ms={SessionQualityTelemetry.F(adaptiveDecision.QueueDelayMs)} adapt_confirmed_kbps={SessionQualityTelemetry.F(adaptiveDecision.ConfirmedBitrateBps / 1000, "F0")} adapt_inflight_bytes={adaptiveDecision.BytesInFlight} adapt_ref_window_bytes={adaptiveDecision.ReferenceWindowBytes} adapt_inflight_ratio={SessionQualityTelemetry.F(adaptiveDecision.InFlightRatio, "F2")} adapt_worker_capacity_fps={SessionQualityTelemetry.F(adaptiveDecision.SmoothedWorkerCapacityFps)} adapt_worker_supported_fps={adaptiveDecision.WorkerSupportedFps} adapt_clean_network_samples={adaptiveDecision.CleanNetworkSamples} adapt_clean_fps_samples={adaptiveDecision.CleanFpsSamples} adapt_moderate_samples={adaptiveDecision.ModerateSamples} adapt_hold_ms={adaptiveDecision.HoldRemainingMs} adapt_active={(adaptiveDecision.ActiveTraffic ? 1 : 0)} adapt_moderate={(adaptiveDecision.ModeratePressure ? 1 : 0)} adapt_severe={(adaptiveDecision.SeverePressure ? 1 : 0)} " +
                                $"input_ack_sent={Interlocked.Read(ref _inputAcksSent)} input_apply_failures={Interlocked.Read(ref _inputApplyFailures)} input_host_coalesced={Interlocked.Read(ref _inputHostCoalesced)} input_host_queue_p95_ms={SessionQualityTelemetry.F(_inputHostQueueLatency.Snapshot(false).P95)} input_agent_p95_ms={SessionQualityTelemetry.F(_inputAgentLatency.Snapshot(false).P95)} input_render_bound={Interlocked.Read(ref _inputRenderBound)} input_render_completed={Interlocked.Read(ref _inputRenderCompleted)} input_render_expired={Interlocked.Read(ref _inputRenderExpired)} input_apply_to_render_p95_ms={SessionQualityTelemetry.F(_inputApplyToRenderLatency.Snapshot(false).P95)} capture_p95_ms={capturePerf.P95} scale_p95_ms={conversionPerf.P95} x264_p95_ms={codecPerf.P95} encode_p95_ms={encodePerf.P95} capture_to_render_p50_ms={SessionQualityTelemetry.F(latency.P50)} capture_to_render_p95_ms={SessionQualityTelemetry.F(latency.P95)} capture_to_render_p99_ms={SessionQualityTelemetry.F(latency.P99)} rtp_gap_events={_peer.RxGapEventsTotal} rtp_late_after_finalize={_peer.RxLateAfterFinalizeTotal} " +
                                $"audio_capture_started={(audioCapture.Started ? 1 : 0)} audio_mode={audioCapture.Mode} mic_muted={(audioCapture.MicMuted ? 1 : 0)} has_mic={(audioCapture.HasMic ? 1 : 0)} audio_frames={audioCapture.FramesEncoded} audio_errors={audioCapture.Errors} audio_silence_loop={audioCapture.SilenceLoopbackFrames} audio_silence_mic={audioCapture.SilenceMicFrames} audio_loop_buffer_ms={SessionQualityTelemetry.F(audioCapture.LoopbackBufferMs)} audio_mic_buffer_ms={SessionQualityTelemetry.F(audioCapture.MicBufferMs)} audio_loop_trim_samples={audioCapture.LoopbackTrimmedSamples} audio_mic_trim_samples={audioCapture.MicTrimmedSamples} audio_loop_restarts={audioCapture.LoopbackRestarts} audio_mic_restarts={audioCapture.MicRestarts} " +
                                $"audio_playback_started={(audioPlayback.Started ? 1 : 0)} audio_playback_buffer_ms={SessionQualityTelemetry.F(audioPlayback.PlaybackBufferMs)} audio_playback_jitter_target_ms={audioPlayback.JitterTargetMs} audio_playback_jitter_floor_ms={audioPlayback.JitterLearnedFloorMs} audio_playback_jitter_underrun_age_ms={audioPlayback.JitterUnderrunAgeMs} audio_playback_jitter_hold_ms={audioPlayback.JitterFloorHoldRemainingMs} audio_playback_low_buffer={audioPlayback.PotentialUnderruns} audio_playback_underruns={audioPlayback.ConfirmedUnderruns} audio_playback_underrun_bytes={audioPlayback.ConfirmedUnderrunBytes} audio_playback_underrun_age_ms={audioPlayback.ConfirmedUnderrunAgeMs} audio_playback_primed={(audioPlayback.PlaybackPrimed ? 1 : 0)} audio_playback_rebuffering={(audioPlayback.Rebuffering ? 1 : 0)} audio_playback_rebuffers={audioPlayback.Rebuffers} audio_playback_rebuffer_recoveries={audioPlayback.RebufferRecoveries} audio_playback_rebuffer_age_ms={audioPlayback.RebufferAgeMs} audio_playback_overflows={audioPlayback.BufferOverflows} audio_playback_latency_trims={audioPlayback.LatencyTrims} audio_playback_latency_trimmed_bytes={audioPlayback.LatencyTrimmedBytes} " +
                                $"private_mb={SessionQualityTelemetry.F(hardware.PrivateMemoryMb, "F0")} gc_heap_mb={SessionQualityTelemetry.F(hardware.GcHeapMb, "F0")} gc_fragmented_mb={SessionQualityTelemetry.F(hardware.GcFragmentedMb, "F0")} gc_committed_mb={SessionQualityTelemetry.F(hardware.GcCommittedMb, "F0")} pool_rents={framePool.Rents} pool_returns={framePool.Returns} pool_in_use={framePool.OutstandingBuffers} pool_in_use_mb={SessionQualityTelemetry.F(framePool.OutstandingBytes / 1048576.0)} pool_peak_in_use={framePool.PeakOutstandingBuffers} pool_peak_mb={SessionQualityTelemetry.F(framePool.PeakOutstandingBytes / 1048576.0)} pool_largest_mb={SessionQualityTelemetry.F(framePool.LargestBufferBytes / 1048576.0)} pool_rented_mb_total={SessionQualityTelemetry.F(framePool.TotalRentedBytes / 1048576.0)} rtp_pool_created={rtpPool.Created} rtp_pool_reused={rtpPool.Reused} rtp_pool_returned={rtpPool.Returned} rtp_pool_discarded={rtpPool.Discarded} alloc_mb_s={SessionQualityTelemetry.F(hardware.AllocatedMbPerSec)} gen0={hardware.Gen0Collections} gen1={hardware.Gen1Collections} gen2={hardware.Gen2Collections} gc_pause_pct={SessionQualityTelemetry.F(hardware.GcPausePercent)} gc_last_pause_ms={SessionQualityTelemetry.F(hardware.LastGcPauseMs)} process_threads={hardware.ProcessThreadCount} handles={hardware.HandleCount} threadpool_threads={hardware.ThreadPoolThreadCount} threadpool_pending={hardware.ThreadPoolPendingCount} threadpool_completed_s={SessionQualityTelemetry.F(hardware.ThreadPoolCompletedPerSec)} audio_health={audioHealth} runtime_health={runtimeHealth} health={health} present_without_metadata={_capture.MetadataLessPresentationFrames}");
                            // Compact subset of the sample, used for anomaly recording.
                            string anomalyDetail =
                                $"health={health} fps={actualFps:F1} target_fps={_capture.TargetFps} " +
                                $"bitrate_kbps={_currentBitrate / 1000} rtt_ms={Volatile.Read(ref _latestNetworkRttMs):F1} " +
                                $"pacer_ms={_peer.VideoPacerQueueDelayMs:F1} e2e_p95_ms={latency.P95:F1} " +
                                $"input_agent_p95_ms={_inputAgentLatency.Snapshot(false).P95:F1}";
                            // Every detailed sample is recorded. Only a bad one triggers.
                            AnomalyTelemetryRecorder.Record("host_sample", anomalyDetail);
                            if (health == "bad")
                            {
                                // A bad sample is a hint; the telemetry service decides whether
                                // a durable incident/collection is justified.
                                AnomalyTelemetryRecorder.Trigger("host_health_bad", anomalyDetail,
                                    _peer.TelemetrySessionId);
                            }
                            // Pool pressure means discards exceed 5% of reuses. For example, with
                            // 1000 reuses, 51 discards qualifies. The `else` binds to this `if`,
                            // so the quality-floor trigger is skipped in samples where pool
                            // pressure was recorded.
                            if (rtpPool.Discarded > 0 && rtpPool.Discarded > rtpPool.Reused / 20)
                                AnomalyTelemetryRecorder.Record("rtp_pool_pressure",
                                    $"created={rtpPool.Created} reused={rtpPool.Reused} discarded={rtpPool.Discarded}");
                            // Sustained quality floor is autonomous-investigation evidence, not
                            // a successful recovery. Keep collecting until the source clears.
                            else if (qualityFloorAge >= 15_000)
                                AnomalyTelemetryRecorder.Trigger("video_quality_floor", anomalyDetail,
                                    _peer.TelemetrySessionId);
                            }

                            // Baselines are reset, so the next deltas cover only the next
                            // interval.
                            _lastReportCap = sessEnc; _lastReportSent = sessSent;
                            _lastReportEmpty = sessEmpty; _lastReportSentBytes = sessBytes;
                            reportTimer.Restart();
                        }
                    }

                    // Capture-to-transport realtime loop. DXGI itself may be 30/60fps
                    // while the dynamic target remains 15fps; sleep until the governed
                    // interval elapses, but return immediately if the viewer asks for
                    // an IDR or the connection state changes.
                    long workMs = loopTimer.ElapsedMilliseconds;
                    // A pass that reached here with a frame has already sent it, so the target is
                    // 0 and there is no wait. Empty passes wait the target delay minus work time.
                    // For example, 66 ms minus 10 ms of work gives a 56 ms wait.
                    int delayMs = (frame != null ? 0 : _capture.TargetDelayMs) - (int)workMs;
                    if (delayMs > 0)
                    {
                        // Ignore stale key-frame bits; the CaptureLoop will deliver
                        // a fresh request or change event if needed.
                        _inputSignal.Reset();
                        // The reset comes before the version check. A frame published after the
                        // pass began skips the wait, and one published after the check still sets
                        // the signal and ends it.
                        if (Interlocked.Read(ref _encodedFrameReadyVersion) == encodedReadySnapshot)
                        _inputSignal.Wait(delayMs, ct);
                    }
                }
                finally
                {
                    // Returns the frame on every path, including skipped sends and exceptions.
                    frame?.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation observed in any wait ends the loop with this reason.
                exitReason = "cancelled";
                Log("StreamLoop cancelled");
                break;
            }
            catch (Exception ex)
            {
                Log($"StreamLoop error: {ex.Message}");
                // Pauses briefly before the next pass after an unexpected error. The frame was
                // already disposed by the inner `finally`.
                Thread.Sleep(50);
            }
        }
        // Marks the loop as exited before any disconnect notification is sent.
        Volatile.Write(ref _streamLoopExited, 1);
        Log($"StreamLoop EXIT (cap={sessEnc} sent={sessSent} reason={exitReason} established={_peer.IsEstablished})");
        // Any exit while still established is abnormal: notify so the viewer can re-run the
        // reconnect state machine.
        if (!ct.IsCancellationRequested && Volatile.Read(ref _disposed) == 0 &&
            _peer.IsEstablished)
        {
            // An exit while still established, not cancelled and not disposed is recorded and
            // triggered as an anomaly. The peer is then notified with the current session epoch,
            // and notify errors are only logged.
            _qualityTelemetry.Event("host_stream_loop_abnormal_exit",
                $"reason={exitReason} cap={sessEnc} sent={sessSent} established=1");
            AnomalyTelemetryRecorder.Trigger("host_stream_loop_abnormal_exit",
                $"reason={exitReason} cap={sessEnc} sent={sessSent}", _peer.TelemetrySessionId);
            try { _peer.NotifyPeerDisconnected("host stream loop exited while established: " + exitReason, _sessionEpoch); }
            catch (Exception ex) { Log("StreamLoop abnormal exit notify ERR: " + ex.Message); }
        }
        else if (!ct.IsCancellationRequested && Volatile.Read(ref _disposed) == 0 &&
                 !_peer.IsEstablished && !_peer.IsRecoverableDisconnect)
        {
            // Not established AND terminal — forcing PeerDisconnected.
            // Skipping when IsRecoverableDisconnect is true prevents a race where a refresh
            // is in progress and HandleReconnectResult hasn't yet transitioned back to
            // WaitingReconnect: forcing disconnect here would cause the viewer to see a
            // black-screen/exit state during the brief refresh window.
            Log("StreamLoop: peer not established on exit (terminal) - forcing PeerDisconnected");
            // Terminal exit that was not cancelled or disposed. The disconnect is notified with
            // the session epoch, and errors are logged.
            try { _peer.NotifyPeerDisconnected("StreamLoop: IsEstablished=false on exit", _sessionEpoch); }
            catch (Exception ex) { Log($"StreamLoop NotifyPeerDisconnected ERR: {ex.Message}"); }
        }
    }
}
