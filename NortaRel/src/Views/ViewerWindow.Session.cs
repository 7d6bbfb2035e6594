/*
 * Gathers viewer session telemetry, grades session health and reacts to capture-recovery,
 * network-transition and prewarm events for the viewer window. CollectViewerTelemetrySample reads
 * per-stream counters, peer RTP totals offset by stored baselines, latency snapshots and audio,
 * input, buffer-pool and decoder snapshots. It grades five health areas, emits one wide key=value
 * event and feeds the anomaly recorder. The network-transition methods stamp milestones on the
 * shared _networkTransition under _networkTransitionLock until EmitNetworkTransitionSummary sets
 * Emitted, after which every marker ignores it. The prewarm methods bump generation counters so
 * that only the newest request may install a decoder or run presenter setup.
 */
using System.Windows;
using NortaRel.Core;
using NortaRel.Media.Video;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class ViewerWindow
{
    /// <summary>
    /// Builds one telemetry sample from counters that other threads update, so each is read through
    /// Interlocked or Volatile. The _health*Observed fields carry the previous sample's totals
    /// between calls, so health grading depends on how often this runs.
    /// </summary>
    private void CollectViewerTelemetrySample(int measuredRealFps, double mbps)
    {
        // While detailed telemetry is off, the observed totals are not updated, so any growth
        // during that time counts as a new fault on the first sample after it is turned back on.
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled)
            return;
        long receivedFrames = Interlocked.Read(ref _streamReceivedFrames);
        long failures = Interlocked.Read(ref _streamDecodeFailures);
        long concealed = Interlocked.Read(ref _streamConcealedFrames);
        long rejects = Interlocked.Read(ref _streamDecoderRejects);
        long awaitingIdr = Interlocked.Read(ref _streamAwaitingIdrSkips);
        // Rates are per 1000 received frames, and with no received frames they fall back to 0.0
        // rather than dividing by zero. Example: 3 failures over 1500 frames gives 3 * 1000.0 /
        // 1500 = 2.0.
        double failurePerThousand = receivedFrames > 0 ? failures * 1000.0 / receivedFrames : 0.0;
        double rejectPerThousand = receivedFrames > 0 ? rejects * 1000.0 / receivedFrames : 0.0;
        double concealedPerThousand = receivedFrames > 0 ? concealed * 1000.0 / receivedFrames : 0.0;
        // Peer totals cover the whole peer session, and subtracting the stream baseline leaves
        // only what happened since that baseline was taken. Math.Max keeps the result at zero or
        // above when a total is below its baseline.
        long missing = Math.Max(0, _peer.RxMissingEstimatedTotal - _streamRxMissingBaseline);
        long outOfOrder = Math.Max(0, _peer.RxOutOfOrderTotal - _streamRxOutOfOrderBaseline);
        long markers = Math.Max(0, _peer.RxMarkerAnomaliesTotal - _streamRxMarkerBaseline);
        long abandoned = Math.Max(0, _peer.RxAbandonedFramesTotal - _streamRxAbandonedBaseline);
        long security = Math.Max(0, _peer.RxSecurityRejectTotal - _streamRxSecurityBaseline);
        long reorder = Math.Max(0, _peer.RxReorderDroppedTotal - _streamRxReorderBaseline);
        Interlocked.Read(ref _visualProbeWarnings); Interlocked.Read(ref _visualProbeFailures);
        Interlocked.Read(ref _visualRenderDrops);
        var hardware = HardwareUsageSnapshot.Unknown;
        var audio = _peer.AudioPlaybackTelemetry ?? default;
        var bufferPool = FrameBufferPool.GetTelemetrySnapshot();
        // _decoder is copied under _decoderLock because QueueDecoderPrewarm installs it under the
        // same lock. The snapshot itself is taken outside the lock.
        HwDecoder? currentDecoder; lock (_decoderLock) { currentDecoder = _decoder; }
        var decoder = currentDecoder?.GetTelemetrySnapshot() ?? default;
        var input = _inputSender.GetTelemetrySnapshot();
        var decodeSnapshot = _decodeLatency.Snapshot(false);
        var renderSnapshot = _renderLatency.Snapshot(false);
        var decodeToRenderSnapshot = _decodeToRenderLatency.Snapshot(false);
        var uiQueueSnapshot = _uiQueueLatency.Snapshot(false);
        var dispatcherSnapshot = _dispatcherLag.Snapshot(false);
        long now = Environment.TickCount64;
        // The three ages are only reported. The IsRecent checks below decide health from the same
        // last-event ticks, using the active windows from TelemetryHealthPolicy or a fixed 15 s
        // for render drops.
        long visualWarningAgeMs = TelemetryHealthPolicy.AgeMs(now, Interlocked.Read(ref _lastVisualWarningTick));
        long visualFailureAgeMs = TelemetryHealthPolicy.AgeMs(now, Interlocked.Read(ref _lastVisualFailureTick));
        long visualRenderDropAgeMs = TelemetryHealthPolicy.AgeMs(now, Interlocked.Read(ref _lastVisualRenderDropTick));
        bool visualWarningRecent = TelemetryHealthPolicy.IsRecent(now, Interlocked.Read(ref _lastVisualWarningTick), TelemetryHealthPolicy.VisualWarningActiveMs);
        bool visualFailureRecent = TelemetryHealthPolicy.IsRecent(now, Interlocked.Read(ref _lastVisualFailureTick), TelemetryHealthPolicy.VisualFailureActiveMs);
        bool visualRenderDropRecent = TelemetryHealthPolicy.IsRecent(now, Interlocked.Read(ref _lastVisualRenderDropTick), 15_000);
        // RTP marker anomalies and abandoned frames count against image health for 30 s after the
        // peer's last occurrence.
        bool rtpAnomalyRecent = TelemetryHealthPolicy.IsRecent(now, _peer.LastRxMarkerAnomalyTick, 30_000);
        bool rtpAbandonRecent = TelemetryHealthPolicy.IsRecent(now, _peer.LastRxAbandonedFrameTick, 30_000);
        // A connection fault is new when missing, security-reject or reorder-drop counts grew
        // since the previous sample. Example: missing was 12 last time and is 15 now, so the fault
        // tick becomes now and connectionPending stays true for 30 s.
        bool newConnectionFault = missing > _healthMissingObserved ||
            security > _healthSecurityObserved ||
            reorder > _healthReorderObserved;
        _healthMissingObserved = missing;
        _healthSecurityObserved = security;
        _healthReorderObserved = reorder;
        if (newConnectionFault) { _lastConnectionFaultTick = now; }
        bool connectionPending = TelemetryHealthPolicy.IsRecent(now, _lastConnectionFaultTick, 30_000);
        var transportLiveness = _peer.GetTransportLivenessSnapshot();
        // The third flag marks a high round trip, where RTT is 150 ms or more.
        string connectionHealth = TelemetryHealthPolicy.ConnectionHealth(
            _peer.IsTransportConnected, connectionPending, _peer.RttMs >= 150);
        // Image health is bad on a recent RTP anomaly or abandon, concealment of at least 1 per
        // 1000 frames, or a recent visual failure. Example: 2 concealed in 1500 frames is 1.33, so
        // bad. Decoder rejects of 1 per 1000 or more, or recent visual warnings or render drops,
        // give warn.
        string imageHealth = rtpAnomalyRecent || rtpAbandonRecent || concealedPerThousand >= 1.0 || visualFailureRecent ? "bad" :
            rejectPerThousand >= 1.0 || visualWarningRecent || visualRenderDropRecent ? "warn" : "good";
        // Any failed high-priority input or ack timeout makes input bad. Otherwise a p95 of at
        // least 150 ms for high input, 250 ms for moves or 500 ms for input-to-render gives warn.
        string inputHealth = input.HighFailed > 0 || input.AckTimeouts > 0 ? "bad" :
            input.HighLatency.P95 >= 150 || input.MoveLatency.P95 >= 250 || input.InputToRenderLatency.P95 >= 500 ? "warn" : "good";
        // Audio faults use the same growth-since-last-sample test as connection faults, but the
        // stamped tick stays recent for only 15 s.
        bool newAudioDecodeError = audio.DecodeErrors > _healthAudioDecodeErrorsObserved;
        bool newAudioOverflow = audio.BufferOverflows > _healthAudioOverflowsObserved;
        _healthAudioDecodeErrorsObserved = audio.DecodeErrors;
        _healthAudioOverflowsObserved = audio.BufferOverflows;
        if (newAudioDecodeError || newAudioOverflow) _lastAudioFaultTick = now;
        bool audioFaultRecent = TelemetryHealthPolicy.IsRecent(now, _lastAudioFaultTick, 15_000);
        // A confirmed underrun counts only while audio is started and its age lies within 0 to
        // 15000 ms. A negative age is excluded.
        bool confirmedUnderrunRecent =
            audio.Started &&
            audio.ConfirmedUnderruns > 0 &&
            audio.ConfirmedUnderrunAgeMs >= 0 &&
            audio.ConfirmedUnderrunAgeMs <= 15_000;
        // Audio health can only be warn or good, never bad.
        string audioHealth = audioFaultRecent || audio.Rebuffering || confirmedUnderrunRecent ? "warn" : "good";
        // Runtime health warns on a dispatcher lag p95 of 150 ms or more, a last GC pause of 100
        // ms or more, or 100 or more pending thread-pool items.
        string runtimeHealth = dispatcherSnapshot.P95 >= 150 || hardware.LastGcPauseMs >= 100 || hardware.ThreadPoolPendingCount >= 100 ? "warn" : "good";
        // The flag is checked again, so if it is turned off while the grades are computed, nothing
        // is emitted, although the observed totals above have already moved on.
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        string health = TelemetryHealthPolicy.Aggregate(
            connectionHealth, imageHealth, inputHealth, audioHealth, runtimeHealth);
        // The event is one string of space-separated key=value pairs, so every value must stay a
        // single token. recv_kbps is mbps * 1000, so 4.25 gives 4250. The pool and decoder sizes
        // are bytes divided by 1024 twice, giving MB.
        _qualityTelemetry.Event("viewer_sample",
            $"stream_epoch={Volatile.Read(ref _streamEpoch)} peer_epoch={_peer.CurrentSessionEpoch} " +
            $"render_fps={measuredRealFps} recv_kbps={SessionQualityTelemetry.F(mbps * 1000, "F0")} " +
            $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} connection={_peer.ConnectionType} transport_connected={(_peer.IsTransportConnected ? 1 : 0)} ssrc={_peer.ReceivedVideoSsrc:X8} " +
            $"rtp_age_ms={transportLiveness.InboundRtpAgeMs} data_age_ms={transportLiveness.InboundDataAgeMs} pong_age_ms={transportLiveness.PongAgeMs} probe_age_ms={transportLiveness.ProbeSentAgeMs} " +
            $"received_total={Volatile.Read(ref _dataPktCount)} rendered_total={Interlocked.Read(ref _renderedFramesTotal)} " +
            $"stream_received={receivedFrames} stream_rendered={Interlocked.Read(ref _streamRenderedFrames)} " +
            $"decode_failures={Interlocked.Read(ref _decodeFailuresTotal)} concealed={Interlocked.Read(ref _concealedFramesTotal)} " +
            $"stream_failures={failures} stream_concealed={concealed} " +
            $"decode_fail_per_1000={SessionQualityTelemetry.F(failurePerThousand, "F2")} " +
            $"decoder_reject_per_1000={SessionQualityTelemetry.F(rejectPerThousand, "F2")} " +
            $"awaiting_idr_skips={awaitingIdr} " +
            $"corruption_per_1000={SessionQualityTelemetry.F(concealedPerThousand, "F2")} " +
            $"rtp_missing_est={missing} rtp_out_of_order={outOfOrder} " +
            $"rtp_marker_anomalies={markers} rtp_abandoned_frames={abandoned} " +
            $"security_rejects={security} reorder_dropped_packets={reorder} " +
            $"visual_received={Interlocked.Read(ref _visualProbeReceived)} visual_results={Interlocked.Read(ref _visualProbeResults)} visual_warnings={Interlocked.Read(ref _visualProbeWarnings)} " +
            $"visual_failures={Interlocked.Read(ref _visualProbeFailures)} visual_render_drops={Interlocked.Read(ref _visualRenderDrops)} " +
            $"visual_warning_age_ms={visualWarningAgeMs} visual_failure_age_ms={visualFailureAgeMs} visual_render_drop_age_ms={visualRenderDropAgeMs} " +
            $"decode_p50_ms={SessionQualityTelemetry.F(decodeSnapshot.P50, "F1")} decode_p95_ms={SessionQualityTelemetry.F(decodeSnapshot.P95, "F1")} decode_p99_ms={SessionQualityTelemetry.F(decodeSnapshot.P99, "F1")} " +
            $"render_p50_ms={SessionQualityTelemetry.F(renderSnapshot.P50, "F1")} render_p95_ms={SessionQualityTelemetry.F(renderSnapshot.P95, "F1")} render_p99_ms={SessionQualityTelemetry.F(renderSnapshot.P99, "F1")} " +
            $"decode_to_render_p95_ms={SessionQualityTelemetry.F(decodeToRenderSnapshot.P95, "F1")} ui_queue_p95_ms={SessionQualityTelemetry.F(uiQueueSnapshot.P95, "F1")} " +
            $"dispatcher_lag_p95_ms={SessionQualityTelemetry.F(dispatcherSnapshot.P95, "F1")} dispatcher_lag_max_ms={SessionQualityTelemetry.F(dispatcherSnapshot.WindowMaximum, "F1")} " +
            $"render_coalesced={Interlocked.Read(ref _renderCoalescedFrames)} " +
            $"decode_queue_overflows={Interlocked.Read(ref _decodeQueueOverflows)} decode_queue_high_watermark={Interlocked.Read(ref _decodeQueueHighWatermark)} " +
            $"audio_enabled={(audio.Started ? 1 : 0)} audio_packets={audio.PacketsReceived} audio_decode_errors={audio.DecodeErrors} " +
            $"audio_jitter_target_ms={audio.JitterTargetMs} audio_jitter_p95_ms={audio.JitterP95Ms} " +
            $"audio_jitter_floor_ms={audio.JitterLearnedFloorMs} audio_jitter_underrun_age_ms={audio.JitterUnderrunAgeMs} audio_jitter_hold_ms={audio.JitterFloorHoldRemainingMs} " +
            $"audio_buffer_ms={SessionQualityTelemetry.F(audio.PlaybackBufferMs, "F1")} " +
            $"audio_low_buffer_events={audio.PotentialUnderruns} audio_underruns={audio.ConfirmedUnderruns} " +
            $"audio_underrun_bytes={audio.ConfirmedUnderrunBytes} audio_underrun_age_ms={audio.ConfirmedUnderrunAgeMs} audio_primed={(audio.PlaybackPrimed ? 1 : 0)} " +
            $"audio_rebuffering={(audio.Rebuffering ? 1 : 0)} audio_rebuffers={audio.Rebuffers} audio_rebuffer_recoveries={audio.RebufferRecoveries} audio_rebuffer_age_ms={audio.RebufferAgeMs} " +
            $"audio_overflows={audio.BufferOverflows} audio_overflow_bytes={audio.OverflowBytes} " +
            $"audio_latency_trims={audio.LatencyTrims} audio_latency_trimmed_bytes={audio.LatencyTrimmedBytes} " +
            $"input_move_p95_ms={SessionQualityTelemetry.F(input.MoveLatency.P95, "F1")} input_high_p95_ms={SessionQualityTelemetry.F(input.HighLatency.P95, "F1")} " +
            $"input_to_render_p95_ms={SessionQualityTelemetry.F(input.InputToRenderLatency.P95, "F1")} input_render_received={input.RenderReceived} input_render_timeouts={input.RenderTimeouts} " +
            $"input_ack_timeouts={input.AckTimeouts} input_high_failed={input.HighFailed} input_move_coalesced={input.MoveCoalesced} input_move_drop={input.MoveBackpressureDropped} " +
            $"cpu_pct={SessionQualityTelemetry.F(hardware.ProcessCpuPercent, "F1")} gpu_pct={SessionQualityTelemetry.F(hardware.GpuPercent, "F1")} " +
            $"working_set_mb={SessionQualityTelemetry.F(hardware.WorkingSetMb, "F0")} private_mb={SessionQualityTelemetry.F(hardware.PrivateMemoryMb, "F0")} " +
            $"gc_heap_mb={SessionQualityTelemetry.F(hardware.GcHeapMb, "F0")} gc_fragmented_mb={SessionQualityTelemetry.F(hardware.GcFragmentedMb, "F0")} " +
            $"alloc_mb_s={SessionQualityTelemetry.F(hardware.AllocatedMbPerSec, "F1")} gen0={hardware.Gen0Collections} gen1={hardware.Gen1Collections} gen2={hardware.Gen2Collections} " +
            $"gc_pause_pct={SessionQualityTelemetry.F(hardware.GcPausePercent, "F1")} gc_last_pause_ms={SessionQualityTelemetry.F(hardware.LastGcPauseMs, "F1")} " +
            $"pool_rents={bufferPool.Rents} pool_returns={bufferPool.Returns} pool_in_use={bufferPool.OutstandingBuffers} " +
            $"pool_in_use_mb={SessionQualityTelemetry.F(bufferPool.OutstandingBytes / 1024.0 / 1024.0, "F1")} pool_peak_in_use={bufferPool.PeakOutstandingBuffers} " +
            $"pool_peak_mb={SessionQualityTelemetry.F(bufferPool.PeakOutstandingBytes / 1024.0 / 1024.0, "F1")} pool_largest_mb={SessionQualityTelemetry.F(bufferPool.LargestBufferBytes / 1024.0 / 1024.0, "F1")} " +
            $"pool_rented_mb_total={SessionQualityTelemetry.F(bufferPool.TotalRentedBytes / 1024.0 / 1024.0, "F1")} " +
            $"decoder_initialized={(decoder.Initialized ? 1 : 0)} decoder_disposed={(decoder.Disposed ? 1 : 0)} decoder_width={decoder.Width} decoder_height={decoder.Height} decoder_initializations={decoder.Initializations} " +
            $"decoder_output_frame_mb={SessionQualityTelemetry.F(decoder.OutputFrameBytes / 1024.0 / 1024.0, "F1")} decoder_input_mb_total={SessionQualityTelemetry.F(decoder.InputBytesTotal / 1024.0 / 1024.0, "F1")} " +
            $"decoder_output_mb_total={SessionQualityTelemetry.F(decoder.OutputBytesTotal / 1024.0 / 1024.0, "F1")} decoder_attempts={decoder.DecodeAttempts} decoder_successes={decoder.DecodeSuccesses} " +
            $"decoder_failures_total={decoder.DecodeFailures} decoder_awaiting_idr_total={decoder.AwaitingIdrSkips} decoder_concealed_total={decoder.ConcealedFrames} decoder_flushes={decoder.Flushes} " +
            $"threads={hardware.ProcessThreadCount} handles={hardware.HandleCount} threadpool_threads={hardware.ThreadPoolThreadCount} threadpool_pending={hardware.ThreadPoolPendingCount} " +
            $"connection_health={connectionHealth} image_health={imageHealth} input_health={inputHealth} audio_health={audioHealth} runtime_health={runtimeHealth} " +
            $"health={health} minimized={(_isMinimized ? 1 : 0)}");
        // A short attribute set for the anomaly recorder that repeats the overall health and a
        // handful of the key numbers.
        string viewerHealthAttrs =
            $"health={health} fps={measuredRealFps} rtt_ms={_peer.RttMs:F1} decode_p95_ms={decodeSnapshot.P95:F1} render_p95_ms={renderSnapshot.P95:F1} input_high_p95_ms={input.HighLatency.P95:F1}";
        AnomalyTelemetryRecorder.Record("viewer_sample", viewerHealthAttrs);
        // Only an overall "bad" grade triggers an anomaly capture. A "warn" grade is recorded but
        // does not trigger.
        if (health == "bad")
        {
            AnomalyTelemetryRecorder.Trigger("viewer_health_bad", viewerHealthAttrs, _peer.TelemetrySessionId);
        }
    }
    /// <summary>
    /// Handles a capture-recovery message. Missing or non-string "state" and "reason" become
    /// "unknown", and a missing or non-integer "attempt" or "duration_ms" becomes 0.
    /// </summary>
    private void OnCaptureRecovery(System.Text.Json.JsonElement root)
    {
        string state = root.TryGetProperty("state", out var stateElement) &&
            stateElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? stateElement.GetString() ?? "unknown"
            : "unknown";
        string reason = root.TryGetProperty("reason", out var reasonElement) &&
            reasonElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? reasonElement.GetString() ?? "unknown"
            : "unknown";
        int attempt = root.TryGetProperty("attempt", out var attemptElement) &&
            attemptElement.TryGetInt32(out int parsedAttempt)
            ? parsedAttempt
            : 0;
        long durationMs = root.TryGetProperty("duration_ms", out var durationElement) &&
            durationElement.TryGetInt64(out long parsedDuration)
            ? parsedDuration
            : 0;
        // Spaces in reason become underscores so the value stays one token in the key=value event.
        _qualityTelemetry.Event("capture_recovery_received",
            $"state={state} reason={reason.Replace(' ', '_')} attempt={attempt} duration_ms={durationMs}");
        // The panel is WPF UI, so the update is posted to the window's dispatcher. States other
        // than lost, restarting and restored (compared case-insensitively) leave the panel as it
        // is. Every recognised state sets _captureRecoveryAwaitingFrame to 1 and shows the panel.
        Dispatcher.BeginInvoke(() =>
        {
            if (string.Equals(state, "lost", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Exchange(ref _captureRecoveryAwaitingFrame, 1);
                CaptureRecoveryText.Text = Strings.CrCaptureLost;
                CaptureRecoveryPanel.Visibility = Visibility.Visible;
            }
            else if (string.Equals(state, "restarting", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Exchange(ref _captureRecoveryAwaitingFrame, 1);
                // The attempt number is shown only when it is above 0. An attempt of 0, including
                // a missing or unparseable one, uses the text without a count.
                CaptureRecoveryText.Text = attempt > 0
                    ? string.Format(Strings.CrCaptureRestartingAttempt, attempt)
                    : Strings.CrCaptureRestarting;
                CaptureRecoveryPanel.Visibility = Visibility.Visible;
            }
            else if (string.Equals(state, "restored", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Exchange(ref _captureRecoveryAwaitingFrame, 1);
                CaptureRecoveryText.Text = Strings.CrCaptureRestored;
                CaptureRecoveryPanel.Visibility = Visibility.Visible;
            }
        });
    }
    /// <summary>
    /// Builds the status bar text, for example "1920×1080 • 60 FPS • &lt;bandwidth&gt; •
    /// &lt;label&gt; • 24.5ms". The resolution part needs a screen configuration, the label part
    /// needs a non-empty label, and the RTT part needs an RTT of 0 or more.
    /// </summary>
    private void RefreshPingDisplay()
    {
        var path = _peer.DisplayConnectionPath;
        var rtt = _peer.RttMs;
        long latestTick = Interlocked.Read(ref _lastRenderedTick);
        // A last-rendered tick of 0 means no frame yet, which is passed to the label policy as a
        // frame age of -1.
        long frameAge = latestTick > 0 ? Environment.TickCount64 - latestTick : -1;
        string connectionLabel = ViewerConnectionLabelPolicy.BarLabel(
            path, _peer.IsEstablished, frameAge);
        string screenLabel = _hasScreenConfiguration ? $"{_remoteW}×{_remoteH} • " : string.Empty;
        string separator = connectionLabel.Length > 0 ? " • " + connectionLabel : string.Empty;
        var snapshotText = $"{screenLabel}{_lastFpsValue} FPS • {_lastBwStr}{separator}";
        string rttText = rtt >= 0 ? $" • {rtt:F1}ms" : "";
        string text = snapshotText + rttText;
        // Identical text is not written again, which avoids needless UI updates when nothing
        // changed.
        if (string.Equals(text, _lastViewerStatusText, StringComparison.Ordinal))
        {
            return;
        }
        _lastViewerStatusText = text;
        FpsText.Text = text;
    }
    /// <summary>
    /// Stamps the first decode after a network transition. Later decodes, or decodes after the
    /// summary is emitted, leave the tick as it is.
    /// </summary>
    private void MarkNetworkTransitionDecode()
    {
        lock (_networkTransitionLock)
        {
            var t = _networkTransition;
            if (t != null && !t.Emitted && t.FirstDecodeTick == 0)
            {
                t.FirstDecodeTick = Environment.TickCount64;
            }
        }
    }
    /// <summary>
    /// Stamps the first render after a network transition. For a "reconnected" outcome it also
    /// schedules the delayed summary, which is done outside the lock.
    /// </summary>
    private void MarkNetworkTransitionRender()
    {
        long recoveredTransitionId = 0;
        lock (_networkTransitionLock)
        {
            var t = _networkTransition;
            if (t != null && !t.Emitted && t.FirstRenderTick == 0)
            {
                t.FirstRenderTick = Environment.TickCount64;
                if (string.Equals(t.Outcome, "reconnected", StringComparison.Ordinal))
                {
                    recoveredTransitionId = t.Id;
                }
            }
        }
        // A transition id of 0 means there is nothing to schedule, and
        // ScheduleRecoveredTransitionSummary returns at once.
        ScheduleRecoveredTransitionSummary(recoveredTransitionId);
    }
    /// <summary>
    /// Emits the summary for a reconnected transition after a delay, so that the fps milestones
    /// have time to be stamped first.
    /// </summary>
    private void ScheduleRecoveredTransitionSummary(long transitionId)
    {
        if (transitionId == 0)
        {
            return;
        }
        const int finalOutcomeWindowMs = 5000;
        _ = Task.Run(async () =>
        {
            await Task.Delay(finalOutcomeWindowMs).ConfigureAwait(false);
            // Passing the id means the summary is not sent if _networkTransition has since been
            // replaced by a different transition or already emitted.
            EmitNetworkTransitionSummary("render_recovered", transitionId);
        });
    }
    /// <summary>
    /// Stamps the first time the fps reached 10, 20, 30 and 50. Example: the first call with fps 35
    /// sets the 10, 20 and 30 ticks to the same moment, and the 50 tick stays 0, which the summary
    /// reports as -1.
    /// </summary>
    private void MarkNetworkTransitionFps(int fps)
    {
        long now = Environment.TickCount64;
        lock (_networkTransitionLock)
        {
            var t = _networkTransition;
            if (t == null || t.Emitted)
            {
                return;
            }
            if (fps >= 10 && t.Fps10Tick == 0) t.Fps10Tick = now;
            if (fps >= 20 && t.Fps20Tick == 0) t.Fps20Tick = now;
            if (fps >= 30 && t.Fps30Tick == 0) t.Fps30Tick = now;
            if (fps >= 50 && t.Fps50Tick == 0) t.Fps50Tick = now;
        }
    }
    /// <summary>
    /// Setting Emitted under the lock ensures only one caller reports a transition. Once it is set,
    /// the marker methods stop writing to it, so the fields can be read after the lock is released.
    /// </summary>
    private void EmitNetworkTransitionSummary(string reason, long expectedId = 0)
    {
        ViewerWindow.NetworkTransitionState? snapshot;
        lock (_networkTransitionLock)
        {
            var t = _networkTransition;
            if (t == null || t.Emitted)
            {
                return;
            }
            if (expectedId != 0 && t.Id != expectedId)
            {
                return;
            }
            t.Emitted = true;
            snapshot = t;
        }
        // A tick of 0 or less means the milestone never happened and is reported as -1. Any other
        // tick is reported as ms since detection, clamped at 0. Example: detected at 10000 and
        // first render at 12350 gives 2350.
        long From(long tick) => tick <= 0 ? -1 : Math.Max(0, tick - snapshot.DetectedTick);
        var attrs =
            $"transition_id={snapshot.Id} reason={reason} outcome={snapshot.Outcome} old_connection={snapshot.OldConnection} " +
            $"new_connection={_peer.ConnectionType} disconnect_ms={From(snapshot.DisconnectTick)} reconnect_start_ms={From(snapshot.ReconnectStartTick)} " +
            $"reconnect_end_ms={From(snapshot.ReconnectEndTick)} first_decode_ms={From(snapshot.FirstDecodeTick)} first_render_ms={From(snapshot.FirstRenderTick)} " +
            $"fps10_ms={From(snapshot.Fps10Tick)} fps20_ms={From(snapshot.Fps20Tick)} fps30_ms={From(snapshot.Fps30Tick)} fps50_ms={From(snapshot.Fps50Tick)} " +
            $"attempts={snapshot.Attempts} final_rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} frames_delta={Interlocked.Read(ref _renderedFramesTotal) - snapshot.FramesBefore}";
        _qualityTelemetry.Event("network_transition_summary", attrs);
        AnomalyTelemetryRecorder.Record("network_transition_summary", attrs);
        // Every outcome except "survived" also triggers an anomaly capture.
        if (!string.Equals(snapshot.Outcome, "survived", StringComparison.Ordinal))
        {
            AnomalyTelemetryRecorder.Trigger("network_transition", attrs, _peer.TelemetrySessionId);
        }
    }
    /// <summary>
    /// Builds an H.264 decoder on the thread pool. It installs the decoder only if this is still
    /// the newest prewarm request, decoding is not stopping and no decoder is present.
    /// </summary>
    private void QueueDecoderPrewarm(string reason)
    {
        int generation = Interlocked.Increment(ref _decoderPrewarmGeneration);
        _ = Task.Run(() =>
        {
            long start = Environment.TickCount64;
            var candidate = new HwDecoder();
            bool ready = candidate.TryInit("h264");
            bool installed = false;
            if (ready)
            {
                lock (_decoderLock)
                {
                    if (generation == Volatile.Read(ref _decoderPrewarmGeneration) &&
                        Volatile.Read(ref _decodeStopping) == 0 &&
                        _decoder is null)
                    {
                        _decoder = candidate;
                        // Nulling the local hands ownership to _decoder, so the Dispose below runs
                        // only for a candidate that was not installed, including one whose TryInit
                        // failed.
                        candidate = null!;
                        installed = true;
                    }
                }
            }
            candidate?.Dispose();
            long elapsed = Math.Max(0, Environment.TickCount64 - start);
            // Only an installed decoder is logged and reported. A failed or discarded prewarm
            // leaves no trace here.
            if (installed)
            {
                Log($"Decoder prewarmed elapsed={elapsed}ms reason={reason}");
                ReportVideoPipelineTelemetry("decoder_prewarmed", $"{reason}_elapsed_{elapsed}ms");
            }
        });
    }
    /// <summary>
    /// Sets up the GPU presenter for a given size at Background dispatcher priority. A size of 0 or
    /// less, or a disabled presenter, skips the whole request.
    /// </summary>
    private void QueuePresenterPrewarm(int width, int height, string reason)
    {
        if (width <= 0 || height <= 0 || Volatile.Read(ref _gpuPresenterDisabled) != 0)
        {
            return;
        }
        int generation = Interlocked.Increment(ref _presenterPrewarmGeneration);
        // If posting to the dispatcher throws TaskCanceledException or InvalidOperationException,
        // the exception is swallowed and the prewarm is skipped.
        try
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                // A later request bumps the generation, so an earlier callback that is still
                // queued does nothing and only the newest size is prewarmed.
                if (generation != Volatile.Read(ref _presenterPrewarmGeneration) ||
                    Volatile.Read(ref _decodeStopping) != 0)
                {
                    return;
                }
                long start = Environment.TickCount64;
                try
                {
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                    // The presenter is created once and reused, and later prewarms only call
                    // TryPrewarm with the new size.
                    _gpuPresenter ??= new GpuFramePresenter(hwnd);
                    bool ready = _gpuPresenter.TryPrewarm(width, height);
                    long elapsed = Math.Max(0, Environment.TickCount64 - start);
                    Log($"GPU presenter prewarm ready={(ready ? 1 : 0)} elapsed={elapsed}ms reason={reason}");
                    ReportVideoPipelineTelemetry("presenter_prewarmed", $"{reason}_ready_{(ready ? 1 : 0)}_elapsed_{elapsed}ms", 0, width, height);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
                {
                    // Only the exception type name is logged for the two caught exception kinds.
                    Log("GPU presenter prewarm ERR: " + ex.GetType().Name);
                }
            });
        }
        catch (TaskCanceledException) { }
        catch (InvalidOperationException) { }
    }
    private void OnIceRestartCompleted(IceRestartOutcome outcome)
    {
        // Packs the outcome into one underscore-joined token so that it fits both the quality
        // event and the pipeline telemetry reason.
        var reason = $"{outcome.Role}_generation_{outcome.Generation}_success_{(outcome.Success ? 1 : 0)}_" +
            $"reason_{outcome.Reason}_elapsed_{outcome.ElapsedMs}ms";
        _qualityTelemetry.Event("ice_restart_outcome", reason);
        ReportVideoPipelineTelemetry("ice_restart", reason);
    }
    /// <summary>
    /// Maps the stored presentation-mode code to a name, and any code outside 1 to 4 gives "none".
    /// </summary>
    private string CurrentPresentationMode() => Volatile.Read(ref _lastPresentationMode) switch
    {
        1 => "shared_gpu",
        2 => "gpu_upload",
        3 => "writeable_bitmap",
        4 => "d3d11_upload",
        _ => "none"
    };
    /// <summary>
    /// Throttles periodic pipeline samples to every 2 s during the first 30 s of a session and
    /// every 30 s after that. Example: at a session age of 10 s, a sample 1.5 s after the last one
    /// is skipped.
    /// </summary>
    private void ReportPeriodicPipelineTelemetry()
    {
        if (Volatile.Read(ref _decodeStopping) != 0) return;
        long now = Environment.TickCount64;
        long age = Math.Max(0, now - Volatile.Read(ref _sessionStartedTick));
        long interval = age <= 30_000 ? 2_000 : 30_000;
        long previous = Interlocked.Read(ref _lastPipelineTelemetrySampleTick);
        if (previous > 0 && now - previous < interval) return;
        // The compare-exchange lets only one of several concurrent callers that read the same
        // previous tick go on to emit a sample.
        if (Interlocked.CompareExchange(ref _lastPipelineTelemetrySampleTick, now, previous) != previous) return;
        ReportVideoPipelineTelemetry("diagnostic_sample", "periodic", stage: "viewer_live");
    }
    /// <summary>
    /// Asks VideoPipelineTelemetryClient.ShouldCapture before doing any work. Any exception from
    /// the core report is logged with event and stage and not rethrown to the caller.
    /// </summary>
    private void ReportVideoPipelineTelemetry(string eventName, string reason = "",
        int firstFrameMs = 0, int width = 0, int height = 0, string stage = "",
        uint rtpTimestamp = 0)
    {
        if (!VideoPipelineTelemetryClient.ShouldCapture(
                _peer.TelemetrySessionId, eventName, stage)) return;
        try
        {
            ReportVideoPipelineTelemetryCore(
                eventName, reason, firstFrameMs, width, height, stage, rtpTimestamp);
        }
        catch (Exception ex)
        {
            Log($"Pipeline telemetry ERR event={eventName} stage={stage}: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
