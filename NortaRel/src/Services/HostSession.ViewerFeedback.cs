/*
 * Turns feedback messages the viewer sends as JSON into host-side telemetry and session state:
 * frame-integrity diagnostic requests, visual probe results, capacity reports, render
 * acknowledgements and IDR decode confirmations. Each handler returns early once _disposed is
 * nonzero and reads fields through GetInt32, GetDouble and GetInt64, which give 0 for a missing or
 * out-of-range property. Visual probe results and ExpireVisualProbes share _pendingVisualProbes,
 * keyed by RTP timestamp. A result removes its entry, while a timeout removes it and resets the
 * good-result streak that recovery detection depends on. Pipeline telemetry goes through
 * ReportVideoPipelineTelemetry, which checks ShouldCapture and logs any exception from the core
 * reporter instead of rethrowing it.
 */
using System.Text.Json;
using NortaRel.Core;

namespace NortaRel.Services;

internal sealed partial class HostSession : IDisposable
{
    /// <summary>
    /// Compares the host's record of a sent frame with the viewer's accepted and delivered counts
    /// for the same RTP timestamp, classifies the result, records a telemetry event and replies to
    /// the viewer with a video_diag_response carrying both sides.
    /// </summary>
    private void HandleVideoDiagRequest(JsonElement root)
    {
        // A nonzero _disposed means the session is being torn down, so the request is ignored
        // rather than touching _peer or telemetry.
        if (_disposed != 0) return;

        try
        {
            // Without a valid unsigned 32-bit rtp_ts there is no frame to look up, so the request
            // is dropped with no reply and no event.
            if (!root.TryGetProperty("rtp_ts", out var tsEl) ||
                !tsEl.TryGetUInt32(out var rtpTs))
                return;

            // A hash that is present but not a string makes GetString throw
            // InvalidOperationException, which the catch below logs.
            string hash = root.TryGetProperty("hash", out var hEl)
                ? hEl.GetString() ?? string.Empty
                : string.Empty;

            // The hash is parsed as hexadecimal, so "1A2B" gives 6699; an empty or non-hex string
            // leaves viewerHash at 0, while the raw string is still echoed in the event and reply.
            ulong viewerHash = 0;
            ulong.TryParse(hash,
                           System.Globalization.NumberStyles.HexNumber,
                           System.Globalization.CultureInfo.InvariantCulture,
                           out viewerHash);

            // Each counter defaults to 0 when absent or not representable as Int32, so a partial
            // report is still classified instead of rejected.
            int vAcceptedPackets       = GetInt32(root, "accepted_packets");
            int vDeliveredPackets      = GetInt32(root, "delivered_packets");
            int vAcceptedSeqFirst      = GetInt32(root, "accepted_seq_first");
            int vAcceptedSeqLast       = GetInt32(root, "accepted_seq_last");
            int vDeliveredSeqFirst     = GetInt32(root, "delivered_seq_first");
            int vDeliveredSeqLast      = GetInt32(root, "delivered_seq_last");
            int vAcceptedFirstMissing  = GetInt32(root, "accepted_first_missing");
            int vDeliveredFirstMissing = GetInt32(root, "delivered_first_missing");
            int vSecurityRejects       = GetInt32(root, "security_rejects");

            // ── Host side ──────────────────────────────────────────────────
            bool found = _peer.TryGetSentFrameDiagnostics(rtpTs, out var h);

            // Constrói os diagnostics do viewer a partir dos valores capturados.
            var viewerSide = new VideoFrameTransportDiagnostics(
                RtpTimestamp: rtpTs,
                FirstSequence: (ushort)vAcceptedSeqFirst,
                LastSequence:  (ushort)vAcceptedSeqLast,
                PacketCount:   vAcceptedPackets,
                PayloadBytes:  0,
                MissingEstimated: 0,
                OutOfOrderCount: 0,
                MarkerCount: 1,
                ArrivalSpanMs: 0);

            // Built the same way as the accepted side but from the delivered counts; the ushort
            // casts keep only the low 16 bits, so 65537 becomes 1.
            var viewerDeliveredSide = new VideoFrameTransportDiagnostics(
                RtpTimestamp: rtpTs,
                FirstSequence: (ushort)vDeliveredSeqFirst,
                LastSequence:  (ushort)vDeliveredSeqLast,
                PacketCount:   vDeliveredPackets,
                PayloadBytes:  0,
                MissingEstimated: 0,
                OutOfOrderCount: 0,
                MarkerCount: 1,
                ArrivalSpanMs: 0);

            // The viewer reports no security error code or inter-frame gap count, so both are
            // fixed at 0 and only the reject count comes from the message.
            var viewerPipeDiag = new VideoFramePipelineDiagnostics(
                viewerSide,
                viewerDeliveredSide,
                SecurityRejectCount: vSecurityRejects,
                SecurityLastError: 0,
                InterFrameMissingCount: 0);

            // The classifier receives h even when found is false, so it must rely on found rather
            // than on the contents of h.
            string verdict = VideoFrameIntegrityClassifier.Classify(
                found, h, viewerHash, viewerPipeDiag);

            // The accepted-stage gap wins; the delivered-stage gap is used only when the accepted
            // value is 0, and 0 here means no missing packet was reported.
            ushort missingSeq = (ushort)(vAcceptedFirstMissing != 0 ? vAcceptedFirstMissing : vDeliveredFirstMissing);
            string missingNalRole = "unknown";
            int missingFragmentIndex = 0;
            int missingFragmentCount = 0;
            // The NAL role lookup runs only for a nonzero sequence, and a failed lookup may
            // already have written the out values.
            if (missingSeq != 0 && !_peer.TryGetSentPacketNalRole(
                    rtpTs, missingSeq,
                    out missingNalRole,
                    out missingFragmentIndex,
                    out missingFragmentCount))
            {
                // Restores the defaults after a failed lookup so the event and reply never carry
                // partial values from it.
                missingNalRole = "unknown";
                missingFragmentIndex = 0;
                missingFragmentCount = 0;
            }

            // Host-side fields fall back to "none" or 0 when no sent-frame record was found,
            // keeping the key=value layout fixed.
            _qualityTelemetry.Event("frame_integrity_verdict",
                $"rtp_ts={rtpTs} verdict={verdict} found={(found ? 1 : 0)} " +
                $"host_hash={(found ? h.FingerprintHex : "none")} viewer_hash={hash} " +
                $"expected_packets={(found ? h.ExpectedPackets : 0)} queued_packets={(found ? h.QueuedPackets : 0)} " +
                $"accepted_packets={vAcceptedPackets} delivered_packets={vDeliveredPackets} security_rejects={vSecurityRejects} " +
                $"missing_seq={missingSeq} missing_nal_role={missingNalRole} " +
                $"missing_fragment={missingFragmentIndex}/{missingFragmentCount}");

            // Responde ao viewer com tudo que ele precisa para logar localmente.
            _ = _peer.SendJsonAsync(new
            {
                type = "video_diag_response",
                rtp_ts = rtpTs,
                verdict,
                found,
                host_hash       = found ? h.FingerprintHex : string.Empty,
                host_bytes      = found ? h.Bytes          : 0,
                host_nal_count  = found ? h.NalCount       : 0,
                host_expected_packets = found ? h.ExpectedPackets : 0,
                host_queued_packets = found ? h.QueuedPackets : 0,
                host_seq_first  = found ? h.FirstSequence  : 0,
                host_seq_last   = found ? h.LastSequence   : 0,
                viewer_hash = hash,
                viewer_accepted_packets = vAcceptedPackets,
                viewer_delivered_packets = vDeliveredPackets,
                viewer_security_rejects = vSecurityRejects,
                viewer_missing_seq      = missingSeq,
                viewer_missing_nal_role = missingNalRole,
                viewer_missing_fragment_index = missingFragmentIndex,
                viewer_missing_fragment_count = missingFragmentCount
            });
        }
        catch (InvalidOperationException ex)
        {
            // Reached when a present "hash" is not a string, or when a numeric field holds a
            // non-number, since TryGetInt32 throws on non-number values.
            Log("HandleVideoDiagRequest value ERR: " + ex.Message);
        }
        catch (JsonException ex)
        {
            // Logged rather than rethrown so a malformed request cannot break the message loop
            // that called this handler.
            Log("HandleVideoDiagRequest json ERR: " + ex.Message);
        }
    }

