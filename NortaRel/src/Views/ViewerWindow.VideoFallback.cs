/*
 * Tracks which parts of the video pipeline run in a per-session fallback, and reports on that
 * pipeline. The mask properties read a shared int bit set, which persistent safe mode overrides
 * with ProductionSafe. ActivateSessionVideoFallback ORs components into the mask and pushes the
 * change to the peer, the decoder, the GPU presenter and the remote side. It then starts a delayed
 * watchdog that escalates from keyframe requests to producer recovery and finally a disconnect.
 * TryRestoreSessionVideoFallback is called repeatedly with the current tick; after a clean healthy
 * window, RestoreSessionVideoFallback clears the mask and informs the same parties. Fields are
 * shared across threads through Interlocked or Volatile access and the _decoderLock and
 * _pendingDecodeGate locks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using System.Net.Sockets;
using System.Security.Cryptography;
using NortaRel.Services;
using NortaRel.Core;
using NortaRel.Media.Video;
using Microsoft.Win32;

namespace NortaRel.Views
{
    public partial class ViewerWindow : Window
    {
        /// <summary>
        /// Single source of the active fallback set for every property and method below. Under
        /// persistent safe mode the stored session bits are ignored and ProductionSafe is reported.
        /// Otherwise the raw int is read with Volatile and passed through Normalize.
        /// </summary>
        SessionVideoFallbackComponents SessionVideoFallbackMask
            => SafeVideoFeaturePolicy.IsSafeMode
                ? SessionVideoFallbackComponents.ProductionSafe
                : SessionVideoFallbackProfile.Normalize(Volatile.Read(ref _sessionVideoFallbackMask));

        /// <summary>
        /// Any set component counts as session safe mode, and TryRestoreSessionVideoFallback uses
        /// this as its gate.
        /// </summary>
        bool SessionSafeVideoModeActive
            => SessionVideoFallbackMask != SessionVideoFallbackComponents.None;

        bool TransportFallbackActive
            => SessionVideoFallbackProfile.Includes(SessionVideoFallbackMask, SessionVideoFallbackComponents.Transport);

        bool DecoderFallbackActive
            => SessionVideoFallbackProfile.Includes(SessionVideoFallbackMask, SessionVideoFallbackComponents.Decoder);

        /// <summary>
        /// A decoder fallback alone already makes this true, so presenter-related behaviour also
        /// follows from Decoder without the Presenter bit being set.
        /// </summary>
        bool DecoderPresenterFallbackActive
            => DecoderFallbackActive ||
               SessionVideoFallbackProfile.Includes(SessionVideoFallbackMask, SessionVideoFallbackComponents.Presenter);

        /// <summary>
        /// Gathers snapshots from the decoder, native buffer pool, peer transport and input sender
        /// into one VideoPipelineTelemetrySnapshot and hands it to VideoPipelineTelemetryClient.
        /// Zero width or height means the decoder's own dimensions are reported. A blank stage
        /// reports eventName as the stage.
        /// </summary>
        void ReportVideoPipelineTelemetryCore(
            string eventName,
            string reason = "",
            int firstFrameMs = 0,
            int width = 0,
            int height = 0,
            string stage = "",
            uint rtpTimestamp = 0)
        {
            // _decoder may be null, in which case the default snapshot supplies zero or false
            // values. It is read under _decoderLock, the same lock that guards the other _decoder
            // calls in this file.
            HwDecoderTelemetrySnapshot dec;
            lock (_decoderLock)
                dec = _decoder?.GetTelemetrySnapshot() ?? default;

            var pool = NativeFrameBufferPool.GetTelemetrySnapshot();
            var timing = _peer.ConnectionTiming;
            var liveness = _peer.GetTransportLivenessSnapshot();
            var videoTransport = _peer.GetVideoTransportDiagnosticSnapshot();

            // _pendingDecodeFrames is only counted under _pendingDecodeGate, its guarding lock.
            int queueDepth;
            lock (_pendingDecodeGate)
                queueDepth = _pendingDecodeFrames.Count;

            var now = Environment.TickCount64;
            // The last decoded and rendered ticks are trusted only when the matching stream
            // counter is above zero; otherwise they stay 0. A zero tick later maps the age to -1,
            // so a stream with no rendered frame reports last_rendered_age_ms = -1.
            bool decoded = Interlocked.Read(ref _streamDecodedFrames) > 0;
            bool rendered = Interlocked.Read(ref _streamRenderedFrames) > 0;
            var lastDecodedTick = decoded ? Volatile.Read(ref _lastDecodedTick) : 0L;
            var lastRenderedTick = rendered ? Interlocked.Read(ref _lastRenderedTick) : 0L;
            var lastVisualInput = Volatile.Read(ref _lastVisualInputTick);
            var startupTick = Volatile.Read(ref _startupRecoveryStartedTick);
            var input = _inputSender.GetTelemetrySnapshot();

            // Booleans are encoded as 1 or 0 and a never-happened age as -1. Each rx_* total is
            // reduced by its per-stream baseline and clamped at zero: a peer total of 150 with a
            // baseline of 100 gives 50, and a baseline above the total gives 0.
            // unanswered_visual_input_age_ms is only set when input is newer than the last decode.
            // For example, input at tick 10,000, a decode at 9,500 and now at 10,300 give 300.
            var metrics = new Dictionary<string, double>(120)
            {
                ["peer_epoch"] = _peer.CurrentSessionEpoch,
                ["stream_epoch"] = Volatile.Read(ref _streamEpoch),
                ["is_established"] = _peer.IsEstablished ? 1 : 0,
                ["control_open"] = liveness.ControlChannelOpen ? 1 : 0,
                ["inbound_rtp_age_ms"] = liveness.InboundRtpAgeMs,
                ["inbound_data_age_ms"] = liveness.InboundDataAgeMs,
                ["pong_age_ms"] = liveness.PongAgeMs,
                ["rx_rtp_packets"] = videoTransport.RxRtpPackets,
                ["rx_frames_reconstructed"] = videoTransport.RxFramesReconstructed,
                ["rx_last_packet_rtp_ts"] = videoTransport.RxLastPacketRtpTimestamp,
                ["rx_last_frame_rtp_ts"] = videoTransport.RxLastFrameRtpTimestamp,
                ["rx_last_packet_age_ms"] = videoTransport.RxLastPacketAgeMs,
                ["nominated_path_id"] = _peer.NominatedPathId,
                ["nominated_local_port"] = _peer.NominatedLocalPort,
                ["nominated_remote_port"] = _peer.NominatedRemotePort,
                ["rx_last_frame_age_ms"] = videoTransport.RxLastFrameAgeMs,
                ["rx_active_frames"] = videoTransport.RxActiveFrames,
                ["rx_completed_diagnostics"] = videoTransport.RxCompletedDiagnostics,
                ["rx_missing"] = Math.Max(0L, _peer.RxMissingEstimatedTotal - _streamRxMissingBaseline),
                ["rx_out_of_order"] = Math.Max(0L, _peer.RxOutOfOrderTotal - _streamRxOutOfOrderBaseline),
                ["rx_marker_anomalies"] = Math.Max(0L, _peer.RxMarkerAnomaliesTotal - _streamRxMarkerBaseline),
                ["rx_abandoned_frames"] = Math.Max(0L, _peer.RxAbandonedFramesTotal - _streamRxAbandonedBaseline),
                ["rx_security_rejects"] = Math.Max(0L, _peer.RxSecurityRejectTotal - _streamRxSecurityBaseline),
                ["rx_reorder_dropped"] = Math.Max(0L, _peer.RxReorderDroppedTotal - _streamRxReorderBaseline),
                ["rx_nack_requests"] = _peer.RxNackRequestsTotal,
                ["rx_nack_recovered"] = _peer.RxNackRecoveredTotal,
                ["rx_nack_pending"] = _peer.RxNackPendingPackets,
                ["rx_gap_events"] = _peer.RxGapEventsTotal,
                ["rx_late_after_finalize"] = _peer.RxLateAfterFinalizeTotal,
                ["stream_received"] = Interlocked.Read(ref _streamReceivedFrames),
                ["stream_decoded"] = Interlocked.Read(ref _streamDecodedFrames),
                ["stream_rendered"] = Interlocked.Read(ref _streamRenderedFrames),
                ["stream_decode_failures"] = Interlocked.Read(ref _streamDecodeFailures),
                ["stream_concealed"] = Interlocked.Read(ref _streamConcealedFrames),
                ["stream_decoder_rejects"] = Interlocked.Read(ref _streamDecoderRejects),
                ["stream_awaiting_idr_skips"] = Interlocked.Read(ref _streamAwaitingIdrSkips),
                ["decode_queue_depth"] = queueDepth,
                ["decode_queue_high_water"] = Interlocked.Read(ref _decodeQueueHighWatermark),
                ["decode_queue_overflows"] = Interlocked.Read(ref _decodeQueueOverflows),
                ["render_coalesced"] = Interlocked.Read(ref _renderCoalescedFrames),
                ["decode_failure_streak"] = Volatile.Read(ref _decodeFailureStreak),
                ["last_decoded_age_ms"] = lastDecodedTick > 0 ? Math.Max(0, now - lastDecodedTick) : -1,
                ["last_rendered_age_ms"] = lastRenderedTick > 0 ? Math.Max(0, now - lastRenderedTick) : -1,
                ["last_decoded_rtp_ts"] = decoded ? Volatile.Read(ref _lastDecodedRtpTimestamp) : 0,
                ["last_rendered_rtp_ts"] = rendered ? Volatile.Read(ref _lastRenderedRtpTimestamp) : 0,
                ["decode_p95_ms"] = _decodeLatency.Snapshot().P95,
                ["render_p95_ms"] = _renderLatency.Snapshot().P95,
                ["decode_to_render_p95_ms"] = _decodeToRenderLatency.Snapshot().P95,
                ["ui_queue_p95_ms"] = _uiQueueLatency.Snapshot().P95,
                ["decode_ema_ms"] = Volatile.Read(ref _viewerDecodeMsEma),
                ["render_ema_ms"] = Volatile.Read(ref _viewerRenderMsEma),
                ["ui_queue_ema_ms"] = Volatile.Read(ref _viewerUiQueueMsEma),
                ["startup_recovery_stage"] = Volatile.Read(ref _startupRecoveryStage),
                ["startup_recovery_elapsed_ms"] = startupTick > 0 ? Math.Max(0, now - startupTick) : 0,
                ["stall_reconnect_requested"] = Volatile.Read(ref _stallReconnectRequested),
                ["runtime_stall_recovery_stage"] = Volatile.Read(ref _runtimeStallRecoveryStage),
                ["stall_rtcp_keyframe_attempts"] = Volatile.Read(ref _stallRtcpKeyframeAttempts),
                ["runtime_stall_recovery_elapsed_ms"] = Volatile.Read(ref _runtimeStallRecoveryStartedTick) > 0
                    ? Math.Max(0, now - Volatile.Read(ref _runtimeStallRecoveryStartedTick)) : 0,
                ["stall_reconnects_recent"] = RecentStallReconnectCount(now),
                ["session_safe_mode"] = SessionSafeVideoModeActive ? 1 : 0,
                ["session_fallback_mask"] = (int)SessionVideoFallbackMask,
                ["persistent_safe_mode"] = SafeVideoFeaturePolicy.IsSafeMode ? 1 : 0,
                ["unanswered_visual_input_age_ms"] = lastVisualInput > lastDecodedTick ? Math.Max(0, now - lastVisualInput) : -1,
                ["minimized"] = _isMinimized ? 1 : 0,
                ["reconnect_count"] = Interlocked.Read(ref _reconnectCount),
                ["network_change_count"] = Interlocked.Read(ref _networkChangeCount),
                ["gpu_presenter_disabled"] = Volatile.Read(ref _gpuPresenterDisabled),
                ["gpu_presenter_failures"] = Volatile.Read(ref _gpuPresenterFailures),
                ["decoder_native_frames"] = dec.NativeFrames,
                ["decoder_gpu_frames"] = dec.GpuFrames,
                ["decoder_hw_device"] = dec.HardwareDeviceAvailable ? 1 : 0,
                ["decoder_hw_surfaces"] = dec.UsingHardwareSurfaces ? 1 : 0,
                ["decoder_threads"] = dec.DecoderThreadCount,
                ["decoder_thread_type"] = dec.DecoderActiveThreadType,
                ["input_high_p95_ms"] = input.HighLatency.P95,
                ["input_move_p95_ms"] = input.MoveLatency.P95,
                ["input_move_sent"] = input.MoveSent,
                ["input_high_sent"] = input.HighSent,
                ["input_acks_received"] = input.AckReceived,
                ["input_ack_timeouts"] = input.AckTimeouts,
                ["input_high_open"] = _peer.InputHighOpen ? 1 : 0,
                ["input_move_open"] = _peer.InputMoveOpen ? 1 : 0,
                ["input_via_control"] = 0,
                ["session_idle"] = _isMinimized ? 1 : 0,
                ["dc_msgs_control"] = _peer.GetDataChannelDeliveryCounters().Msgs,
                ["dc_stale_epoch_drops"] = _peer.GetDataChannelDeliveryCounters().EpochStale,
                ["input_to_render_p50_ms"] = input.InputToRenderLatency.P50,
                ["input_to_render_p95_ms"] = input.InputToRenderLatency.P95,
                ["input_to_render_p99_ms"] = input.InputToRenderLatency.P99,
                ["input_render_received"] = input.RenderReceived,
                ["input_render_timeouts"] = input.RenderTimeouts,
                ["rtt_ms"] = _peer.RttMs,
                ["direct_tcp_queue_bytes"] = _peer.DirectTcpQueuedBytes,
                ["direct_tcp_priority_bytes"] = _peer.DirectTcpPriorityQueuedBytes,
                ["direct_tcp_dropped_packets"] = _peer.DirectTcpDroppedPackets,
                ["direct_tcp_send_failures"] = _peer.DirectTcpSendFailures,
                ["direct_tcp_queue_age_ms"] = _peer.DirectTcpQueueAgeMs
            };
            // The peer adds its direct-TCP path keys to the same dictionary before it is passed
            // on.
            _peer.AppendDirectTcpPathMetrics(metrics);
            // May be null when no ICE path is active. The Selected* fields then fall back to empty
            // strings and port 0.
            var nominatedPath = _peer.GetActiveIcePath();

            // SessionId appends the epoch, so epoch 3 yields "<id>-e3" and reports from different
            // epochs stay apart. EventSequence rises by one per report. FrameDeadlines is true
            // only when policy enables it, no decoder or presenter fallback is active and at least
            // one stream frame has rendered. The staging and async-capture fields are fixed values
            // for the viewer role.
            VideoPipelineTelemetryClient.Report(new VideoPipelineTelemetrySnapshot(
                Role: "viewer",
                SessionId: $"{_peer.TelemetrySessionId}-e{_peer.CurrentSessionEpoch}",
                Event: eventName,
                AppVersion: BuildInfo.Version,
                ElapsedMs: timing.AttemptElapsedMs,
                SafeMode: SessionSafeVideoModeActive,
                AsyncCapture: false,
                AsyncEncodedFrames: 0,
                GpuDevice: dec.HardwareDeviceAvailable,
                GpuSurfaces: dec.UsingHardwareSurfaces,
                GpuFrames: dec.GpuFrames,
                PresentationMode: CurrentPresentationMode(),
                Rtx: _peer.VideoRtxConfigured,
                AdaptiveReorder: _peer.AdaptiveReorderActive,
                ReorderMs: _peer.VideoReorderDelayMs,
                FrameDeadlines: SafeVideoFeaturePolicy.FrameDeadlinesEnabled &&
                                           !DecoderPresenterFallbackActive &&
                                           Interlocked.Read(ref _streamRenderedFrames) > 0,
                FirstFrameMs: firstFrameMs,
                Width: width > 0 ? width : dec.Width,
                Height: height > 0 ? height : dec.Height,
                ConnectionType: _peer.ConnectionType,
                StartupIdrBoostFrames: _peer.VideoPacerStartupBoostedFrames,
                StagingRing: false,
                StagingFrames: 0,
                StagingFailures: 0,
                StagingFenceWaitUs: 0,
                StagingFenceTimeouts: 0,
                D3D11Upload: string.Equals(CurrentPresentationMode(), "d3d11_upload", StringComparison.Ordinal),
                NativeDecoderBuffers: SafeVideoFeaturePolicy.NativeDecoderBuffersEnabled && !DecoderFallbackActive,
                NativeDecodedFrames: dec.NativeFrames,
                NativePoolOutstandingBytes: pool.OutstandingBytes,
                NativePoolPeakBytes: pool.PeakOutstandingBytes,
                IceRestartEnabled: SafeVideoFeaturePolicy.IceRestartEnabled,
                IceRestartAttempts: _peer.IceRestartAttempts,
                IceRestartSuccesses: _peer.IceRestartSuccesses,
                IceRestartInProgress: _peer.IceRestartInProgress,
                AttemptElapsedMs: timing.AttemptElapsedMs,
                IceConnectedMs: timing.IceConnectedMs,
                PeerConnectedMs: timing.PeerConnectedMs,
                ControlChannelMs: timing.ControlChannelOpenedMs,
                FirstVideoRtpMs: timing.FirstVideoRtpMs,
                IceRestartElapsedMs: _peer.LastIceRestartElapsedMs,
                EventSequence: Interlocked.Increment(ref _pipelineTelemetrySequence),
                Stage: string.IsNullOrWhiteSpace(stage) ? eventName : stage,
                RtpTimestamp: rtpTimestamp,
                Metrics: metrics,
                Reason: reason,
                SelectedLocalIp: nominatedPath?.LocalIp ?? string.Empty,
                SelectedLocalPort: nominatedPath?.LocalPort ?? 0,
                SelectedRemoteIp: nominatedPath?.RemoteIp ?? string.Empty,
                SelectedRemotePort: nominatedPath?.RemotePort ?? 0,
                SelectedProtocol: nominatedPath?.Protocol ?? string.Empty,
                SelectedFamily: nominatedPath?.Family ?? string.Empty,
                SelectedLocalType: nominatedPath?.LocalType ?? string.Empty,
                SelectedRemoteType: nominatedPath?.RemoteType ?? string.Empty,
                RemotePeerId: _peer.RemoteProfileKey ?? string.Empty
            ));
        }

        /// <summary>
        /// Schedules a single pipeline_stable report five seconds after the call, carrying the
        /// first-frame time and size given here.
        /// </summary>
        void ScheduleStablePipelineTelemetry(int firstFrameMs, int width, int height)
        {
            // The first caller flips the flag from 0 to 1 and continues; any later caller sees 1
            // and returns. Nothing in this method clears the flag.
            if (Interlocked.Exchange(ref _pipelineStableTelemetryScheduled, 1) != 0)
                return;

            _ = Task.Run(async () =>
            {
                // Runs on the thread pool, and ConfigureAwait(false) keeps the continuation off
                // the UI dispatcher.
                await Task.Delay(5000).ConfigureAwait(false);
                // Uses the lifetime _renderedFramesTotal rather than the per-stream counter. The
                // report is skipped if the peer dropped or nothing has rendered since.
                if (!_peer.IsEstablished || Interlocked.Read(ref _renderedFramesTotal) <= 0)
                    return;

                ReportVideoPipelineTelemetry(
                    "pipeline_stable",
                    firstFrameMs: firstFrameMs,
                    width: width,
                    height: height);
            });
        }

        /// <summary>
        /// Order matters here. First the mask is merged and the restore timer is cleared. Then the
        /// peer, decoder and presenter switch, the remote side is told, and a keyframe is
        /// requested. Last, a watchdog is armed to check whether frames render after
        /// renderedBaseline.
        /// </summary>
        void ActivateSessionVideoFallback(SessionVideoFallbackComponents components, string reason, long renderedBaseline = 0)
        {
            // Persistent safe mode replaces whatever was requested with ProductionSafe. A set that
            // normalizes to None does nothing at all.
            components = SessionVideoFallbackProfile.Normalize((int)components);
            if (SafeVideoFeaturePolicy.IsSafeMode)
                components = SessionVideoFallbackComponents.ProductionSafe;
            if (components == SessionVideoFallbackComponents.None)
                return;

            // Interlocked.Or returns the value before the OR, so changed is true when at least one
            // requested bit was new. For example, a prior mask of 0b01 with components 0b11 gives
            // 0b01 & 0b11 = 0b01, which is not 0b11, so changed is true. Clearing the
            // healthy-since tick restarts the restore window.
            int merged = Interlocked.Or(ref _sessionVideoFallbackMask, (int)components);
            Interlocked.Exchange(ref _sessionFallbackHealthySinceTick, 0);
            bool changed = (merged & (int)components) != (int)components;
            var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason;
            Volatile.Write(ref _sessionVideoFallbackReason, normalizedReason);
            _peer.EnterSessionVideoFallback(components, normalizedReason);

            // Apply changed component policies without interrupting already healthy media
            // unless the new component necessarily requires a full decoder/device switch.
            if (SessionVideoFallbackProfile.Includes(components, SessionVideoFallbackComponents.Decoder))
            {
                // A Decoder component hands the full switch to the decoder. A Presenter-only
                // request just turns off the decoder's GPU output.
                lock (_decoderLock)
                    _decoder?.EnterSessionVideoFallback(components, normalizedReason);
            }
            else if (SessionVideoFallbackProfile.Includes(components, SessionVideoFallbackComponents.Presenter))
            {
                lock (_decoderLock)
                    _decoder?.DisableGpuOutput();
            }

            if (SessionVideoFallbackProfile.Includes(components, SessionVideoFallbackComponents.Presenter))
            {
                // The disabled flag is set before disposal is queued. The presenter is disposed
                // and nulled on the UI thread at Send priority. InvalidOperationException from
                // scheduling or from Dispose is swallowed, and the field is cleared even when
                // Dispose threw.
                Volatile.Write(ref _gpuPresenterDisabled, 1);
                try
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        try
                        {
                            _gpuPresenter?.Dispose();
                        }
                        catch (InvalidOperationException)
                        {
                        }

                        _gpuPresenter = null;
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            }

            // Tells the remote side which components switched, as a mask and a readable profile.
            // The send is not awaited.
            _peer.SendJsonAsync(new {
                type = "video_safe_mode",
                reason = normalizedReason,
                mask = (int)components,
                profile = SessionVideoFallbackProfile.Describe(components),
                source = "viewer_window",
                version = BuildInfo.Version
            });

            // Give the new path a fresh independent decode base, but avoid a DispatcherTimer.
            _peer.RequestKeyframe();
            // The epoch is captured so that delayed work can tell a later session apart and stop.
            var safeModeEpoch = _peer.CurrentSessionEpoch;
            if (SessionVideoFallbackProfile.Includes(
                    components,
                    SessionVideoFallbackComponents.Capture))
            {
                // A Capture component asks the producer to recover at once, without waiting for
                // the watchdog.
                RequestVideoProducerRecovery(
                    "runtime_capture_silent",
                    safeModeEpoch);
            }
            // The watchdog first waits 8 s and stops if the session changed or a frame rendered
            // past renderedBaseline. It then keeps waiting while RTP is recent, and otherwise
            // requests producer recovery and waits 17 s more. After that it re-checks against a 25
            // s threshold and may finally report a disconnect.
            _ = Task.Run(async () =>
            {
                // Give it enough time to promote its first RTP frame before
                // treating delayed UI rendering as a producer/control failure.
                await Task.Delay(8000).ConfigureAwait(false);
                if (!_peer.IsEstablished ||
                    _peer.CurrentSessionEpoch != safeModeEpoch ||
                    Interlocked.Read(ref _streamRenderedFrames) > renderedBaseline)
                    return;

                var snapshot = _peer.GetTransportLivenessSnapshot();
                // Data-channel and pong ages are combined through MinNonNegative into one
                // control-path age.
                var inboundAge = MinNonNegative(snapshot.InboundDataAgeMs, snapshot.PongAgeMs);
                if (!VideoProducerRecoveryPolicy.ShouldReconnect(
                        false,
                        true,
                        snapshot.InboundRtpAgeMs,
                        inboundAge,
                        8000))
                {
                    // A negative or stale RTP age fails this check and leads to producer recovery
                    // instead.
                    if (snapshot.InboundRtpAgeMs >= 0 && snapshot.InboundRtpAgeMs <= 8000)
                    {
                        // RTP is still flowing: render failure is likely decoder-local.
                        // Request another IDR and let neither endpoint tear down.
                        _peer.RequestKeyframe();
                        return;
                    }

                    RequestVideoProducerRecovery("runtime_fallback_no_frame", safeModeEpoch);
                    // 8000 + 17000 = 25000 ms, which is the threshold used in the second
                    // ShouldReconnect check.
                    await Task.Delay(17000).ConfigureAwait(false);
                }

                snapshot = _peer.GetTransportLivenessSnapshot();
                inboundAge = MinNonNegative(snapshot.InboundDataAgeMs, snapshot.PongAgeMs);
                // At this point frames rendered and connection state are read fresh. The Exchange
                // on _stallReconnectRequested lets only the first caller that sets it go on to
                // request a disconnect.
                if (_peer.CurrentSessionEpoch != safeModeEpoch ||
                    !VideoProducerRecoveryPolicy.ShouldReconnect(
                        Interlocked.Read(ref _streamRenderedFrames) > renderedBaseline,
                        _peer.IsEstablished,
                        snapshot.InboundRtpAgeMs,
                        inboundAge,
                        25000) ||
                    Interlocked.Exchange(ref _stallReconnectRequested, 1) != 0)
                    return;

                // The control path counts as alive when its combined age is between 0 and 8000 ms.
                // That picks a disconnect reason blaming the producer rather than the transport.
                var controlAlive = inboundAge >= 0 &&
                                   inboundAge <= 8000;
                var disconnectReason = controlAlive
                    ? "session video producer recovery exhausted"
                    : "video stalled (session transport fallback)";
                _peer.ReportConnectionRecovery(
                    "video_recovery_result",
                    $"result=reconnect control_alive={(controlAlive ? 1 : 0)} inbound_rtp_age_ms={snapshot.InboundRtpAgeMs}");
                _peer.NotifyPeerDisconnected(
                    disconnectReason,
                    safeModeEpoch);
            });
            // Decode-progress tracking and the PLI backoff restart after the switch, so stall
            // handling measures from the new path.
            RearmDecodeProgress();
            lock (_stallPliLock)
                _stallPliBackoff.Reset();

            var profile = SessionVideoFallbackProfile.Describe(components);
            // The changed flag distinguishes adding new components from re-asserting ones already
            // set.
            _qualityTelemetry.Event(
                "video_safe_mode_activated",
                $"reason={normalizedReason} profile={profile} mask={(int)components} changed={(changed ? 1 : 0)} " +
                $"received={Volatile.Read(ref _dataPktCount)} rendered={Interlocked.Read(ref _renderedFramesTotal)} " +
                $"persistent={(SafeVideoFeaturePolicy.IsSafeMode ? 1 : 0)}");
            Log($"SESSION VIDEO FALLBACK activated profile={profile} reason={normalizedReason}");
            ReportVideoPipelineTelemetry("safe_mode", normalizedReason);
        }

        /// <summary>
        /// Does nothing if the session epoch moved on or the peer is not established. Otherwise it
        /// logs the request, asks the remote producer to recover and requests a keyframe.
        /// </summary>
        void RequestVideoProducerRecovery(string reason, int epoch)
        {
            if (_peer.CurrentSessionEpoch != epoch || !_peer.IsEstablished)
                return;

            _peer.ReportConnectionRecovery(
                "video_recovery_requested",
                $"reason={reason} action=producer_recovery");
            _peer.SendJsonAsync(new
            {
                type = "video_producer_recovery",
                reason,
                version = BuildInfo.Version
            });
            _peer.RequestKeyframe();
        }

        /// <summary>
        /// Works as a state machine across calls. An inactive fallback clears the window. Unhealthy
        /// cadence, or new errors after the window began, resets it. The first healthy call records
        /// baselines and starts the window. Later calls let the policy decide, given the window
        /// length: with since at 10,000 and now at 13,000, the policy receives 3000.
        /// </summary>
        void TryRestoreSessionVideoFallback(long now)
        {
            if (!SessionSafeVideoModeActive)
            {
                Interlocked.Exchange(ref _sessionFallbackHealthySinceTick, 0);
                return;
            }

            var lastRenderedTick = Interlocked.Read(ref _lastRenderedTick);
            var lastDecodedTick = Volatile.Read(ref _lastDecodedTick);
            var renderAgeMs = lastRenderedTick > 0 ? Math.Max(0, now - lastRenderedTick) : -1;
            var decodeAgeMs = lastDecodedTick > 0 ? Math.Max(0, now - lastDecodedTick) : -1;
            // Healthy cadence needs both ages known (not -1) and within the policy's render and
            // decode age limits.
            var cadenceHealthy = renderAgeMs >= 0 && renderAgeMs <= SessionVideoFallbackRestorePolicy.MaxRenderAgeMs &&
                                 decodeAgeMs >= 0 && decodeAgeMs <= SessionVideoFallbackRestorePolicy.MaxDecodedAgeMs;
            var rendered = Interlocked.Read(ref _renderedFramesTotal);
            var decoded = Interlocked.Read(ref _streamDecodedFrames);
            var errorSnapshot = Interlocked.Read(ref _decodeFailuresTotal) +
                                Interlocked.Read(ref _concealedFramesTotal) +
                                Interlocked.Read(ref _decodeQueueOverflows);
            var since = Interlocked.Read(ref _sessionFallbackHealthySinceTick);
            // Errors are only compared once a window exists; before that the error baseline is
            // stale.
            if (!cadenceHealthy || (since > 0 && errorSnapshot != _fallbackErrorBaseline))
            {
                Interlocked.Exchange(ref _sessionFallbackHealthySinceTick, 0);
                return;
            }

            if (since <= 0)
            {
                // Rendered, decoded and error deltas for the evidence are measured from these
                // values.
                _fallbackRenderedBaseline = rendered;
                _fallbackDecodedBaseline = decoded;
                _fallbackErrorBaseline = errorSnapshot;
                Interlocked.Exchange(ref _sessionFallbackHealthySinceTick, now);
                return;
            }

            int queueDepth;
            lock (_pendingDecodeGate)
                queueDepth = _pendingDecodeFrames.Count;
            // ProbeAvailable stays true until one fast-probe restore has been used. Clean requires
            // no new errors and no pending decode-queue flush or keyframe flag.
            var evidence = new SessionFallbackRecoveryEvidence(
                ProbeAvailable: Volatile.Read(ref _fallbackFastProbeUsed) == 0,
                RenderedFrames: Math.Max(0, rendered - _fallbackRenderedBaseline),
                DecodedFrames: Math.Max(0, decoded - _fallbackDecodedBaseline),
                Clean: errorSnapshot == _fallbackErrorBaseline &&
                                        Volatile.Read(ref _decodeQueueNeedsFlush) == 0 &&
                                        Volatile.Read(ref _decodeQueueNeedsKeyframe) == 0,
                DecodeQueueDepth: queueDepth);

            if (!SessionVideoFallbackRestorePolicy.ShouldRestore(
                    true,
                    false,
                    now - since,
                    renderAgeMs,
                    decodeAgeMs,
                    evidence))
                return;

            // A restore allowed before HealthyDurationMs counts as the fast probe. Marking it used
            // makes ProbeAvailable false for later windows.
            var fastProbe = now - since < SessionVideoFallbackRestorePolicy.HealthyDurationMs;
            if (fastProbe)
                Volatile.Write(ref _fallbackFastProbeUsed, 1);
            RestoreSessionVideoFallback(fastProbe ? "healthy_frames_fast_probe" : "healthy_frames");
        }

        void RestoreSessionVideoFallback(string reason)
        {
            // Exchange to zero lets only the caller that sees a non-zero previous mask run the
            // restore, so repeated calls do nothing.
            var previous = Interlocked.Exchange(ref _sessionVideoFallbackMask, 0);
            if (previous == (int)SessionVideoFallbackComponents.None)
                return;

            // Clears the reason, the restore window and the runtime stall recovery state, and
            // re-allows the GPU presenter. The presenter itself is not recreated in this method.
            var restored = SessionVideoFallbackProfile.Normalize(previous);
            Volatile.Write(ref _sessionVideoFallbackReason, "none");
            Interlocked.Exchange(ref _sessionFallbackHealthySinceTick, 0);
            Interlocked.Exchange(ref _runtimeStallRecoveryStage, 0);
            Interlocked.Exchange(ref _runtimeStallRecoveryStartedTick, 0);
            Volatile.Write(ref _gpuPresenterDisabled, 0);
            _peer.LeaveSessionVideoFallback(restored, reason);

            // Only a fallback that included Decoder is undone inside the decoder.
            if (SessionVideoFallbackProfile.Includes(restored, SessionVideoFallbackComponents.Decoder))
            {
                lock (_decoderLock)
                    _decoder?.LeaveSessionVideoFallback(restored, reason);
            }

            // The new decode/presentation path must start from a fresh decode base.
            _peer.SendJsonAsync(new
            {
                type = "video_fallback_restore",
                reason,
                mask = previous,
                profile = SessionVideoFallbackProfile.Describe(restored),
                source = "viewer_window",
                version = BuildInfo.Version
            });
            // A keyframe gives the restored path an independent decode start.
            _peer.RequestKeyframe();
            var profile = SessionVideoFallbackProfile.Describe(restored);
            _qualityTelemetry.Event(
                "video_fallback_restored",
                $"reason={reason} profile={profile} mask={previous} " +
                $"received={Volatile.Read(ref _dataPktCount)} rendered={Interlocked.Read(ref _renderedFramesTotal)}");
            Log($"SESSION VIDEO FALLBACK restored profile={profile} reason={reason}");
            ReportVideoPipelineTelemetry("fallback_restore", reason);
        }

        /// <summary>
        /// Moves the startup recovery stage up to 2 from any lower value. It returns true only for
        /// the caller whose compare-exchange made the move, and false once the stage is 2 or more.
        /// </summary>
        bool TryAdvanceStartupRecoveryToPresenter()
        {
            while (true)
            {
                var stage = Volatile.Read(ref _startupRecoveryStage);
                if (stage >= 2)
                    return false;
                // A failed exchange means another thread changed the stage, so the loop re-reads
                // it. For example, two threads both read 1: one writes 2 and gets true, while the
                // other re-reads 2 and gets false.
                if (Interlocked.CompareExchange(ref _startupRecoveryStage, 2, stage) == stage)
                    return true;
            }
        }
    }
}
