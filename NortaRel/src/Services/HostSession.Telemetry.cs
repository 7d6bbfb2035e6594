/*
 * Builds host-side video pipeline telemetry snapshots and sends them, and turns capture fallback
 * and recovery events into telemetry, viewer messages and keyframe requests.
 * ReportVideoPipelineTelemetryCore reads state from the peer, the capture object, the keyframe
 * recovery tracker and many session counters, gathers it into one named metric dictionary, and
 * passes one snapshot to VideoPipelineTelemetryClient.Report. The event handlers and the delayed
 * stable-pipeline report go through ReportVideoPipelineTelemetry with an event name, reason and
 * stage, and each first checks _disposed so nothing is sent after teardown has begun.
 * VideoDescriptorMatchesContract stands apart: it is a static check of a JSON video descriptor
 * against a fixed set of expected codec, format and limit values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;
using NortaRel.Core;
using NortaRel.Media;

namespace NortaRel.Services
{
    internal sealed partial class HostSession : IDisposable
    {
        /// <summary>
        /// Callers pass only the arguments that apply. An empty or whitespace stage is replaced by
        /// eventName in the snapshot. A frameTiming value adds incident metrics before the regular
        /// ones, and inspectedTicks is passed on to AppendIncidentMetrics along with it.
        /// </summary>
        private void ReportVideoPipelineTelemetryCore(
            string eventName,
            string reason = "",
            int firstFrameMs = 0,
            string stage = "",
            uint rtpTimestamp = 0,
            ReadyFrameTiming? frameTiming = null,
            long inspectedTicks = 0)
        {
            // The screen dimensions go into the snapshot's width and height arguments further
            // down.
            var (sw, sh) = _capture.ScreenSize();
            var establishment = _peer.ConnectionTiming;
            var liveness = _peer.GetTransportLivenessSnapshot();
            var diagnostics = _peer.GetVideoTransportDiagnosticSnapshot();
            // These six locals are filled under _adaptiveKeyframeRecoveryLock so the recovery
            // values form one consistent reading, even if another thread changes the recovery
            // state while the report is built.
            bool idrHold;
            bool idrConfirmed;
            uint idrTimestamp;
            int idrAttempt;
            long idrRetryMs;
            long idrQueuedMs;
            lock (_adaptiveKeyframeRecoveryLock)
            {
                idrHold = _adaptiveKeyframeRecovery.PostIdrHoldActive;
                idrConfirmed = _adaptiveKeyframeRecovery.ConfirmationReceived;
                idrTimestamp = _adaptiveKeyframeRecovery.AwaitingRtpTimestamp;
                idrAttempt = _adaptiveKeyframeRecovery.Attempt;
                idrRetryMs = _adaptiveKeyframeRecovery.CurrentRetryMs;
                idrQueuedMs = _adaptiveKeyframeRecovery.LastIdrQueuedMs;
            }
            // One timestamp serves every age computed below: video_rendered_ack_age_ms,
            // feedback_age_ms and idr_hold_age_ms. Each of these is clamped at zero and reported
            // as -1 when its source tick is zero or less, which means the event has not happened
            // yet.
            long telemetryNow = Environment.TickCount64;
            // Interlocked.Read gives an untorn 64-bit read of the feedback tick. The same pattern
            // is used for the other long counters in the dictionary.
            long lastFeedbackMs = Interlocked.Read(ref _lastNetworkFeedbackTick);
            var inputCounters = _peer.GetDataChannelDeliveryCounters();
            // Presized to 160 entries. Boolean states become 1 or 0, microsecond fields are
            // divided by 1000 to give milliseconds, and bps fields become kbps. keyframe_ratio_pct
            // is routine plus recovery keyframes over frames sent, truncated to an integer; for
            // example, 12 routine plus 3 recovery over 300 frames gives 1500/300 = 5. It is 0 when
            // no frames have been sent. session_safe_mode is 1 if the persistent policy, the peer,
            // the capture object or a nonzero remote fallback mask says so. session_fallback_mask
            // ORs the peer mask, the capture mask and the normalized remote mask.
            var extra = new Dictionary<string, double>(160)
            {
                ["peer_epoch"] = _peer.CurrentSessionEpoch,
                ["is_established"] = _peer.IsEstablished ? 1 : 0,
                ["control_open"] = liveness.ControlChannelOpen ? 1 : 0,
                ["inbound_rtp_age_ms"] = liveness.InboundRtpAgeMs,
                ["inbound_data_age_ms"] = liveness.InboundDataAgeMs,
                ["pong_age_ms"] = liveness.PongAgeMs,
                ["tx_frames_queued"] = diagnostics.TxFramesQueued,
                ["tx_rtp_packets"] = diagnostics.TxRtpPacketsSent,
                ["tx_rtp_bytes"] = diagnostics.TxRtpBytesSent,
                ["tx_rtx_packets"] = diagnostics.TxRtxPacketsSent,
                ["tx_last_frame_rtp_ts"] = diagnostics.TxLastFrameRtpTimestamp,
                ["tx_last_packet_rtp_ts"] = diagnostics.TxLastPacketRtpTimestamp,
                ["tx_last_marker_rtp_ts"] = diagnostics.TxLastMarkerRtpTimestamp,
                ["tx_last_failure_rtp_ts"] = diagnostics.TxLastFailureRtpTimestamp,
                ["tx_last_frame_age_ms"] = diagnostics.TxLastFrameAgeMs,
                ["tx_last_packet_age_ms"] = diagnostics.TxLastPacketAgeMs,
                ["tx_last_marker_age_ms"] = diagnostics.TxLastMarkerAgeMs,
                ["tx_last_failure_age_ms"] = diagnostics.TxLastFailureAgeMs,
                ["frames_sent"] = Interlocked.Read(ref _totalFramesSent),
                ["bytes_sent"] = Interlocked.Read(ref _totalBytesSent),
                ["admission_skips"] = Interlocked.Read(ref _videoAdmissionSkips),
                ["ready_encoded_drained"] = Interlocked.Read(ref _readyEncodedFramesDrained),
                ["ready_encoded_urgent_drains"] = Interlocked.Read(ref _readyEncodedUrgentDrains),
                ["ready_encoded_blocked"] = Interlocked.Read(ref _readyEncodedDrainBlocked),
                ["ready_encoded_reanchors"] = Interlocked.Read(ref _readyEncodedReanchors),
                ["ready_encoded_age_ms"] = Interlocked.Read(ref _lastReadyEncodedAgeUs) / 1000.0,
                ["ready_encoded_control_age_ms"] = Interlocked.Read(ref _controllerReadyEncodedAgeUs) / 1000.0,
                ["ready_encoded_max_age_ms"] = Interlocked.Read(ref _maximumReadyEncodedAgeUs) / 1000.0,
                ["routine_keyframes_sent"] = Interlocked.Read(ref _routineKeyframesSent),
                ["keyframe_ratio_pct"] = Interlocked.Read(ref _totalFramesSent) > 0
                    ? (int)(100L * (Interlocked.Read(ref _routineKeyframesSent) + Interlocked.Read(ref _recoveryKeyframesTracked)) / Interlocked.Read(ref _totalFramesSent))
                    : 0,
                ["automatic_visual_refreshes"] = _capture.AutomaticVisualRefreshes,
                ["automatic_visual_refresh_suppressions"] = _capture.AutomaticVisualRefreshSuppressions,
                ["recovery_keyframes_tracked"] = Interlocked.Read(ref _recoveryKeyframesTracked),
                ["pli_coalesced_transport_recovery"] = Interlocked.Read(ref _pliCoalescedByTransportRecovery),
                ["frame_admission_estimate_bytes"] = EffectiveNormalFrameAdmissionEstimateBytes(),
                ["tx_incomplete_frames"] = Math.Max(0, _peer.TxIncompleteFrames - _txIncompleteBaseline),
                ["frames_drop_before_packetization"] = _peer.VideoFramesDroppedBeforePacketization,
                ["drop_deadline"] = _peer.VideoDeadlineDrops,
                ["drop_capacity"] = _peer.VideoCapacityDrops,
                ["drop_packet_ttl"] = _peer.VideoPacketTtlDrops,
                ["drop_atomic_reject"] = _peer.VideoAtomicRejectDrops,
                ["last_atomic_reject_reason_code"] = _peer.LastVideoAtomicRejectReasonCode,
                ["last_drop_reason_code"] = _peer.VideoLastDropReasonCode,
                ["last_drop_packets"] = _peer.VideoLastDropPacketCount,
                ["last_drop_age_ms"] = _peer.VideoLastDropAgeMs,
                ["last_drop_keyframe"] = _peer.VideoLastDropWasKeyframe ? 1 : 0,
                ["pacer_queue_packets"] = _peer.VideoPacerQueueCount,
                ["pacer_queue_bytes"] = _peer.VideoPacerQueuedBytes,
                ["pacer_send_errors"] = _peer.VideoPacerSendErrors,
                ["pacer_send_error_code"] = TransportSendErrorCode.FromExceptionTypeName(_peer.VideoPacerLastSendErrorType),
                ["pacer_socket_error"] = _peer.VideoPacerLastSocketErrorCode,
                ["pacer_send_pending"] = _peer.VideoPacerSendPending,
                ["pacer_send_stalls"] = _peer.VideoPacerSendStalls,
                ["tcp_blind_bitrate_active"] = 0,
                ["tcp_blind_bitrate_kbps"] = 0,
                ["boost_rate_kbps"] = _peer.VideoBoostRateKbps,
                ["boost_requested_kbps"] = _peer.VideoBoostRequestedKbps,
                ["nominated_path_id"] = _peer.NominatedPathId,
                ["nominated_local_port"] = _peer.NominatedLocalPort,
                ["nominated_remote_port"] = _peer.NominatedRemotePort,
                ["pacer_enqueued"] = _peer.VideoPacerEnqueued,
                ["pacer_sent"] = _peer.VideoPacerSent,
                ["pacer_budget_escapes"] = _peer.VideoBudgetEscapes,
                ["direct_tcp_queue_bytes"] = _peer.DirectTcpQueuedBytes,
                ["direct_tcp_priority_bytes"] = _peer.DirectTcpPriorityQueuedBytes,
                ["direct_tcp_dropped_packets"] = _peer.DirectTcpDroppedPackets,
                ["direct_tcp_send_failures"] = _peer.DirectTcpSendFailures,
                ["direct_tcp_queue_age_ms"] = _peer.DirectTcpQueueAgeMs,
                ["pacer_normal_bytes"] = _peer.VideoPacerNormalQueuedBytes,
                ["pacer_queue_delay_ms"] = _peer.VideoPacerQueueDelayMs,
                ["pacer_priority_packets"] = _peer.VideoPacerPriorityCount,
                ["pacer_priority_delay_ms"] = _peer.VideoPacerPriorityQueueDelayMs,
                ["pacer_factor"] = _peer.VideoPacerFactor,
                ["pacer_drop_stale"] = _peer.VideoPacerDroppedStale,
                ["pacer_drop_full"] = _peer.VideoPacerDroppedFull,
                ["pacer_drop_priority"] = _peer.VideoPacerDroppedPriority,
                ["pacer_drop_superseded"] = _peer.VideoPacerDroppedSuperseded,
                ["pacer_drop_superseded_frames"] = _peer.VideoPacerDroppedSupersededFrames,
                ["pacer_drop_stale_frames"] = _peer.VideoPacerDroppedStaleFrames,
                ["pacer_recovery_boost_frames"] = _peer.VideoPacerRecoveryBoostedFrames,
                ["cwnd_bytes"] = _peer.VideoCongestionWindowBytes,
                ["bytes_in_flight"] = _peer.VideoBytesInFlight,
                ["capture_init_ms"] = _captureInitializationMs,
                ["capture_high_resolution_wait"] = _capture.HighResolutionReadbackWaitAvailable ? 1 : 0,
                ["capture_loop_delay_ms"] = _capture.TargetDelayMs,
                ["capture_acquire_timeout_ms"] = _capture.CurrentAcquireTimeoutMs,
                ["staging_early_submissions"] = _capture.StagingEarlySubmissions,
                ["encoded_ready_notifications"] = Interlocked.Read(ref _encodedFrameReadyVersion),
                ["capture_target_fps"] = _capture.TargetFps,
                ["capture_last_encoded_fps"] = _capture.LastEncodedFps,
                ["capture_source_change_fps"] = _capture.LastSourceChangeFps,
                ["encoder_effective_kbps"] = _capture.EffectiveEncoderBitrate / 1000.0,
                ["encoder_rc_kbps"] = _capture.EncoderRateControlBitrate / 1000.0,
                ["encoder_rc_fps"] = _capture.EncoderRateControlFps,
                ["encoder_threads"] = _capture.EncoderThreadCount,
                ["worker_capacity_fps"] = _capture.SmoothedWorkerCapacityFps,
                ["worker_safe_fps"] = _capture.SafeWorkerCapacityFps,
                ["map_avg_ms"] = _capture.AverageMapMs,
                ["scale_avg_ms"] = _capture.AverageScaleMs,
                ["codec_avg_ms"] = _capture.AverageCodecMs,
                ["worker_service_ms"] = _capture.AverageWorkerServiceMs,
                ["dxgi_available"] = _capture.IsDxgiAvailable ? 1 : 0,
                ["dxgi_init_stage"] = (int)_capture.DxgiInitStage,
                ["dxgi_init_hresult"] = _capture.DxgiInitHresult,
                ["dxgi_init_attempts"] = _capture.DxgiInitAttempts,
                ["input_high_open"] = _peer.InputHighOpen ? 1 : 0,
                ["input_move_open"] = _peer.InputMoveOpen ? 1 : 0,
                ["input_via_control"] = 0,
                ["capture_recovery_active"] = _capture.CaptureRecoveryActive ? 1 : 0,
                ["capture_activity"] = (int)_capture.CurrentActivity,
                ["capture_recovery_attempt"] = _capture.CaptureRecoveryAttempt,
                ["capture_recovery_age_ms"] = _capture.CaptureRecoveryAgeMs,
                ["async_active"] = _capture.AsyncCaptureActive ? 1 : 0,
                ["staging_active"] = _capture.StagingRingActive ? 1 : 0,
                ["staging_disabled"] = _capture.StagingRingDisabled ? 1 : 0,
                ["staging_frames"] = _capture.StagingFramesEncoded,
                ["staging_failures"] = _capture.StagingReadbackFailures,
                ["staging_timeouts"] = _capture.StagingFenceTimeouts,
                ["staging_fence_budget_ms"] = _capture.StagingFenceBudgetMs,
                ["staging_fence_avg_wait_ms"] = _capture.StagingFenceAverageWaitMs,
                ["scene_demand_kbps"] = Volatile.Read(ref _latestSceneDemandBps) / 1000.0,
                ["scene_avg_frame_bytes"] = Volatile.Read(ref _latestSceneAverageFrameBytes),
                ["bandwidth_efficiency_pct"] = Volatile.Read(ref _latestBandwidthEfficiencyPercent),
                ["file_qos_evaluations"] = _peer.FileTransferQosEvaluations,
                ["file_qos_yields"] = _peer.FileTransferQosYieldDecisions,
                ["input_render_bound"] = Interlocked.Read(ref _inputRenderBound),
                ["input_render_completed"] = Interlocked.Read(ref _inputRenderCompleted),
                ["input_render_expired"] = Interlocked.Read(ref _inputRenderExpired),
                ["video_rendered_acks_received"] = Interlocked.Read(ref _videoRenderedAcksReceived),
                ["video_rendered_ack_age_ms"] = Interlocked.Read(ref _lastVideoRenderedAckTick) > 0
                    ? Math.Max(0, telemetryNow - Interlocked.Read(ref _lastVideoRenderedAckTick))
                    : -1,
                ["input_events_received"] = Interlocked.Read(ref _inputEventsReceived),
                ["input_rate_dropped"] = Interlocked.Read(ref _inputRateDropped),
                ["input_acks_sent"] = Interlocked.Read(ref _inputAcksSent),
                ["input_apply_failures"] = Interlocked.Read(ref _inputApplyFailures),
                ["dc_msgs_control"] = inputCounters.Item1,
                ["dc_msgs_input_move"] = inputCounters.Item2,
                ["dc_msgs_input_high"] = inputCounters.Item3,
                ["dc_stale_epoch_drops"] = inputCounters.Item5,
                ["dc_stale_channel_closes"] = inputCounters.Item6,
                ["input_host_queue_p95_ms"] = _inputHostQueueLatency.Snapshot(false).P95,
                ["input_agent_p95_ms"] = _inputAgentLatency.Snapshot(false).P95,
                ["input_apply_to_render_p95_ms"] = _inputApplyToRenderLatency.Snapshot(false).P95,
                ["capture_p95_ms"] = PerfCounter.Snapshot("capture").P95,
                ["scale_p95_ms"] = PerfCounter.Snapshot("convert").P95,
                ["x264_p95_ms"] = PerfCounter.Snapshot("x264").P95,
                ["encode_p95_ms"] = PerfCounter.Snapshot("encode").P95,
                ["capture_to_render_ack_p50_ms"] = _peer.CaptureToRenderLatency.P50,
                ["capture_to_render_ack_p95_ms"] = _peer.CaptureToRenderLatency.P95,
                ["capture_to_render_ack_p99_ms"] = _peer.CaptureToRenderLatency.P99,
                ["routine_idr_acks_ignored"] = Interlocked.Read(ref _routineIdrAcksIgnored),
                ["host_media_recovery_requests"] = Interlocked.Read(ref _hostMediaRecoveryRequests),
                ["host_media_forced_reconnects"] = Interlocked.Read(ref _hostMediaForcedReconnects),
                ["stream_loop_exited"] = Volatile.Read(ref _streamLoopExited),
                ["screen_config_presented"] = Interlocked.Read(ref _screenPresentationsConfirmed),
                ["screen_config_pending_version"] = Interlocked.Read(ref _pendingScreenPresentationVersion),
                ["target_network_kbps"] = _currentBitrate / 1000.0,
                ["target_pacer_kbps"] = _currentPacerBitrate / 1000.0,
                ["target_encoder_kbps"] = _currentEncoderBudget / 1000.0,
                ["target_fps"] = _currentControllerFps,
                ["rtt_ms"] = Volatile.Read(ref _latestNetworkRttMs),
                ["media_rtt_raw_ms"] = Volatile.Read(ref _latestRawMediaRttMs),
                ["loss_pct"] = Volatile.Read(ref _latestNetworkLossFraction) * 100.0,
                ["jitter_ms"] = Volatile.Read(ref _latestNetworkJitterMs),
                ["twcc_delay_var_ms"] = Volatile.Read(ref _latestTwccDelayVariationMs),
                ["twcc_qdelay_ms"] = Volatile.Read(ref _latestTwccOneWayQueueDelayMs),
                ["twcc_confirmed_kbps"] = Volatile.Read(ref _latestTwccConfirmedBitrateBps) / 1000.0,
                ["twcc_inflight_bytes"] = Interlocked.Read(ref _latestTwccBytesInFlight),
                ["twcc_acked_bytes"] = Interlocked.Read(ref _latestTwccAcknowledgedBytes),
                ["twcc_loss_pct"] = Volatile.Read(ref _latestTwccLossFraction) * 100.0,
                ["twcc_recv"] = Volatile.Read(ref _latestTwccReceivedCount),
                ["twcc_lost"] = Volatile.Read(ref _latestTwccLostCount),
                ["feedback_age_ms"] = lastFeedbackMs > 0 ? Math.Max(0, telemetryNow - lastFeedbackMs) : -1,
                ["network_feedback_seen"] = Volatile.Read(ref _networkFeedbackSeen),
                ["idr_hold_active"] = idrHold ? 1 : 0,
                ["idr_confirmation_received"] = idrConfirmed ? 1 : 0,
                ["idr_awaiting_rtp_ts"] = idrTimestamp,
                ["idr_attempt"] = idrAttempt,
                ["idr_retry_ms"] = idrRetryMs,
                ["idr_hold_age_ms"] = idrQueuedMs > 0 ? Math.Max(0, telemetryNow - idrQueuedMs) : -1,
                ["viewer_decode_ack_supported"] = Volatile.Read(ref _viewerSupportsIdrDecodeAck) ? 1 : 0,
                ["viewer_rtx_supported"] = Volatile.Read(ref _viewerSupportsRtx) ? 1 : 0,
                ["viewer_decoded_ok"] = _viewerDecodedOk ? 1 : 0,
                ["async_fallback_active"] = _capture.AsyncCaptureFallbackActive ? 1 : 0,
                ["async_fallback_age_ms"] = _capture.AsyncCaptureFallbackAgeMs,
                ["async_worker_started"] = _capture.AsyncWorkerFramesStarted,
                ["async_worker_completed"] = _capture.AsyncWorkerFramesCompleted,
                ["async_encoded_queued"] = _capture.AsyncEncodedFramesQueued,
                ["async_output_queue_depth"] = _capture.AsyncEncodedQueueDepth,
                ["async_pending_raw"] = _capture.AsyncPendingRawFrames,
                ["async_inflight"] = _capture.AsyncInFlightFrames,
                ["async_staging_slots_in_use"] = _capture.AsyncStagingSlotsInUse,
                ["async_last_submit_age_ms"] = _capture.AsyncLastWorkSubmittedAgeMs,
                ["async_last_progress_age_ms"] = _capture.AsyncLastWorkerProgressAgeMs,
                ["async_last_output_age_ms"] = _capture.AsyncLastEncodedQueuedAgeMs,
                ["backpressure_recovery_required"] = _backpressureKeyframeRecovery.Required ? 1 : 0,
                ["backpressure_request_outstanding"] = _backpressureKeyframeRecovery.RequestOutstanding ? 1 : 0,
                ["direct_recovery_keyframe_pending"] = _capture.RecoveryKeyframePending ? 1 : 0,
                ["session_safe_mode"] = SafeVideoFeaturePolicy.IsSafeMode
                    || _peer.SessionSafeVideoModeActive
                    || _capture.SessionSafeVideoModeActive
                    || Volatile.Read(ref _remoteSessionVideoFallbackMask) != 0 ? 1 : 0,
                ["session_fallback_mask"] = (int)(_peer.SessionVideoFallbackMask
                    | _capture.SessionVideoFallbackMask
                    | SessionVideoFallbackProfile.Normalize(Volatile.Read(ref _remoteSessionVideoFallbackMask))),
                ["persistent_safe_mode"] = SafeVideoFeaturePolicy.IsSafeMode ? 1 : 0
            };
            // When frame timing is supplied, a new dictionary receives the incident metrics first,
            // and then every regular metric is copied in with Add. Add throws ArgumentException if
            // AppendIncidentMetrics wrote a key that the regular set also uses. The capacity
            // allows five incident entries beyond the regular count and grows if more are written.
            if (frameTiming is ReadyFrameTiming timing)
            {
                var withIncident = new Dictionary<string, double>(extra.Count + 5);
                timing.AppendIncidentMetrics(withIncident, inspectedTicks);
                foreach (var metric in extra)
                    withIncident.Add(metric.Key, metric.Value);
                // From here on, extra refers to the merged dictionary, so the TCP path metrics and
                // the snapshot below use it.
                extra = withIncident;
            }
            // Direct TCP path metrics are added after the merge, into whichever dictionary extra
            // now points to.
            _peer.AppendDirectTcpPathMetrics(extra);
            // No active ICE path gives null here, and each ICE field of the snapshot then falls
            // back to an empty string or port 0.
            var ice = _peer.GetActiveIcePath();
            // The session id joins the telemetry session id with the current epoch, so an id of X
            // at epoch 3 reports as X-e3, and reports from different epochs stay apart. Each call
            // atomically increments _pipelineTelemetrySequence, so concurrent reports still get
            // distinct ascending numbers. The safe-mode flag repeats the four-way test used for
            // session_safe_mode. The average staging fence wait is converted from milliseconds to
            // microseconds and clamped to 0 through 10,000,000; for example, 1.25 ms becomes 1250.
            // establishment.AttemptElapsedMs fills two argument positions.
            VideoPipelineTelemetryClient.Report(new VideoPipelineTelemetrySnapshot(
                "host",
                $"{_peer.TelemetrySessionId}-e{_peer.CurrentSessionEpoch}",
                eventName,
                BuildInfo.Version,
                establishment.AttemptElapsedMs,
                SafeVideoFeaturePolicy.IsSafeMode || _peer.SessionSafeVideoModeActive
                    || _capture.SessionSafeVideoModeActive || Volatile.Read(ref _remoteSessionVideoFallbackMask) != 0,
                _capture.AsyncCaptureActive,
                _capture.AsyncEncodedFrames,
                false,
                false,
                0,
                "none",
                _peer.VideoRtxActive,
                _peer.AdaptiveReorderActive,
                _peer.VideoReorderDelayMs,
                _peer.VideoFrameDeadlinesActive,
                firstFrameMs,
                sw,
                sh,
                _peer.ConnectionType,
                _peer.VideoPacerStartupBoostedFrames,
                _capture.StagingRingActive,
                _capture.StagingFramesEncoded,
                _capture.StagingReadbackFailures,
                (int)Math.Clamp(Math.Round(_capture.StagingFenceAverageWaitMs * 1000.0), 0, 10_000_000),
                _capture.StagingFenceTimeouts,
                false,
                false,
                0,
                0,
                0,
                SafeVideoFeaturePolicy.IceRestartEnabled,
                _peer.IceRestartAttempts,
                _peer.IceRestartSuccesses,
                _peer.IceRestartInProgress,
                establishment.AttemptElapsedMs,
                establishment.IceConnectedMs,
                establishment.PeerConnectedMs,
                establishment.ControlChannelOpenedMs,
                establishment.FirstVideoRtpMs,
                _peer.LastIceRestartElapsedMs,
                Interlocked.Increment(ref _pipelineTelemetrySequence),
                string.IsNullOrWhiteSpace(stage) ? eventName : stage,
                rtpTimestamp,
                extra,
                reason,
                ice?.LocalIp ?? string.Empty,
                ice?.LocalPort ?? 0,
                ice?.RemoteIp ?? string.Empty,
                ice?.RemotePort ?? 0,
                ice?.Protocol ?? string.Empty,
                ice?.Family ?? string.Empty,
                ice?.LocalType ?? string.Empty,
                ice?.RemoteType ?? string.Empty,
                ""));
        }

        /// <summary>
        /// Schedules a single pipeline_stable report five seconds after the call, carrying
        /// firstFrameMs. The report is sent only if the session is neither disposed nor
        /// disconnected by then.
        /// </summary>
        private void ScheduleStablePipelineTelemetry(int firstFrameMs)
        {
            // The exchange sets the flag to 1, and only the first caller sees the old value 0, so
            // later calls return here. Nothing in this method resets the flag, so at most one
            // report is scheduled per session object.
            if (Interlocked.Exchange(ref _pipelineStableTelemetryScheduled, 1) != 0)
                return;
            // The delay runs on the thread pool, so the caller is not held for five seconds.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay is tied to _cts, so cancelling the session ends the wait early
                    // with OperationCanceledException, which the catch below swallows, and no
                    // report is sent.
                    await Task.Delay(5000, _cts.Token).ConfigureAwait(false);
                    // The state is checked again after the delay because the session may have been
                    // disposed or lost its connection during the wait.
                    if (_disposed == 0 && _peer.IsEstablished)
                        ReportVideoPipelineTelemetry("pipeline_stable", firstFrameMs: firstFrameMs);
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// Reports the switch from async capture to synchronous capture as a capture_fallback
        /// event. The stage string tells this path apart from the staging ring fallback below.
        /// </summary>
        private void OnAsyncCaptureFallbackActivated(string reason)
        {
            if (_disposed != 0) return;
            ReportVideoPipelineTelemetry("capture_fallback", reason: reason,
                stage: "async_capture_to_synchronous");
        }

        /// <summary>
        /// Reports the switch from the staging ring to managed async capture. It uses the same
        /// capture_fallback event name as the handler above and is distinguished only by its stage.
        /// </summary>
        private void OnStagingRingFallbackActivated(string reason)
        {
            if (_disposed != 0) return;
            ReportVideoPipelineTelemetry("capture_fallback", reason: reason,
                stage: "staging_ring_to_managed_async");
        }

        /// <summary>
        /// Every recovery state change is written to the local quality log. The server report and
        /// the viewer message are each gated by CaptureRecoveryTelemetryPolicy. A keyframe request
        /// after restoration follows only on the path where the viewer is notified.
        /// </summary>
        private void OnCaptureRecoveryStateChanged(string state, string reason, int attempt, long durationMs)
        {
            if (_disposed != 0) return;
            // An empty or whitespace reason becomes "unknown", so the log line, the server report
            // and the viewer message never carry a blank reason.
            var safeReason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason;
            // Spaces in the reason become underscores so the space-separated key=value line stays
            // parseable; for example, "device lost" is logged as device_lost. The state value is
            // not rewritten.
            _qualityTelemetry.Event("capture_recovery",
                $"state={state} reason={safeReason.Replace(' ', '_')} attempt={attempt} duration_ms={durationMs}");
            // The server report receives the raw reason with its spaces, not the underscored form
            // used in the log.
            if (CaptureRecoveryTelemetryPolicy.ShouldReportToServer(state, safeReason))
            {
                ReportVideoPipelineTelemetry("capture_recovery", reason: safeReason,
                    stage: state);
            }
            // Returning here also skips the keyframe request below. A restored state whose reason
            // the policy does not pass to the viewer therefore requests no keyframe from this
            // handler.
            if (!CaptureRecoveryTelemetryPolicy.ShouldNotifyViewer(safeReason)) return;
            // The viewer receives the state, reason, attempt and duration as a JSON message of
            // type capture_recovery. The duration field is sent as duration_ms.
            _peer.SendJsonAsync(new
            {
                type = "capture_recovery",
                state,
                reason = safeReason,
                attempt,
                duration_ms = durationMs
            });
            // Only the exact, case-sensitive state "restored" triggers a keyframe request, so the
            // viewer gets a fresh decodable frame once capture works again.
            if (string.Equals(state, "restored", StringComparison.Ordinal))
            {
                // The keyframe request runs on the thread pool so the recovery callback returns
                // without waiting for the capture object.
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Disposal is checked again inside the task because it may run after
                        // teardown has started.
                        if (_disposed == 0) _capture.RequestKeyframe(false, false, false);
                    }
                    catch (Exception ex)
                    {
                        // A failing keyframe request is only logged. The exception does not reach
                        // the recovery callback or escape the task unobserved.
                        Log("Capture restored keyframe ERR: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Checks descriptor properties in a fixed order and stops at the first failure. It stores
        /// that property's name in mismatch, or "none" when all nine match, and returns true only
        /// in the "none" case. A missing property or a value of the wrong JSON kind counts as a
        /// mismatch.
        /// </summary>
        internal static bool VideoDescriptorMatchesContract(JsonElement descriptor, out string mismatch)
        {
            // Strings compare ignoring case, so "HIGH444" matches the profile, but a numeric or
            // null value for a string property fails.
            bool MatchString(string property, string expected)
            {
                if (!descriptor.TryGetProperty(property, out var value)
                    || value.ValueKind != JsonValueKind.String)
                    return false;
                return string.Equals(value.GetString(), expected, StringComparison.OrdinalIgnoreCase);
            }
            // The value must be a JSON number that fits in Int32 and equals the expected value
            // exactly. A string such as "8192" fails because of the kind check.
            bool MatchInt(string property, int expected)
            {
                return descriptor.TryGetProperty(property, out var value)
                    && value.ValueKind == JsonValueKind.Number
                    && value.TryGetInt32(out var parsed) && parsed == expected;
            }
            // Only the JSON literals true and false count. A string "true" or the number 1 fails
            // even when the expected value is true.
            bool MatchBool(string property, bool expected)
            {
                return descriptor.TryGetProperty(property, out var value)
                    && (expected ? value.ValueKind == JsonValueKind.True
                        : value.ValueKind == JsonValueKind.False);
            }

            // mismatch starts as "none", and the chain below overwrites it at most once, with the
            // first failing property.
            mismatch = "none";
            // The else-if chain fixes the order in which properties are reported. A descriptor
            // with both a wrong codec and a wrong maximum_fps reports only "codec".
            if (!MatchString("codec", "libx264rgb")) mismatch = "codec";
            else if (!MatchString("profile", "high444")) mismatch = "profile";
            else if (!MatchString("pixel_format", "bgr0")) mismatch = "pixel_format";
            else if (!MatchString("color_format", "RGB 4:4:4")) mismatch = "color_format";
            else if (!MatchBool("native_resolution", true)) mismatch = "native_resolution";
            else if (!MatchInt("maximum_width", 8192)) mismatch = "maximum_width";
            else if (!MatchInt("maximum_height", 8192)) mismatch = "maximum_height";
            else if (!MatchInt("maximum_fps", 60)) mismatch = "maximum_fps";
            else if (!MatchBool("dynamic_resolution", false)) mismatch = "dynamic_resolution";
            // The result comes from the sentinel, so the returned value and mismatch always agree.
            return mismatch == "none";
        }
    }
}