    // ── Diagnóstico visual determinístico ────────────────────────────────

    private void HandleVisualProbeResult(JsonElement root)
    {
        // Same teardown guard as the other handlers.
        if (_disposed != 0) return;
        try
        {
            // Unlike the diag request, a missing or invalid rtp_ts becomes 0 instead of aborting,
            // so the result is still counted, just unlikely to match a pending probe.
            uint ts = root.TryGetProperty("rtp_ts", out var tsElement) &&
                      tsElement.TryGetUInt32(out uint value)
                      ? value
                      : 0;
            // A null or absent health becomes "unknown"; a non-string health throws and is logged
            // by the catch below.
            string health = root.TryGetProperty("health", out var e) ? e.GetString() ?? "unknown" : "unknown";
            int rendered = GetInt32(root, "rendered");
            int renderDropped = GetInt32(root, "render_dropped");
            int renderFailed = GetInt32(root, "render_failed");
            // The ValueKind check means a non-string reason falls back to "none" instead of
            // throwing.
            string renderFailureReason = root.TryGetProperty("render_failure_reason", out var failureReasonElement) &&
                                          failureReasonElement.ValueKind == JsonValueKind.String
                ? failureReasonElement.GetString() ?? "none"
                : "none";
            double decodeLuma = GetDouble(root, "decode_luma_mad");
            double renderLuma = GetDouble(root, "render_luma_mad");
            double copyLuma = GetDouble(root, "copy_luma_mad");
            int decodeMismatches = GetInt32(root, "decode_mismatch_cells");
            int renderMismatches = GetInt32(root, "render_mismatch_cells");
            int copyMismatches = GetInt32(root, "copy_mismatch_cells");
            double decodeMs = GetDouble(root, "decode_ms");
            double renderMs = GetDouble(root, "render_ms");
            int sourceStride = GetInt32(root, "source_stride");
            int targetStride = GetInt32(root, "target_stride");
            int dimensionMismatch = GetInt32(root, "dimension_mismatch");
            int decodeToRenderMs = GetInt32(root, "decode_to_render_ms");

            // Only the first result for a pending probe matches; duplicates and results arriving
            // after ExpireVisualProbes removed the entry do not change warning, failure or
            // recovery state.
            bool matchedPending = _pendingVisualProbes.TryRemove(ts, out _);
            // Counts every result, matched or not, and drives the sampling rule for the verdict
            // event below.
            long visualResults = Interlocked.Increment(ref _visualProbeResults);
            long visualTick = Environment.TickCount64;
            int priorGood = Volatile.Read(ref _consecutiveVisualGoodResults);
            // The policy derives the new streak from health, match status and the prior streak;
            // the result is stored for both the recovery check and the next call.
            int consecutiveGood = TelemetryHealthPolicy.NextVisualGoodStreak(
                health,
                matchedPending,
                priorGood);
            Volatile.Write(ref _consecutiveVisualGoodResults, consecutiveGood);
            // Branch order matters: "bad" counts as a failure, any other non-"good" value such as
            // "unknown" counts as a warning, and only "good" can reach the recovery check;
            // comparisons ignore case.
            if (matchedPending &&
                string.Equals(health, "bad", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Increment(ref _visualProbeFailures);
                Interlocked.Exchange(ref _lastVisualFailureTick, visualTick);
            }
            else if (matchedPending &&
                     !string.Equals(health, "good", StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Increment(ref _visualProbeWarnings);
                Interlocked.Exchange(ref _lastVisualWarningTick, visualTick);
            }
            else if (matchedPending &&
                     TelemetryHealthPolicy.VisualFaultRecovered(consecutiveGood) &&
                     !TelemetryHealthPolicy.VisualFaultRecovered(priorGood))
            {
                // Single | evaluates all four exchanges, so every fault tick is cleared to 0; with
                // || the first nonzero one would stop evaluation and leave the others set.
                bool priorFaultObserved = Interlocked.Exchange(ref _lastVisualWarningTick, 0) > 0 |
                                           Interlocked.Exchange(ref _lastVisualFailureTick, 0) > 0 |
                                           Interlocked.Exchange(ref _lastVisualTimeoutTick, 0) > 0 |
                                           Interlocked.Exchange(ref _lastTxIncompleteTick, 0) > 0;
                // The recovery event is logged only if some warning, failure, timeout or
                // incomplete-transmit tick was recorded since the last recovery.
                if (priorFaultObserved)
                {
                    _qualityTelemetry.Event("visual_integrity_recovered",
                        $"rtp_ts={ts} consecutive_good={consecutiveGood}");
                }
            }
            // A healthy high-volume probe response adds no diagnostic signal. The
            // first samples, every problem, and a sparse heartbeat remain visible.
            if (!string.Equals(health, "good", StringComparison.OrdinalIgnoreCase) ||
                visualResults <= 3 || visualResults % 10 == 0)
            {
                // With good health, samples 1, 2, 3, 10, 20, 30 and so on are logged; spaces in
                // the failure reason become underscores so the line still splits cleanly on
                // whitespace.
                _qualityTelemetry.Event("visual_integrity_verdict",
                    $"sample={visualResults} rtp_ts={ts} health={health} rendered={rendered} render_dropped={renderDropped} " +
                    $"render_failed={renderFailed} render_failure_reason={renderFailureReason.Replace(' ', '_')} " +
                    $"decode_luma_mad={SessionQualityTelemetry.F(decodeLuma, "F2")} " +
                    $"render_luma_mad={SessionQualityTelemetry.F(renderLuma, "F2")} " +
                    $"copy_luma_mad={SessionQualityTelemetry.F(copyLuma, "F2")} " +
                    $"decode_mismatch_cells={decodeMismatches} render_mismatch_cells={renderMismatches} copy_mismatch_cells={copyMismatches} " +
                    $"decode_ms={SessionQualityTelemetry.F(decodeMs, "F1")} render_ms={SessionQualityTelemetry.F(renderMs, "F1")} " +
                    $"source_stride={sourceStride} target_stride={targetStride} dimension_mismatch={dimensionMismatch} " +
                    $"decode_to_render_ms={decodeToRenderMs} " +
                    $"matched_pending={(matchedPending ? 1 : 0)} probes_sent={Interlocked.Read(ref _visualProbesSent)} " +
                    $"results={visualResults} pending={_pendingVisualProbes.Count} " +
                    $"warnings={Interlocked.Read(ref _visualProbeWarnings)} failures={Interlocked.Read(ref _visualProbeFailures)} " +
                    $"timeouts={Interlocked.Read(ref _visualProbeTimeouts)}");
            }
        }
        catch (InvalidOperationException ex)
        {
            // Covers a non-string health and non-number numeric fields, which make the JsonElement
            // reads throw.
            Log("HandleVisualProbeResult value ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Treats each pending value as the tick at which the probe was sent and removes probes older
    /// than 5000 ms as timeouts.
    /// </summary>
    private void ExpireVisualProbes(long nowTick)
    {
        foreach (var pending in _pendingVisualProbes)
        {
            // Clamped at 0 in case the stored tick is later than nowTick.
            long ageMs = Math.Max(0, nowTick - pending.Value);
            // A probe sent at tick 10000 survives at 14999 (age 4999) and expires at 15000.
            if (ageMs < 5000) continue;
            // A failed removal means a result or a concurrent expiry pass already took the probe,
            // so it is not counted twice.
            if (!_pendingVisualProbes.TryRemove(pending.Key, out _)) continue;

            Interlocked.Increment(ref _visualProbeTimeouts);
            // A timeout breaks the good streak, so recovery needs a fresh run of good results, and
            // the timeout tick is later cleared by the recovery branch.
            Volatile.Write(ref _consecutiveVisualGoodResults, 0);
            Interlocked.Exchange(ref _lastVisualTimeoutTick, nowTick);
            _qualityTelemetry.Event("visual_probe_timeout",
                $"rtp_ts={pending.Key} age_ms={ageMs} pending={_pendingVisualProbes.Count} " +
                $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} established={(_peer.IsEstablished ? 1 : 0)}");
        }
    }

    // ── Helpers para leitura de JsonElement ──────────────────────────────

    private static int GetInt32(JsonElement root, string name)
    {
        // Returns 0 when the property is missing or out of range: 3000000000 or 2.5 both give 0,
        // but a non-number such as a string makes TryGetInt32 throw InvalidOperationException.
        return root.TryGetProperty(name, out var e) && e.TryGetInt32(out int v) ? v : 0;
    }

    private static double GetDouble(JsonElement root, string name)
    {
        // Same contract as GetInt32: 0 when missing, and an exception when the value is not a JSON
        // number.
        return root.TryGetProperty(name, out var e) && e.TryGetDouble(out double v) ? v : 0;
    }

    private static long GetInt64(JsonElement root, string name)
    {
        // Same contract for 64-bit counters, which can exceed Int32.
        return root.TryGetProperty(name, out var e) && e.TryGetInt64(out long v) ? v : 0;
    }

    /// <summary>
    /// Records the viewer's reported frame rates, decode queue state and stage timings as one
    /// telemetry event, without changing session state.
    /// </summary>
    private void HandleViewerCapacity(JsonElement root)
    {
        if (_disposed != 0) return;
        try
        {
            double receivedFps = GetDouble(root, "received_fps");
            double renderedFps = GetDouble(root, "rendered_fps");
            // Queue depth is clamped to 0..64, so 100 is logged as 64 and -3 as 0.
            int queue = Math.Clamp(GetInt32(root, "decode_queue_depth"), 0, 64);
            // Negative counters are floored to 0.
            long overflows = Math.Max(0L, GetInt64(root, "decode_queue_overflows"));
            long coalesced = Math.Max(0L, GetInt64(root, "render_coalesced"));
            double decodeMs = GetDouble(root, "decode_ms");
            double renderMs = GetDouble(root, "render_ms");
            double uiQueueMs = GetDouble(root, "ui_queue_ms");
            // Only the JSON literal true counts; "true" as a string or the number 1 is logged as
            // not minimized.
            bool minimized = root.TryGetProperty("minimized", out var e) &&
                             e.ValueKind == JsonValueKind.True;
            _qualityTelemetry.Event("viewer_capacity_telemetry",
                $"received_fps={SessionQualityTelemetry.F(receivedFps, "F1")} " +
                $"rendered_fps={SessionQualityTelemetry.F(renderedFps, "F1")} " +
                $"queue={queue} overflows={overflows} " +
                $"coalesced={coalesced} decode_ms={SessionQualityTelemetry.F(decodeMs, "F1")} " +
                $"render_ms={SessionQualityTelemetry.F(renderMs, "F1")} " +
                $"ui_queue_ms={SessionQualityTelemetry.F(uiQueueMs, "F1")} minimized={(minimized ? 1 : 0)}");
        }
        catch (InvalidOperationException ex)
        {
            Log("HandleViewerCapacity value ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Acknowledges that the viewer rendered a frame and passes its RTP timestamp to every consumer
    /// that waits on rendered frames.
    /// </summary>
    private void HandleVideoRendered(JsonElement root)
    {
        if (_disposed != 0) return;
        try
        {
            // An ack without a valid timestamp is dropped before any counter changes.
            if (!root.TryGetProperty("rtp_ts", out var tsElement) ||
                !tsElement.TryGetUInt32(out uint rtpTs))
                return;
            // Counters and the last-ack tick are updated before the peer and correlation calls, so
            // they reflect the ack even if a later call throws.
            Interlocked.Increment(ref _videoRenderedAcksReceived);
            Interlocked.Exchange(ref _lastVideoRenderedAckTick, Environment.TickCount64);
            _peer.ObserveRenderedFrame(rtpTs);
            CompleteInputRenderCorrelations(rtpTs);
            CompleteScreenConfigurationPresentation(rtpTs);
        }
        catch (InvalidOperationException ex)
        {
            Log("HandleVideoRendered value ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Handles the viewer's confirmation that an IDR frame decoded, feeding it to the adaptive
    /// keyframe recovery when recovery is waiting for one.
    /// </summary>
    private void HandleIdrDecoded(JsonElement root)
    {
        if (_disposed != 0) return;

        try
        {
            if (!root.TryGetProperty("rtp_ts", out var tsEl) ||
                !tsEl.TryGetUInt32(out var rtpTs))
                return;

            int bytes = GetInt32(root, "bytes");
            // Any ack with a valid timestamp marks the viewer as able to send decode acks, even if
            // the ack is then ignored.
            Volatile.Write(ref _viewerSupportsIdrDecodeAck, true);

            bool matched;
            bool awaitingConfirmation;
            long currentRetryMs;
            int currentAttempt;
            // The lock keeps the awaiting check, the OnIdrDecoded call and the retry and attempt
            // snapshot consistent with one another.
            lock (_adaptiveKeyframeRecoveryLock)
            {
                awaitingConfirmation = _adaptiveKeyframeRecovery.AwaitingConfirmation ||
                    _adaptiveKeyframeRecovery.PostIdrHoldActive;
                // Short-circuit means OnIdrDecoded runs only while recovery awaits confirmation or
                // holds after an IDR.
                matched = awaitingConfirmation &&
                    _adaptiveKeyframeRecovery.OnIdrDecoded(rtpTs);
                currentRetryMs = _adaptiveKeyframeRecovery.CurrentRetryMs;
                currentAttempt = _adaptiveKeyframeRecovery.Attempt;
            }
            if (!awaitingConfirmation)
            {
                long idx = Interlocked.Increment(ref _routineIdrAcksIgnored);
                // Routine acks outside recovery are logged only at counts 1, 2, 120, 240 and so
                // on.
                if (idx <= 2 || idx % 120 == 0)
                {
                    _qualityTelemetry.Event("routine_idr_ack_ignored",
                        $"count={idx} rtp_ts={rtpTs} bytes={bytes}");
                }
                return;
            }

            // The drain snapshot is taken only for acks that arrive during recovery, and
            // post_idr_hold in the event mirrors matched.
            var drainSnapshot = GetPostIdrTransportDrainSnapshot();
            _qualityTelemetry.Event("idr_decode_confirmation",
                $"rtp_ts={rtpTs} bytes={bytes} matched={(matched ? 1 : 0)} " +
                $"retry_ms={currentRetryMs} attempt={currentAttempt} rtt_ms={SessionQualityTelemetry.F(Volatile.Read(ref _latestNetworkRttMs), "F1")} " +
                $"post_idr_hold={(matched ? 1 : 0)} drain_safe={(drainSnapshot.LocalTransportDrained ? 1 : 0)} " +
                $"pacer_ms={SessionQualityTelemetry.F(drainSnapshot.PacerMs, "F1")} pacer_queued_bytes={drainSnapshot.PacerQueuedBytes} " +
                $"inflight_bytes={drainSnapshot.InflightBytes} cwnd_bytes={drainSnapshot.CongestionWindowBytes} " +
                $"window_fill_ratio={SessionQualityTelemetry.F(drainSnapshot.WindowFillRatio, "F2")}");
            ReportVideoPipelineTelemetry(
                "idr_state",
                matched ? "decode_ack_matched" : "decode_ack_unmatched",
                stage: "idr_decode_ack",
                rtpTimestamp: rtpTs);

            // Only matched acks reach the plain log.
            if (matched)
                Log($"IDR decode confirmado pelo viewer: ts={rtpTs} bytes={bytes}");
        }
        catch (InvalidOperationException ex)
        {
            Log("HandleIdrDecoded value ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Joins the outcome into one underscore-separated string, for example generation 3, success,
    /// reason timeout and 850 ms give
    /// "&lt;role&gt;_generation_3_success_1_reason_timeout_elapsed_850ms".
    /// </summary>
    private void OnIceRestartCompleted(IceRestartOutcome outcome)
    {
        string reason = $"{outcome.Role}_generation_{outcome.Generation}_success_{(outcome.Success ? 1 : 0)}_" +
                        $"reason_{outcome.Reason}_elapsed_{outcome.ElapsedMs}ms";
        _qualityTelemetry.Event("ice_restart_outcome", reason);
        ReportVideoPipelineTelemetry("ice_restart", reason);
    }

    /// <summary>
    /// Emits a periodic pipeline sample, every 2 s during the first 30 s of the session and every
    /// 30 s after that.
    /// </summary>
    private void ReportPeriodicPipelineTelemetry()
    {
        if (_disposed != 0) return;
        long now = Environment.TickCount64;
        // At 12 s into the session the interval is 2000 ms; at 45 s it is 30000 ms.
        long interval = Math.Max(0, now - _sessionStartedTick) <= 30_000
            ? 2_000
            : 30_000;
        long lastSample = Interlocked.Read(ref _lastPipelineTelemetrySampleTick);
        // A stored tick of 0 means no sample yet, so the first call always proceeds.
        if (lastSample > 0 && now - lastSample < interval) return;
        // The compare-exchange claims the interval; if another caller stored a newer tick since
        // the read, this call returns so at most one sample is taken per interval.
        if (Interlocked.CompareExchange(
                ref _lastPipelineTelemetrySampleTick,
                now,
                lastSample) != lastSample)
            return;
        ReportVideoPipelineTelemetry("diagnostic_sample", "periodic", stage: "host_live");
    }

    private void ReportVideoPipelineTelemetry(
        string eventName,
        string reason = "",
        int firstFrameMs = 0,
        string stage = "",
        uint rtpTimestamp = 0,
        ReadyFrameTiming? frameTiming = null,
        long inspectedTicks = 0)
    {
        // The capture check comes before any work, so events the client will not capture cost
        // nothing here.
        if (!VideoPipelineTelemetryClient.ShouldCapture(
                _peer.TelemetrySessionId, eventName, stage))
        {
            return;
        }

        // Catching everything keeps a telemetry failure from propagating into callers such as
        // HandleIdrDecoded or OnIceRestartCompleted.
        try
        {
            ReportVideoPipelineTelemetryCore(
                eventName, reason, firstFrameMs, stage, rtpTimestamp,
                frameTiming, inspectedTicks);
        }
        catch (Exception ex)
        {
            Log($"Pipeline telemetry ERR event={eventName} stage={stage}: " +
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
