/*
 * Decides how to respond when remote video fails to start or freezes, and how to carry a session
 * across a local network change. CheckVideoStallWatchdog samples decode, render and transport
 * counters on each call. Before the first rendered frame it follows a startup recovery ladder;
 * after that it follows a runtime one of decoder restart, safe mode, producer recovery, reconnect
 * or flush plus keyframe. Steps move forward through Interlocked stage and flag fields and
 * sliding-window circuits. OnNetworkChanged records a transition, skips any pending reconnect
 * backoff that WaitReconnectDelayAsync is waiting on, and runs a single bounded probation loop
 * that keeps, replaces or tears down the route.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NortaRel.Media.Video;
using NortaRel.Services;
using NortaRel.Core;
using AppImage = System.Windows.Controls.Image;

namespace NortaRel.Views
{
    public partial class ViewerWindow : Window
    {
        /// <summary>
        /// Watchdog periodico (10s): recupera frames presos e solicita reconexao
        /// quando congelamento prolongado. So age depois do primeiro frame.
        /// </summary>
        private void CheckVideoStallWatchdog()
        {
            // Any exception thrown while evaluating or acting is caught below and only its message
            // is logged, so one failing check never escapes to the caller.
            try
            {
                // Nothing is reset on these early exits: stage fields, evidence ticks and backoff
                // keep their values until a later call finds the session established and not yet
                // handled as disconnected.
                if (_isMinimized || !_peer.IsEstablished || Volatile.Read(ref _disconnectHandled) != 0)
                    return;

                // The epoch is captured before any sampling so that DecisionStillCurrent can
                // reject an action if the peer moved to a new session while this call was
                // deciding.
                int watchdogPeerEpoch = _peer.CurrentSessionEpoch;
                // Once a stall reconnect has been requested, every later call stops here. This
                // method clears the flag itself only when the reconnect decision turns stale just
                // before teardown.
                if (Volatile.Read(ref _stallReconnectRequested) != 0)
                    return;

                // A single monotonic millisecond sample is used for every age and window computed
                // in this call, so all comparisons share one reference point.
                long now = Environment.TickCount64;

                // With zero rendered frames the startup path runs and always returns at its end,
                // so the runtime stall logic below never sees a stream that has not rendered yet.
                if (Interlocked.Read(ref _streamRenderedFrames) == 0)
                {
                    var startupTiming = _peer.ConnectionTiming;
                    int startupStage = Volatile.Read(ref _startupRecoveryStage);
                    long startupStageStartedTick = Volatile.Read(ref _startupRecoveryStartedTick);
                    // The stage age is 0 when no startup stage has started (tick 0). Example:
                    // stage started at 1000 and now is 4500, so the age is 3500 ms.
                    long startupStageElapsedMs = startupStageStartedTick > 0
                        ? Math.Max(0, now - startupStageStartedTick)
                        : 0;
                    var startupLiveness = _peer.GetTransportLivenessSnapshot();
                    // Missing packets are counted against the per-stream baseline and clamped at
                    // zero. Example: total 120 with baseline 100 gives 20, and baseline 130 gives
                    // 0. The UDP check ignores case, so "UDP" also counts.
                    var startupSample = new StartupVideoRecoverySample(
                        _peer.IsEstablished,
                        startupTiming.AttemptElapsedMs,
                        startupTiming.ControlChannelOpenedMs,
                        startupTiming.FirstVideoRtpMs,
                        Volatile.Read(ref _firstDecodedAttemptMs),
                        StreamRenderedFrames: 0,
                        startupStage,
                        startupStageElapsedMs,
                        startupLiveness.InboundRtpAgeMs,
                        startupLiveness.InboundDataAgeMs,
                        _peer.GetVideoTransportDiagnosticSnapshot().RxLastFrameAgeMs,
                        Math.Max(0, _peer.RxMissingEstimatedTotal - _streamRxMissingBaseline),
                        IsUdpPath: string.Equals(
                            _peer.GetActiveIceProtocol(),
                            "udp",
                            StringComparison.OrdinalIgnoreCase),
                        _peer.GetVideoTransportDiagnosticSnapshot().RxRtpPackets);

                    // The policy returns one action per call. Any value without a case here falls
                    // through the switch and the method returns without acting.
                    switch (StartupVideoRecoveryPolicy.Evaluate(startupSample))
                    {
                        case StartupVideoRecoveryAction.RequestRemoteRecovery:
                            // Remote recovery is throttled so that at most one request goes out
                            // every five seconds, even across racing calls.
                            if (TryAdmitStartupRemoteRecovery(now))
                            {
                                // Waiting time is counted from control channel open when that is
                                // known. Example: attempt 9000 ms and control opened at 2000 ms
                                // gives 7000; with control at 0 it stays 9000.
                                long controlAttemptMs = startupTiming.ControlChannelOpenedMs > 0
                                    ? Math.Max(0, startupTiming.AttemptElapsedMs - startupTiming.ControlChannelOpenedMs)
                                    : startupTiming.AttemptElapsedMs;
                                bool noRtp = startupTiming.FirstVideoRtpMs <= 0;
                                // The cause follows pipeline order: no video RTP yet, then RTP but
                                // nothing decoded, otherwise decoded but not rendered.
                                string startupCause = noRtp ? "no_rtp"
                                    : startupSample.FirstDecodedMs <= 0 ? "no_decode" : "no_render";
                                // no_rtp_ms carries the waiting time only for the no_rtp cause and
                                // is 0 for the decode and render causes.
                                long noRtpMs = noRtp ? controlAttemptMs : 0;
                                _peer.ReportConnectionRecovery(
                                    "video_recovery_requested",
                                    $"action=startup_capture reason={startupCause} elapsed_ms={controlAttemptMs}");
                                _qualityTelemetry.Event(
                                    "startup_recovery",
                                    $"action=request_remote_capture cause={startupCause} waiting_ms={controlAttemptMs} no_rtp_ms={noRtpMs}");
                                ReportVideoPipelineTelemetry(
                                    "startup_recovery",
                                    $"request_remote_capture_{startupCause}_{controlAttemptMs}ms");
                                // The send task is discarded, so a failed send is not observed
                                // here. The keyframe request that follows is issued whatever
                                // happens to the message.
                                _ = _peer.SendJsonAsync(new
                                {
                                    type = "video_startup_recovery",
                                    reason = noRtp ? "viewer_startup_no_rtp_early" : "viewer_startup_" + startupCause,
                                    elapsedMs = noRtpMs,
                                    stallMs = controlAttemptMs,
                                    appVersion = BuildInfo.Version
                                });
                                _peer.RequestKeyframe();
                            }
                            break;

                        // Braces scope this case's locals. A denied reconnect drops to remote
                        // recovery, which is still subject to the five-second throttle.
                        case StartupVideoRecoveryAction.ReconnectTransport:
                        {
                            // The circuit counts reconnects per 120 s window. When it refuses, the
                            // session is kept and only the remote side is asked for capture
                            // recovery and a keyframe.
                            if (!TryAdmitStartupTransportReconnect(now, startupSample))
                            {
                                if (TryAdmitStartupRemoteRecovery(now))
                                {
                                    _qualityTelemetry.Event(
                                        "startup_recovery",
                                        $"action=reconnect_suppressed_circuit attempt_ms={startupTiming.AttemptElapsedMs}");
                                    ReportVideoPipelineTelemetry(
                                        "startup_recovery",
                                        $"reconnect_suppressed_circuit_attempt_{startupTiming.AttemptElapsedMs}ms");
                                    _ = _peer.SendJsonAsync(new
                                    {
                                        type = "video_startup_recovery",
                                        reason = "viewer_startup_no_rtp_circuit_open",
                                        elapsedMs = startupTiming.AttemptElapsedMs,
                                        appVersion = BuildInfo.Version
                                    });
                                    _peer.RequestKeyframe();
                                }
                                break;
                            }

                            // Only the first caller to set this flag tears the transport down.
                            // This method never clears it, so later ReconnectTransport results
                            // break out without acting.
                            if (Interlocked.Exchange(ref _startupTransportReconnectTriggered, 1) == 0)
                            {
                                // This classifies the stall as a lossy first frame or as no RTP.
                                // Example: attempt 40000 ms, first RTP at 12000, frame age -1
                                // (none rebuilt) and 3 missing packets gives 28000 ≥ 25000, so
                                // "frame timeout".
                                bool incompleteFrame = StartupVideoRecoveryPolicy.IsIncompleteUdpFirstFrame(startupSample)
                                    || (startupSample.MissingVideoPackets > 0
                                        && (startupSample.LastReconstructedFrameAgeMs >= 25000
                                        || (startupSample.LastReconstructedFrameAgeMs < 0
                                            && startupTiming.FirstVideoRtpMs > 0
                                            && startupTiming.AttemptElapsedMs - startupTiming.FirstVideoRtpMs >= 25000)));
                                // The reason text is passed to the TCP retry policy and to the
                                // teardown registry as well as to telemetry, so changing the
                                // wording can change what those receive.
                                string reason = incompleteFrame ? "startup video frame timeout" : "startup video RTP timeout";
                                _qualityTelemetry.Event(
                                    "startup_recovery",
                                    $"action=reconnect_{(incompleteFrame ? "lossy_rtp" : "no_rtp")} " +
                                    $"attempt_ms={startupTiming.AttemptElapsedMs} missing={startupSample.MissingVideoPackets} " +
                                    $"frame_age_ms={startupSample.LastReconstructedFrameAgeMs}");
                                ReportVideoPipelineTelemetry(
                                    "startup_recovery",
                                    $"reconnect_{(incompleteFrame ? "lossy_rtp" : "no_rtp")}_attempt_{startupTiming.AttemptElapsedMs}ms");
                                // The active protocol is read once so that the retry policy and
                                // the teardown record see the same value.
                                var startupTransportNow = _peer.GetActiveIceProtocol();
                                if (TransportEscalationPolicy.ShouldRetryPreferredTcpAfterStartupNoRtp(
                                    reason,
                                    startupTransportNow,
                                    _peer.PreferTcpTransport,
                                    Volatile.Read(ref _tcpStartupNoRtpRetryConsumed) != 0))
                                {
                                    // One clean retry of the remembered TCP route before
                                    // spending the host's traversal/slot budget elsewhere:
                                    // the control channel is already proven for this class of
                                    // endpoint, while UDP-first may still be the node causing
                                    // the dead video.
                                    _qualityTelemetry.Event("transport_escalation", "preserve_prior_route=1 startup_tcp_no_rtp=1");
                                }
                                else
                                {
                                    // The teardown is registered against the remote profile key
                                    // with the protocol in use and the transport history context.
                                    MainWindow.RegisterVideoDeadTeardown(
                                        _peer.RemoteProfileKey,
                                        reason,
                                        startupTransportNow,
                                        _peer.TransportHistoryContext);
                                }
                                // The disconnect is raised in both branches and uses the peer's
                                // current epoch at this moment, not the one sampled at the start
                                // of the call.
                                _peer.NotifyPeerDisconnected(reason, _peer.CurrentSessionEpoch);
                            }
                            break;
                        }

                        case StartupVideoRecoveryAction.RestartDecoderSoftware:
                            // The CAS from stage 0 to 1 makes the software decoder restart happen
                            // once; a stage already past 0 skips it.
                            if (Interlocked.CompareExchange(ref _startupRecoveryStage, 1, 0) == 0)
                            {
                                // Resetting the stage start tick makes the next policy evaluation
                                // measure elapsed time from this restart.
                                Volatile.Write(ref _startupRecoveryStartedTick, now);
                                bool restarted;
                                // The decoder is restarted under _decoderLock, the same lock the
                                // runtime restart and flush paths take. With no decoder, restarted
                                // stays false.
                                lock (_decoderLock)
                                    restarted = _decoder?.RestartInSoftware("startup_rtp_without_decode") == true;
                                _peer.RequestKeyframe();
                                string decoderEvent =
                                    $"decoder_software_success_{(restarted ? 1 : 0)}";
                                _qualityTelemetry.Event("startup_recovery", decoderEvent);
                                ReportVideoPipelineTelemetry("startup_recovery", decoderEvent);
                            }
                            break;

                        case StartupVideoRecoveryAction.DisableGpuPresenter:
                            // The presenter step runs only when the stage guard admits the
                            // advance, so repeated DisableGpuPresenter results act once.
                            if (TryAdvanceStartupRecoveryToPresenter())
                            {
                                Volatile.Write(ref _startupRecoveryStartedTick, now);
                                // The presenter-disabled flag is set before GPU output is turned
                                // off in the decoder.
                                Volatile.Write(ref _gpuPresenterDisabled, 1);
                                lock (_decoderLock)
                                    _decoder?.DisableGpuOutput();
                                try
                                {
                                    // Disposal is queued to the window's dispatcher at Send
                                    // priority. InvalidOperationException from queuing or from
                                    // Dispose is ignored so that the keyframe and telemetry steps
                                    // still run.
                                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                                    {
                                        try { _gpuPresenter?.Dispose(); }
                                        catch (InvalidOperationException) { }
                                        // The field is cleared even if Dispose threw, so the
                                        // presenter is not reused.
                                        _gpuPresenter = null;
                                    }));
                                }
                                catch (InvalidOperationException) { }
                                _peer.RequestKeyframe();
                                _qualityTelemetry.Event("startup_recovery", "presenter_disabled_writeable_bitmap");
                                ReportVideoPipelineTelemetry(
                                    "startup_recovery",
                                    "presenter_disabled_writeable_bitmap");
                            }
                            break;

                        case StartupVideoRecoveryAction.EnterSafeMode:
                            // Safe mode is entered once per flag. The reason records the startup
                            // stage reached, and 0 is passed as the rendered-frame count because
                            // nothing has rendered.
                            if (Interlocked.CompareExchange(ref _startupSafeModeTriggered, 1, 0) == 0)
                            {
                                ActivateSessionVideoFallback(
                                    SessionVideoFallbackComponents.All,
                                    "startup_recovery_exhausted_stage_" + startupStage,
                                    0);
                            }
                            break;
                    }
                    return;
                }

                // The decoded count and the last decode tick are sampled together.
                // DecisionStillCurrent compares both later to detect progress made during this
                // call.
                long sampledDecodedFrames = Interlocked.Read(ref _streamDecodedFrames);
                long lastDecoded = Volatile.Read(ref _lastDecodedTick);

                // This local function reports false once a frame decodes, the decode tick moves or
                // the session epoch changes. Every side effect below checks it first, so late
                // progress cancels the action.
                bool DecisionStillCurrent() => VideoStallEvidencePolicy.IsDecisionCurrent(
                    lastDecoded,
                    Volatile.Read(ref _lastDecodedTick),
                    sampledDecodedFrames,
                    Interlocked.Read(ref _streamDecodedFrames),
                    watchdogPeerEpoch,
                    _peer.CurrentSessionEpoch);

                // Example: last decode at 12000 and now 19500 gives decodedAgeMs 7500. A decode
                // tick ahead of now clamps to 0.
                long decodedAgeMs = Math.Max(0, now - lastDecoded);
                // Frames the router received since the last decode, clamped at zero. A large value
                // with no decodes points at the decoder rather than the network.
                long receivedDelta = Math.Max(
                    0,
                    Interlocked.Read(ref _streamReceivedFrames)
                        - Interlocked.Read(ref _streamReceivedAtLastDecode));
                // An input wait is counted only when visual input was marked after the last
                // decode; otherwise it is -1. Example: input at 5000, decode at 4000, now 7000
                // gives 2000.
                long inputTick = Volatile.Read(ref _lastVisualInputTick);
                long expectedInputWaitMs = inputTick > lastDecoded
                    ? Math.Max(0, now - inputTick)
                    : -1;
                var liveness = _peer.GetTransportLivenessSnapshot();
                var transport = _peer.GetVideoTransportDiagnosticSnapshot();
                // The policy picks the inbound video age from the RTP age and the transport's
                // last-frame age. Negative values stand for unknown ages.
                long inboundVideoAgeMs = VideoStallEvidencePolicy.SelectInboundVideoAgeMs(
                    liveness.InboundRtpAgeMs,
                    transport.RxLastFrameAgeMs);
                // The control age is the fresher of data and pong ages, ignoring negative
                // (unknown) values, and is -1 only when both are unknown.
                long controlAgeMs = MinNonNegative(
                    liveness.InboundDataAgeMs,
                    liveness.PongAgeMs);
                int stage = Volatile.Read(ref _runtimeStallRecoveryStage);
                long stageStartedTick = Volatile.Read(ref _runtimeStallRecoveryStartedTick);
                long stageElapsedMs = stageStartedTick > 0
                    ? Math.Max(0, now - stageStartedTick)
                    : 0;
                // Reading the count also restarts the 90 s window when it has expired, so this
                // call can reset the circuit.
                int recentStallReconnects = RecentStallReconnectCount(now);
                // The candidate case is fresh RTP arriving while decoding has stalled beyond the
                // threshold, which suggests a local decode problem.
                bool suppressionCandidate = inboundVideoAgeMs >= 0
                    && inboundVideoAgeMs <= SessionTuning.ActiveRtpFreshnessMs
                    && decodedAgeMs >= SessionTuning.ActiveRtpDecodeStallThresholdMs;
                // long.MaxValue means there is no active-RTP stall evidence for the policy in this
                // call.
                long activeRtpStallEvidenceAgeMs = long.MaxValue;
                if (suppressionCandidate)
                {
                    long startedTick = Interlocked.Read(ref _activeRtpStallEvidenceStartedTick);
                    // The first observation stamps the start tick by CAS. Re-reading afterwards
                    // picks up the winner's tick if another thread stamped it first.
                    if (startedTick <= 0)
                    {
                        Interlocked.CompareExchange(
                            ref _activeRtpStallEvidenceStartedTick,
                            now,
                            startedTick);
                        startedTick = Interlocked.Read(ref _activeRtpStallEvidenceStartedTick);
                    }

                    // Example: evidence started at 10000 and now is 16000, so the evidence age is
                    // 6000 ms.
                    activeRtpStallEvidenceAgeMs = Math.Max(0, now - startedTick);
                }
                else
                {
                    // Any break in the evidence resets the start tick, so the evidence age counts
                    // again from zero next time.
                    Interlocked.Exchange(ref _activeRtpStallEvidenceStartedTick, 0);
                }

                var action = VideoStallDecisionPolicy.Evaluate(
                    new VideoStallDecisionSample(
                        decodedAgeMs,
                        inboundVideoAgeMs,
                        controlAgeMs,
                        expectedInputWaitMs,
                        liveness.ControlChannelOpen,
                        stage,
                        stageElapsedMs,
                        recentStallReconnects,
                        activeRtpStallEvidenceAgeMs,
                        HasDecodedFrames: Interlocked.Read(ref _streamRenderedFrames) > 0,
                        RouterFramesDelta: receivedDelta,
                        PreferUdpTransport: string.Equals(
                            _peer.GetActiveIceProtocol(),
                            "udp",
                            StringComparison.OrdinalIgnoreCase),
                        TransportRxLastFrameAgeMs: transport.RxLastFrameAgeMs,
                        MissingVideoPackets: Math.Max(0, _peer.RxMissingEstimatedTotal - _streamRxMissingBaseline),
                        TransportRxRtpPackets: transport.RxRtpPackets,
                        TransportRxLastPacketAgeMs: transport.RxLastPacketAgeMs));
                // A decision is dropped here if a frame decoded or the epoch changed while the
                // sample was being built.
                if (!DecisionStillCurrent())
                    return;

                if (action == VideoStallAction.None)
                {
                    // The PLI backoff resets only when control traffic is fresh and no input is
                    // awaiting a visual response, so a quiet but healthy session returns to the
                    // shortest cooldown.
                    if (controlAgeMs >= 0
                        && controlAgeMs <= VideoStallDecisionPolicy.ControlFreshMs
                        && expectedInputWaitMs < 0)
                    {
                        lock (_stallPliLock)
                            _stallPliBackoff.Reset();
                    }

                    // A healthy call is also the point where a previously activated video fallback
                    // may be undone.
                    TryRestoreSessionVideoFallback(now);
                    return;
                }

                if (action == VideoStallAction.RestartDecoderSoftware)
                {
                    // The CAS from 0 to 1 lets the runtime decoder restart run once per stage
                    // cycle. Later RestartDecoderSoftware results just return.
                    if (Interlocked.CompareExchange(ref _runtimeStallRecoveryStage, 1, 0) == 0)
                    {
                        Volatile.Write(ref _runtimeStallRecoveryStartedTick, now);
                        // Frames queued for decode are dropped, and the flush and keyframe-wait
                        // flags are cleared, before the decoder is replaced.
                        int cleared = ClearPendingDecodeFrames();
                        Interlocked.Exchange(ref _decodeQueueNeedsFlush, 0);
                        Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 0);
                        bool restarted;
                        lock (_decoderLock)
                        {
                            // The decision is checked again under the decoder lock, so a frame
                            // decoded while the queue was being cleared stops the restart.
                            if (!DecisionStillCurrent())
                                return;
                            restarted = _decoder?.RestartInSoftware(
                                "runtime_active_rtp_stall") == true;
                        }
                        // The failure streak and expected VCL count are reset so that the
                        // restarted decoder starts from a clean state while the keyframe is
                        // requested.
                        _decodeFailureStreak = 0;
                        Volatile.Write(ref _expectedVclNalCount, 0);
                        _peer.RequestKeyframe();
                        string decoderEvent =
                            $"runtime_decoder_restart success={(restarted ? 1 : 0)} cleared={cleared} " +
                            $"decoded_age={decodedAgeMs} rtp_age={inboundVideoAgeMs}";
                        Log("VideoStallWatchdog: " + decoderEvent);
                        // Spaces become underscores for the telemetry copies, while the log line
                        // keeps the readable form.
                        _qualityTelemetry.Event("runtime_stall_recovery", decoderEvent.Replace(' ', '_'));
                        ReportVideoPipelineTelemetry(
                            "watchdog_action",
                            decoderEvent.Replace(' ', '_'),
                            stage: "stall_decoder_restart",
                            rtpTimestamp: Volatile.Read(ref _lastDecodedRtpTimestamp));
                    }
                    return;
                }

                if (action == VideoStallAction.EnterSafeMode)
                {
                    // Exchange writes stage 2 unconditionally, but the body runs only if the stage
                    // held before this write was below 2.
                    if (Interlocked.Exchange(ref _runtimeStallRecoveryStage, 2) < 2)
                    {
                        Volatile.Write(ref _runtimeStallRecoveryStartedTick, now);
                        // The safe-mode entry counts in the 90 s stall circuit, so a second stall
                        // in that window reports repeated_runtime_video_stall.
                        RecordStallReconnect(now);

                        long renderedAtRecovery = Interlocked.Read(ref _streamRenderedFrames);
                        string recoveryReason = recentStallReconnects > 0
                            ? "repeated_runtime_video_stall"
                            : "runtime_video_stall_recovery_exhausted";
                        _qualityTelemetry.Event(
                            "runtime_stall_recovery",
                            $"safe_mode reason={recoveryReason} decoded_age={decodedAgeMs} " +
                            $"rtp_age={inboundVideoAgeMs} recent_reconnects={recentStallReconnects}");

                        // Fresh inbound RTP and an open, fresh control channel decide which
                        // fallback components the runtime-stall profile turns on.
                        bool transportAlive = inboundVideoAgeMs >= 0
                            && inboundVideoAgeMs <= SessionTuning.ActiveRtpFreshnessMs;
                        bool controlHealthy = liveness.ControlChannelOpen
                            && controlAgeMs >= 0
                            && controlAgeMs <= VideoStallDecisionPolicy.ControlFreshMs;
                        var fallbackComponents = SessionVideoFallbackProfile.ForRuntimeStall(
                            transportAlive,
                            controlHealthy);
                        ActivateSessionVideoFallback(
                            fallbackComponents,
                            recoveryReason,
                            renderedAtRecovery);
                    }
                    return;
                }

                if (action == VideoStallAction.RecoverVideoProducer)
                {
                    if (!DecisionStillCurrent())
                        return;
                    // Producer recovery runs once when the stage held before was below 3, and it
                    // asks the remote side through the control channel as well.
                    if (Interlocked.Exchange(ref _runtimeStallRecoveryStage, 3) < 3)
                    {
                        Volatile.Write(ref _runtimeStallRecoveryStartedTick, now);
                        // The epoch sampled at the start of the call ties the producer recovery
                        // request to the session that was evaluated.
                        RequestVideoProducerRecovery("runtime_video_recovery_before_reconnect", watchdogPeerEpoch);
                        SendKeyframeRequestViaControl(
                            "runtime_video_recovery_before_reconnect",
                            decodedAgeMs,
                            Volatile.Read(ref _stallRtcpKeyframeAttempts),
                            now);
                        ReportVideoPipelineTelemetry(
                            "watchdog_action",
                            "producer_recovery_before_reconnect",
                            stage: "stall_producer_recovery");
                    }
                    return;
                }

                if (action == VideoStallAction.Reconnect)
                {
                    // Both the disconnect flag and the decision freshness are checked again,
                    // because earlier steps of this call take time.
                    if (Volatile.Read(ref _disconnectHandled) != 0
                        || !DecisionStillCurrent())
                    {
                        return;
                    }

                    // Only the caller that sets the flag from 0 goes on to reconnect; concurrent
                    // calls return.
                    if (Interlocked.Exchange(ref _stallReconnectRequested, 1) == 0)
                    {
                        int reconnectPeerEpoch = watchdogPeerEpoch;
                        Log(
                            $"VideoStallWatchdog: reconnect decoded_age={decodedAgeMs}ms " +
                            $"rtp_age={inboundVideoAgeMs}ms control_age={controlAgeMs}ms " +
                            $"input_wait={expectedInputWaitMs}ms stage={stage} " +
                            $"stage_elapsed={stageElapsedMs}ms recent={recentStallReconnects}");
                        string telemetryContext =
                            $"decoded_age_ms={decodedAgeMs} rtp_age_ms={inboundVideoAgeMs} " +
                            $"control_age_ms={controlAgeMs} input_wait_ms={expectedInputWaitMs} " +
                            $"stage={stage} stage_elapsed_ms={stageElapsedMs} " +
                            $"recent_reconnects={recentStallReconnects} rendered={Interlocked.Read(ref _streamRenderedFrames)} " +
                            $"decoded={Interlocked.Read(ref _streamDecodedFrames)} rtp_packets={_peer.GetVideoTransportDiagnosticSnapshot().RxRtpPackets}";
                        ReportVideoPipelineTelemetry(
                            "watchdog_action",
                            "video_stalled_reconnect",
                            stage: "stall_reconnect",
                            rtpTimestamp: Volatile.Read(ref _lastDecodedRtpTimestamp));
                        AnomalyTelemetryRecorder.Trigger(
                            "video_stall_pre_reconnect",
                            telemetryContext,
                            _peer.TelemetrySessionId);
                        // An urgent telemetry upload is requested so that the anomaly snapshot is
                        // captured before the session is torn down.
                        TelemetryService.RequestUrgentUpload();
                        // Last freshness check before teardown. When the decision is stale the
                        // flag is cleared again, so a later call can still reconnect.
                        if (!DecisionStillCurrent())
                        {
                            Interlocked.Exchange(ref _stallReconnectRequested, 0);
                            return;
                        }
                        // The reconnect is counted in the 90 s stall window before teardown, so
                        // that RecentStallReconnectCount reports it on later calls.
                        RecordStallReconnect(now);
                        MainWindow.RegisterVideoDeadTeardown(
                            _peer.RemoteProfileKey,
                            "video stalled (watchdog)",
                            _peer.GetActiveIceProtocol(),
                            _peer.TransportHistoryContext);
                        // The disconnect uses the epoch sampled at the start of this call, not the
                        // peer's current one.
                        _peer.NotifyPeerDisconnected("video stalled (watchdog)", reconnectPeerEpoch);
                    }
                    return;
                }

                // RecoverDecoder: a anomalia parece local do decoder, nao da rede.
                // Antes de tratar como transporte, tenta flush + keyframe se houver
                // pacotes recentes no roteador.
                bool shouldRequest;
                long cooldownMs;
                // Backoff state is read under _stallPliLock, the lock the healthy branch uses to
                // reset it. The cooldown value only feeds the log line.
                lock (_stallPliLock)
                {
                    shouldRequest = _stallPliBackoff.ShouldRequest(now);
                    cooldownMs = _stallPliBackoff.CurrentCooldownMs;
                }
                if (!shouldRequest)
                    return;

                // A 1a tentativa do ciclo decide pelo estado do ciclo que
                // termina (contador anterior).
                int pliAttemptsBeforeThis = Volatile.Read(ref _stallRtcpKeyframeAttempts);
                // Any recorded control request tick, however old, counts here as a prior control
                // keyframe request.
                bool controlPliRecentlyRequested = Volatile.Read(ref _lastControlKeyframeRequestTick) > 0;
                bool firstAttempt = KeyframeEscalationPolicy.ShouldSendRtcpPli(
                    pliAttemptsBeforeThis,
                    controlPliRecentlyRequested);
                int rtcpAttempts = pliAttemptsBeforeThis;
                // Only the first attempt flushes the decoder and sends an RTCP keyframe request.
                // Later attempts go straight to the control-channel check with the existing count.
                if (firstAttempt)
                {
                    Log(
                        $"VideoStallWatchdog: flush + PLI decoded_age={decodedAgeMs}ms " +
                        $"rtp_age={inboundVideoAgeMs}ms control_age={controlAgeMs}ms " +
                        $"input_wait={expectedInputWaitMs}ms cooldown={cooldownMs}ms");
                    ReportVideoPipelineTelemetry(
                        "watchdog_action",
                        "flush_and_pli",
                        stage: "stall_pli",
                        rtpTimestamp: Volatile.Read(ref _lastDecodedRtpTimestamp));
                    // The flush runs under the decoder lock after a final freshness check, so a
                    // decode that just finished is not thrown away.
                    lock (_decoderLock)
                    {
                        if (!DecisionStillCurrent())
                            return;
                        _decoder?.Flush();
                    }
                    _peer.RequestKeyframe();
                    rtcpAttempts = Interlocked.Increment(ref _stallRtcpKeyframeAttempts);
                }

                // Milliseconds since the last control keyframe request, or -1 when none has been
                // recorded.
                long lastControlRequestTick = Volatile.Read(ref _lastControlKeyframeRequestTick);
                long controlRecentlyRequestedMs = lastControlRequestTick > 0
                    ? Math.Max(0, now - lastControlRequestTick)
                    : -1;
                // The policy decides from the RTCP attempt count, whether control is open and how
                // recent the last control request was.
                if (!KeyframeEscalationPolicy.ShouldUseControlChannel(
                        rtcpAttempts,
                        liveness.ControlChannelOpen,
                        controlRecentlyRequestedMs))
                {
                    return;
                }

                SendKeyframeRequestViaControl(
                    "runtime_stall_pli_unanswered",
                    decodedAgeMs,
                    rtcpAttempts,
                    now);
            }
            catch (Exception ex)
            {
                // Only the message is logged, so the stack trace is lost; the next call starts
                // fresh.
                Log("VideoStallWatchdog ERR: " + ex.Message);
            }
        }

        /// <summary>
        /// Pede keyframe pelo DataChannel "control" (sobrevive a perda de RTCP
        /// no downlink) e registra o recovery no diagnostico.
        /// </summary>
        private void SendKeyframeRequestViaControl(
            string reason,
            long stalledMs,
            int rtcpAttempts,
            long now)
        {
            // The tick is written first so that later watchdog calls see this request when they
            // choose between RTCP PLI and the control channel.
            Volatile.Write(ref _lastControlKeyframeRequestTick, now);
            _peer.ReportConnectionRecovery(
                "video_recovery_requested",
                $"action=keyframe_control reason={reason} elapsed_ms={stalledMs}");
            Log(
                $"Keyframe via canal de controle: reason={reason} " +
                $"rtcp_tentativas={rtcpAttempts} parado={stalledMs}ms");
            ReportVideoPipelineTelemetry(
                "watchdog_action",
                $"keyframe_via_control_after_{rtcpAttempts}_pli",
                stage: "stall_keyframe_escalation",
                rtpTimestamp: Volatile.Read(ref _lastDecodedRtpTimestamp));
            // The anonymous object's property names become the JSON field names the remote side
            // receives. The send is not awaited.
            _ = _peer.SendJsonAsync(new
            {
                type = "video_keyframe_request",
                reason,
                stalled_ms = stalledMs,
                rtcpAttempts,
                appVersion = BuildInfo.Version
            });
        }

        /// <summary>
        /// Admits a startup transport reconnect under a 120 s window circuit. The count rises only
        /// when the policy admits, and a gap over 120 s starts a new window at zero.
        /// </summary>
        private bool TryAdmitStartupTransportReconnect(
            long now,
            StartupVideoRecoverySample sample)
        {
            lock (_startupRecoveryCircuitLock)
            {
                if (_startupRecoveryCircuitStartedTick <= 0 ||
                    now - _startupRecoveryCircuitStartedTick >
                        120000)
                {
                    _startupRecoveryCircuitStartedTick = now;
                    _startupTransportReconnectsInWindow = 0;
                }

                if (!StartupRecoveryCircuitPolicy.CanReconnect(
                        _startupTransportReconnectsInWindow,
                        sample))
                    return false;

                _startupTransportReconnectsInWindow++;
                return true;
            }
        }

        /// <summary>
        /// Throttles startup remote recovery to one every 5000 ms. Example: last at 10000, now
        /// 14000 is refused, and 15000 is admitted; the CAS lets only one of two racing callers
        /// win.
        /// </summary>
        private bool TryAdmitStartupRemoteRecovery(long now)
        {
            long previous = Interlocked.Read(ref _startupRemoteRecoveryLastTick);
            if (previous > 0 &&
                now - previous < 5000)
            {
                return false;
            }

            return Interlocked.CompareExchange(
                       ref _startupRemoteRecoveryLastTick,
                       now,
                       previous) == previous;
        }

        /// <summary>
        /// Returns the reconnect count in the current 90 s window. An expired or unstarted window
        /// is restarted at zero first, so this read can change state.
        /// </summary>
        private int RecentStallReconnectCount(long now)
        {
            lock (_stallCircuitLock)
            {
                if (_stallCircuitWindowStartedTick <= 0 ||
                    now - _stallCircuitWindowStartedTick > 90000)
                {
                    _stallCircuitWindowStartedTick = now;
                    _stallReconnectsInWindow = 0;
                }

                return _stallReconnectsInWindow;
            }
        }

        /// <summary>
        /// Counts one stall reconnect and returns the new total, using the same 90 s window restart
        /// as RecentStallReconnectCount.
        /// </summary>
        private int RecordStallReconnect(long now)
        {
            lock (_stallCircuitLock)
            {
                if (_stallCircuitWindowStartedTick <= 0 ||
                    now - _stallCircuitWindowStartedTick > 90000)
                {
                    _stallCircuitWindowStartedTick = now;
                    _stallReconnectsInWindow = 0;
                }

                return ++_stallReconnectsInWindow;
            }
        }

        /// <summary>
        /// Negative inputs mean unknown. Examples: (-1, 300) gives 300, (200, 300) gives 200, and
        /// (-1, -1) gives -1.
        /// </summary>
        private static long MinNonNegative(long first, long second)
        {
            if (first < 0) return second;
            if (second < 0) return first;
            return Math.Min(first, second);
        }

        /// <summary>
        /// Stamps when visual input was sent. The watchdog derives expectedInputWaitMs from this
        /// tick only when it is newer than the last decode.
        /// </summary>
        private void MarkVisualInputExpected()
        {
            Volatile.Write(ref _lastVisualInputTick, Environment.TickCount64);
        }

        /// <summary>
        /// Chamado quando a rede muda (IP publico alterado, etc). Nao derruba
        /// o stream na hora (a rede recente e ruidosa — derrubava conexoes perfeitamente
        /// boas): so pede keyframe imediato em background e programa uma reconexao
        /// limpa com grace period. Se nao morrer por outro motivo, engole o evento.
        /// </summary>
        private void OnNetworkChanged()
        {
            // The change counter rises on every call, including calls that later return early
            // because the session is handled or probation is already running.
            System.Threading.Interlocked.Increment(ref _networkChangeCount);
            // Any transition still open is summarized as superseded before the new one replaces
            // it.
            EmitNetworkTransitionSummary("superseded", 0);
            long changeTick = Environment.TickCount64;
            // The sequence gives each transition a unique increasing id that appears in every
            // later telemetry record for it.
            long transitionId = Interlocked.Increment(ref _networkTransitionSequence);
            var transition = new NetworkTransitionState
            {
                Id = transitionId,
                DetectedTick = changeTick,
                OldConnection = _peer.ConnectionType,
                FramesBefore = Interlocked.Read(ref _renderedFramesTotal)
            };
            // The new transition is published under _networkTransitionLock; the background tasks
            // below keep their own reference to this same object.
            lock (_networkTransitionLock)
                _networkTransition = transition;
            AnomalyTelemetryRecorder.Record(
                "network_change",
                $"transition_id={transition.Id} old_connection={transition.OldConnection}");

            // Fire-and-forget: keyframes nascem imediatamente apos a troca de rede.
            _ = Task.Run(async () =>
            {
                // A resume goes out only if input-idle was already flagged on this transition and
                // the session is not handled. The keyframe request follows in every case.
                try
                {
                    if (transition.InputIdleSent && Volatile.Read(ref _disconnectHandled) == 0)
                    {
                        transition.ResumeSent = true;
                        await _peer.SendJsonAsync(new ResumeMsg
                        {
                            reason = "network_transition",
                            appVersion = BuildInfo.Version
                        });
                    }

                    transition.KeyframeSent = true;
                    _peer.RequestKeyframe();
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
            });

            // Logging and telemetry run before the skip and the guards, so they happen even if no
            // probation starts.
            Log("NetworkChange: rede mudou - iniciando migracao coordenada de rota");
            _qualityTelemetry.Event(
                "network_change_detected",
                $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} " +
                $"connection={_peer.ConnectionType} frames_total={Volatile.Read(ref _dataPktCount)}");

            // The old reconnect cannot close dead underlay. A short grace period
            // preserves the UI while probing, then the coordinator rebinds P2P over
            // a fresh candidate generation or falls back to relay without losing the app.
            _netChangeSkipDelay.Skip();
            // The backoff skip has already fired, so a reconnect waiting in
            // WaitReconnectDelayAsync wakes even when this call goes no further.
            if (Volatile.Read(ref _disconnectHandled) != 0)
                return;
            // Only one probation loop may run at a time. The finally block below clears this flag
            // on every exit from the loop task.
            if (Interlocked.Exchange(ref _netProbationRunning, 1) != 0)
                return;
            _ = Task.Run(async () =>
            {
                // A coordinated transport recovery runs first. Its predicate lets it stop once the
                // session is no longer established or has been handled.
                await _peer.RecoverTransportCoordinatedAsync(
                    "network_change",
                    transition.Id,
                    changeTick,
                    () => _peer.IsEstablished && Volatile.Read(ref _disconnectHandled) == 0);

                // Keep one continuous bounded probation until the application-level
                // health signals prove the new route. Restarting this loop after every
                // failed route probe was the source of the endless alternating
                // disconnect/reconnect chain: UDP-first <-> TCP-first never stopped.
                int probe = 0;
                // The probe counter is incremented in the loop condition, so inside the body it
                // equals the 1-based iteration number, up to 10.
                const int maxProbeIterations = 10;
                try
                {
                // A session gone before probation starts returns here; the finally below still
                // clears the single-loop flag.
                if (!_peer.IsEstablished || Volatile.Read(ref _disconnectHandled) != 0)
                    return;
                while (_peer.IsEstablished
                    && Volatile.Read(ref _disconnectHandled) == 0
                    && probe++ < maxProbeIterations)
                {
                    // Give the ICE/QUIC side one normal backoff tick before tearing down;
                    // legacy/LAN sessions do not emit ice_state and keep the original 10s.
                    int settleMs = HostRecoveryPolicy.NetworkProbeSettleMs;
                    bool controlAlive = false;
                    // Polls every 250 ms for a pong newer than the change. Example: a 2000 ms
                    // settle time gives at most 8 polls before moving on.
                    for (int elapsed = 0; elapsed < settleMs; elapsed += 250)
                    {
                        await Task.Delay(250);
                        if (Interlocked.Read(ref _lastPongTick) > changeTick)
                        {
                            controlAlive = true;
                            break;
                        }
                    }
                    if (controlAlive)
                    {
                        long pongAgeMs = Math.Max(
                            0,
                            Environment.TickCount64 - Interlocked.Read(ref _lastPongTick));
                        // A pong newer than the change that is still within the live age limit
                        // proves the route end to end, so probation ends and the route is kept.
                        if (pongAgeMs <= HostRecoveryPolicy.LivePongMaxAgeMs)
                        {
                            Log(
                                $"NetworkChange: sessão recuperou ponta a ponta sem traversal (pong_age_ms={pongAgeMs}) - mantendo route");
                            return;
                        }
                    }
                    string iceState = _peer.GetIceConnectionState();
                    // ICE states connected and completed count as settled, in any letter case.
                    bool protocolSettled = string.Equals(iceState, "connected", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(iceState, "completed", StringComparison.OrdinalIgnoreCase);

                    // If the policy declines escalation for this settled and control state,
                    // probation simply ends with the session kept.
                    if (!DescribedTransportPolicy.ShouldEscalateNetworkProbation(protocolSettled, controlAlive))
                        return; // transporte se auto-curou — stream segue

                    // The alternate profile is built from the current described profile and
                    // connection type; null means there is no alternate to switch to.
                    var alternateProfile = DescribedTransportFallbackCoordinator.BuildAlternateProfile(
                        _peer.DescribedTransportProfileJson,
                        _peer.ConnectionType);
                    // The fallback count is taken beforehand so that the check below can tell
                    // whether an alternate transport was admitted in this iteration.
                    int fallbackCountBefore = _networkTransitionFallbacks;
                    if ((alternateProfile is not null &&
                         TryAdmitNetworkTransitionFallback(_peer.ConnectionType)))
                    {
                        string remoteId = _peer.RemoteSessionId;
                        string target = DescribedTransportPolicy.DescribeRouteFamilies(_peer.DescribedTransportProfileJson);
                        // The previous ordinal is read before the rendezvous entry is removed and
                        // the new profile is set, so the right value is accumulated.
                        int previousOrdinal =
                            _peer.HostTransportFallbackOrdinal;
                        MainWindow.UseDescribedTransportMemoryForNextSessionStatic(remoteId);
                        _peer.RemoveRendezvousDescribedTransport(remoteId);
                        _peer.AccumulateTransportFallbackOrdinal(previousOrdinal);
                        _peer.SetDescribedTransportProfile(alternateProfile);
                        _qualityTelemetry.Event(
                            "transport_escalation",
                            $"reason=network_probe_failed target={target} ice={iceState} control={controlAlive}");
                    }

                    // The relay or terminal escalation is considered only when no alternate
                    // transport was admitted in this iteration.
                    if (DescribedTransportPolicy.ShouldEscalateNetworkProbation(
                            transportRecoveryAllowed: fallbackCountBefore ==
                                _networkTransitionFallbacks,
                            controlAlive))
                    {
                        // With relay fallback already tried, the transition ends as terminal and
                        // the session is torn down.
                        if (transition.RelayFallbackAttempted)
                        {
                            _qualityTelemetry.Event(
                                "transport_escalation",
                                $"reason=network_probe_failed terminal=true ice={iceState} control={controlAlive}");
                            transition.Outcome = "terminal";
                            transition.TerminalMs = Environment.TickCount64;
                            transition.TerminalReason =
                                "network_probe_failed_after_p2p_and_relay";
                            NotifyNetworkTransitionTerminal(
                                transition,
                                $"transition_id={transition.Id} phase=terminal reason={transition.TerminalReason}");
                            MainWindow.RegisterVideoDeadTeardown(
                                _peer.RemoteProfileKey,
                                "network_probe_failed",
                                _peer.GetActiveIceProtocol(),
                                _peer.TransportHistoryContext);
                            _peer.NotifyPeerDisconnected(
                                "network_probe_failed",
                                _peer.CurrentSessionEpoch);
                            break;
                        }
                        else
                        {
                            // The first escalation marks relay as tried, clears the described
                            // profile and reconnects while keeping transport memory, then leaves
                            // probation.
                            transition.RelayFallbackAttempted = true;
                            transition.ProbeResults.Add(
                                $"attempt={transition.ProbeResults.Count + 1};transport=p2p_after_relay;ok=0;exception=self");
                            transition.RelayEntryMs = Environment.TickCount64;
                            _qualityTelemetry.Event(
                                "transport_escalation",
                                $"reason=network_probe_failed target=any ice={iceState} control={controlAlive}");
                            AnomalyTelemetryRecorder.Record(
                                "network_probe_failed",
                                "target=any category=local_p2p_escape_hatch allowed_after_relay=1");
                            _peer.RemoveRendezvousDescribedTransport(_peer.RemoteSessionId);
                            _peer.AccumulateTransportFallbackOrdinal(
                                _peer.HostTransportFallbackOrdinal);
                            _peer.SetDescribedTransportProfile(null);
                            ReconnectPreservedTransportMemory(
                                "network_probe_p2p_after_relay",
                                transition.Id);
                            return;
                        }
                    }

                    // A resume and a keyframe are sent only for transitions flagged input-idle.
                    if (transition.InputIdleSent)
                    {
                        transition.ResumeSent = true;
                        _ = _peer.SendJsonAsync(new ResumeMsg { reason = "network_transition", appVersion = BuildInfo.Version });
                        _peer.RequestKeyframe();
                        // Waits up to about 5 s, checking 11 times at 500 ms steps, for a decoded
                        // first frame, and gives up early if the session drops.
                        await Task.Run(async () =>
                        {
                            for (int elapsed = 0; elapsed <= 5000; elapsed += 500)
                            {
                                if (!_peer.IsEstablished)
                                    return;
                                if (Interlocked.Read(ref _firstFrameDecoded) != 0)
                                    break;
                                await Task.Delay(500).ConfigureAwait(false);
                            }
                        });
                        if (!_peer.IsEstablished)
                            return;
                        // A decoded frame confirms the new route, so the route, control and ready
                        // timestamps are all set to the same terminal time.
                        if (Interlocked.Read(ref _firstFrameDecoded) != 0)
                        {
                            Log("NetworkChange: resume confirmou frames - sessao preservada");
                            transition.Outcome = "resumed";
                            transition.TerminalMs = Environment.TickCount64;
                            transition.TerminalReason = "resume_confirmed_frames";
                            transition.RouteValidatedMs =
                                transition.TerminalMs;
                            transition.ControlValidatedMs =
                                transition.TerminalMs;
                            transition.ReadyMs =
                                transition.TerminalMs;
                            Volatile.Write(
                                ref _lastNetworkMigrationTick,
                                Environment.TickCount64);
                            NotifyNetworkTransitionTerminal(
                                transition,
                                $"transition_id={transition.Id} phase=terminal reason=resume_confirmed_frames");
                            return;
                        }

                        // The resume round-trip succeeded and route validation passed,
                        // but frames still did not arrive within the probe window. This
                        // is frozen video, not a dead route - tearing down here cost a
                        // full reconnect ladder on what would recover on its own (the
                        // watchdog's decoder-level recovery handles real decode stalls).
                        // Bounded: after a second confirmed-but-frameless iteration the
                        // sender is considered genuinely gone and escalates as before.
                        if (controlAlive)
                        {
                            // With probe counting iterations, the second frameless iteration in
                            // which control is alive ends the session; the first one continues
                            // probation.
                            Log("NetworkChange: resume confirmado mas frames nao voltaram - rede validada, seguindo na probation");
                            if (probe >= 2)
                            {
                                transition.Outcome = "terminal";
                                transition.TerminalMs =
                                    Environment.TickCount64;
                                transition.TerminalReason =
                                    "resume_attempts_exhausted_frames";
                                NotifyNetworkTransitionTerminal(
                                    transition,
                                    $"transition_id={transition.Id} phase=terminal reason=resume_attempts_exhausted_frames");
                                MainWindow.RegisterVideoDeadTeardown(
                                    _peer.RemoteProfileKey,
                                    "network_transition_not_recovered",
                                    _peer.GetActiveIceProtocol(),
                                    _peer.TransportHistoryContext);
                                _peer.NotifyPeerDisconnected(
                                    "network_transition_not_recovered",
                                    _peer.CurrentSessionEpoch);
                                return;
                            }
                            continue;
                        }
                    }
                    else
                    {
                        // Video counts as alive when anything was received after the change tick.
                        bool videoAlive = Interlocked.Read(ref _lastReceiveTickValue) > changeTick;
                        if (!DescribedTransportPolicy.ShouldEscalateNetworkProbation(
                                transportRecoveryAllowed: true,
                                videoAlive))
                        {
                            Log("NetworkChange: transporte alterado - stream REMOTO segue vivo - monitorando sem teardown");
                            transition.Outcome = "remote_alive";
                            transition.TerminalMs =
                                Environment.TickCount64;
                            transition.TerminalReason = "remote_stream_alive_under_monitoring";
                            Volatile.Write(
                                ref _lastNetworkMigrationTick,
                                Environment.TickCount64);
                            NotifyNetworkTransitionTerminal(
                                transition,
                                $"transition_id={transition.Id} phase=terminal reason=remote_stream_alive_under_monitoring");
                            return;
                        }
                        // With no decoded frame there is nothing visible to preserve, so the
                        // transition fails visibly and the session is torn down.
                        if (Interlocked.Read(ref _firstFrameDecoded) == 0)
                        {
                            Log("NetworkChange: CM morta sem descritor alternativo nem preview - falhando visivel");
                            transition.Outcome = "terminal";
                            transition.TerminalMs =
                                Environment.TickCount64;
                            transition.TerminalReason =
                                "remote_ui_absent_without_alternate_transport";
                            NotifyNetworkTransitionTerminal(
                                transition,
                                $"transition_id={transition.Id} phase=terminal reason=remote_ui_absent_without_alternate_transport");
                            MainWindow.RegisterVideoDeadTeardown(
                                _peer.RemoteProfileKey,
                                "network_transition_remote_ui_absent",
                                _peer.GetActiveIceProtocol(),
                                _peer.TransportHistoryContext);
                            _peer.NotifyPeerDisconnected(
                                "network_transition_remote_ui_absent",
                                _peer.CurrentSessionEpoch);
                            return;
                        }
                        // The outcome is marked stale but the loop continues, so a later iteration
                        // can still resolve the transition or use up the budget.
                        Log("NetworkChange: visual ainda vivo sem prova de plano de controle - freeze visivel, sem dependencia da CM");
                        transition.Outcome = "stale_visible";
                        transition.StaleMs =
                            Environment.TickCount64;
                        transition.TerminalReason = "control_unavailable_visual_still_live";
                        NotifyNetworkTransitionTerminal(
                            transition,
                            $"transition_id={transition.Id} phase=stale reason=control_unavailable_visual_still_live");
                        continue;
                    }
                }
                    // This block runs whenever the loop ends without a return: budget used up,
                    // session dropped, disconnect handled, or the break after relay was exhausted.
                    MainWindow.RegisterVideoDeadTeardown(
                        _peer.RemoteProfileKey,
                        "network_transition_not_recovered",
                        _peer.GetActiveIceProtocol(),
                        _peer.TransportHistoryContext);
                    transition.Outcome = "terminal";
                    transition.TerminalMs = Environment.TickCount64;
                    transition.TerminalReason =
                        "periodic_probation_iteration_budget_exhausted";
                    NotifyNetworkTransitionTerminal(
                        transition,
                        $"transition_id={transition.Id} phase=terminal reason=periodic_probation_iteration_budget_exhausted");
                    _peer.NotifyPeerDisconnected(
                        "network_transition_not_recovered",
                        _peer.CurrentSessionEpoch);
                }
                finally
                {
                    // The flag is cleared in finally so that a later network change can start a
                    // new probation loop.
                    Interlocked.Exchange(ref _netProbationRunning, 0);
                }
            });
        }

        /// <summary>
        /// Waits delayMs unless cancelled or cut short by a network change. It returns false on
        /// cancellation and true at once when delayMs is 0 or less.
        /// </summary>
        private async Task<bool> WaitReconnectDelayAsync(int delayMs, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return false;
            if (delayMs <= 0)
                return true;

            Task<bool> skipTask = _netChangeSkipDelay.WaitAsync(delayMs);
            // An infinite delay bound to the token works only as a cancellation signal. WhenAny
            // does not throw when it is cancelled.
            Task cancelTask = Task.Delay(Timeout.Infinite, ct);
            Task completed = await Task.WhenAny(skipTask, cancelTask);
            if (completed == cancelTask)
                return false;

            // A true result from the skip wait is treated as the backoff cut short by a network
            // change, which is only logged.
            if (await skipTask)
            {
                Log("Reconexao: backoff cortado por mudanca de rede - tentando ja com a rede nova");
            }
            // The token is checked again, so a cancellation that arrives as the delay ends still
            // returns false.
            return !ct.IsCancellationRequested;
        }
    }
}
