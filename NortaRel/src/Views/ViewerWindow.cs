/*
 * Gathers per-frame video diagnostics for telemetry and for messages to the host, and matches the
 * host's visual probes against what this viewer decoded and rendered. For the probes, host
 * requests and local decode/render observations are stored under `_visualProbeLock`, keyed by RTP
 * timestamp. Every probe-state change calls TrySendVisualProbeResult, so whichever of request,
 * decode and render outcome arrives last produces the report. Reports are sent at most once per
 * stored request. TrimVisualProbeStateLocked keeps both maps bounded by VisualObservationCapacity.
 * SendSessionStateAsync sends the viewer's capabilities and current audio, pause and safe-mode
 * state to the peer in a fixed, awaited order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SIPSorcery.Net;
using NortaRel.Core;
using NortaRel.Media;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Builds one line of space-separated key=value pairs. Without pipeline diagnostics it ends
    /// with pipeline_diag=missing, and none of the accepted/delivered fields are added.
    /// </summary>
    private static string FrameDiagnosticDetails(
        uint rtpTimestamp,
        H264FrameSummary summary,
        bool hasPipeline,
        VideoFramePipelineDiagnostics pipeline)
    {
        // The NAL type mask is printed as eight hex digits. The flags become 1 or 0 so the line
        // stays a flat list of tokens.
        var details = $"rtp_ts={rtpTimestamp} hash={summary.FingerprintHex} nals={summary.NalCount} vcl_nals={summary.VclNalCount} " +
                      $"nal_mask={summary.NalTypeMask:X8} idr={(summary.HasIdr ? 1 : 0)} " +
                      $"sps={(summary.HasSps ? 1 : 0)} pps={(summary.HasPps ? 1 : 0)} " +
                      $"annexb={(summary.HasAnnexBStartCode ? 1 : 0)}";
        if (!hasPipeline)
        {
            return details + " pipeline_diag=missing";
        }

        // Accepted and delivered counters come from two stages of the receive pipeline; printing
        // both side by side shows where packets of a frame went missing.
        var accepted = pipeline.Accepted;
        var delivered = pipeline.Delivered;
        return details +
               $" accepted_packets={accepted.PacketCount} accepted_payload_bytes={accepted.PayloadBytes} " +
               $"accepted_seq_first={accepted.FirstSequence} accepted_seq_last={accepted.LastSequence} " +
               $"accepted_missing_est={accepted.MissingEstimated} accepted_out_of_order={accepted.OutOfOrderCount} " +
               $"accepted_markers={accepted.MarkerCount} accepted_ms={SessionQualityTelemetry.F(accepted.ArrivalSpanMs, "F1")} " +
               $"delivered_packets={delivered.PacketCount} delivered_payload_bytes={delivered.PayloadBytes} " +
               $"delivered_seq_first={delivered.FirstSequence} delivered_seq_last={delivered.LastSequence} " +
               $"delivered_missing_est={delivered.MissingEstimated} delivered_out_of_order={delivered.OutOfOrderCount} " +
               $"delivered_markers={delivered.MarkerCount} delivered_ms={SessionQualityTelemetry.F(delivered.ArrivalSpanMs, "F1")} " +
               $"security_rejects={pipeline.SecurityRejectCount} security_error={pipeline.SecurityLastError} " +
               $"reorder_dropped={pipeline.ReorderDroppedPackets} interframe_missing={pipeline.InterFrameMissingCount}";
    }

    /// <summary>
    /// Asks the host to diagnose one frame, keyed by its RTP timestamp. It sends nothing unless
    /// pipeline data exists and the peer connection is established. The send is fire-and-forget, so
    /// send failures are not seen here.
    /// </summary>
    private void RequestFrameDiagnosis(
        uint rtpTimestamp,
        H264FrameSummary summary,
        bool hasPipeline,
        VideoFramePipelineDiagnostics pipeline,
        string trigger)
    {
        if (!hasPipeline || !_peer.IsEstablished)
        {
            return;
        }
        var accepted = pipeline.Accepted;
        var delivered = pipeline.Delivered;
        // Fetches the first missing sequence numbers for the accepted and delivered stages of this
        // timestamp; they are sent alongside the counters.
        _peer.TryGetReceivedFrameGapDetails(rtpTimestamp, out var acceptedFirstMissing, out var deliveredFirstMissing);
        _ = _peer.SendJsonAsync(new
        {
            type = "video_diag_request",
            rtp_ts = rtpTimestamp,
            trigger,
            hash = summary.FingerprintHex,
            nals = summary.NalCount,
            accepted_packets = accepted.PacketCount,
            accepted_seq_first = accepted.FirstSequence,
            accepted_seq_last = accepted.LastSequence,
            accepted_markers = accepted.MarkerCount,
            accepted_first_missing = acceptedFirstMissing,
            delivered_packets = delivered.PacketCount,
            delivered_seq_first = delivered.FirstSequence,
            delivered_seq_last = delivered.LastSequence,
            delivered_markers = delivered.MarkerCount,
            delivered_first_missing = deliveredFirstMissing,
            security_rejects = pipeline.SecurityRejectCount,
            security_error = pipeline.SecurityLastError,
            reorder_dropped = pipeline.ReorderDroppedPackets,
            interframe_missing = pipeline.InterFrameMissingCount
        });
    }

    /// <summary>
    /// Handles the host's answer to a video_diag_request. Each field is optional: a missing one
    /// becomes 0, "unknown" or an empty string. A present field of the wrong JSON kind makes
    /// TryGetUInt32/TryGetInt32/GetString throw InvalidOperationException, which is logged here.
    /// For example, rtp_ts sent as a string is logged this way.
    /// </summary>
    private void OnVideoDiagResponse(JsonElement root)
    {
        try
        {
            var rtpTimestamp = root.TryGetProperty("rtp_ts", out var rtp) && rtp.TryGetUInt32(out var tsv) ? tsv : 0;
            var verdict = root.TryGetProperty("verdict", out var v) ? v.GetString() ?? "unknown" : "unknown";
            var hostHash = root.TryGetProperty("host_hash", out var hh) ? hh.GetString() ?? "" : "";
            var viewerHash = root.TryGetProperty("viewer_hash", out var vh) ? vh.GetString() ?? "" : "";
            var expectedPackets = root.TryGetProperty("host_expected_packets", out var ep) && ep.TryGetInt32(out var epv) ? epv : 0;
            var queuedPackets = root.TryGetProperty("host_queued_packets", out var qp) && qp.TryGetInt32(out var qpv) ? qpv : 0;
            var acceptedPackets = root.TryGetProperty("viewer_accepted_packets", out var ap) && ap.TryGetInt32(out var apv) ? apv : 0;
            var deliveredPackets = root.TryGetProperty("viewer_delivered_packets", out var dp) && dp.TryGetInt32(out var dpv) ? dpv : 0;
            var securityRejects = root.TryGetProperty("viewer_security_rejects", out var sr) && sr.TryGetInt32(out var srv) ? srv : 0;
            // The stream epoch is read with Volatile.Read so the verdict can be tied to the stream
            // it belongs to even if another thread has just changed the epoch.
            _qualityTelemetry.Event(
                "frame_integrity_verdict",
                $"stream_epoch={Volatile.Read(ref _streamEpoch)} rtp_ts={rtpTimestamp} verdict={verdict} " +
                $"host_hash={hostHash} viewer_hash={viewerHash} expected_packets={expectedPackets} queued_packets={queuedPackets} " +
                $"accepted_packets={acceptedPackets} delivered_packets={deliveredPackets} security_rejects={securityRejects}");
            // Packet counts are printed as accepted/delivered/expected.
            Log($"Frame integrity verdict ts={rtpTimestamp}: {verdict} host={hostHash} viewer={viewerHash} packets={acceptedPackets}/{deliveredPackets}/{expectedPackets}");
        }
        catch (InvalidOperationException ex) { Log("OnVideoDiagResponse value ERR: " + ex.Message); }
    }

    /// <summary>
    /// Sends the session state in order: a screen config request, client_info capabilities, audio
    /// state, pause state, and, where it applies, the safe-mode request. Each send is awaited
    /// before the next, so the host receives them in this order. ObjectDisposedException is
    /// swallowed silently; InvalidOperationException is logged.
    /// </summary>
    async Task SendSessionStateAsync(string reason)
    {
        try
        {
            await _peer.SendJsonAsync(new { type = "get_screen_config" }).ConfigureAwait(false);
            // The capability flags tell the host which optional messages this viewer handles.
            // rtx_v1 is true only when the policy allows RTX and no transport fallback is active.
            await _peer.SendJsonAsync(new
            {
                type = "client_info",
                hostname = Environment.MachineName,
                app_version = Services.UpdateService.CurrentVersion,
                pref_filter_ev_v1 = false,
                probe_request_v1 = true,
                frame_diag_request_v1 = true,
                video_diag_request_v1 = true,
                idr_decode_ack_v1 = true,
                viewer_capacity_v1 = true,
                punch_mapping_v2 = new
                {
                    mode = "punch_mapping_race",
                    enabled = true,
                    final_ms = 350,
                    all_pair_rounds = true,
                    roundtrip_count = true
                },
                video_stream_v1 = new
                {
                    codec = "libx264rgb",
                    profile = "high444",
                    pixel_format = "bgr0",
                    color_format = "RGB 4:4:4",
                    native_resolution = true,
                    maximum_width = 8192,
                    maximum_height = 8192,
                    maximum_fps = 60,
                    dynamic_resolution = false
                },
                rtx_v1 = SafeVideoFeaturePolicy.RtxEnabled && !TransportFallbackActive
            }).ConfigureAwait(false);
            // Re-sends the current audio and minimized state so the host matches the viewer after
            // each session start.
            await _peer.SendJsonAsync(new { type = "audio_toggle", enabled = _audioEnabled }).ConfigureAwait(false);
            // Video is requested paused while the window is minimized.
            await _peer.SendJsonAsync(new { type = "video_pause", paused = _isMinimized }).ConfigureAwait(false);
            // "reconnect" is matched case-insensitively. On a reconnect, the safe-mode request
            // below is not repeated.
            var reconnect = string.Equals(reason, "reconnect", StringComparison.OrdinalIgnoreCase);
            if (SessionSafeVideoModeActive && !reconnect)
            {
                // The fallback mask is read once so the mask and capability description sent
                // together come from the same value.
                var fallbackMask = SessionVideoFallbackMask;
                await _peer.SendJsonAsync(new
                {
                    type = "video_safe_mode",
                    reason = Volatile.Read(ref _sessionVideoFallbackReason),
                    mask = (int)fallbackMask,
                    capabilities = SessionVideoFallbackProfile.Describe(fallbackMask),
                    version = BuildInfo.Version,
                    requested_by = "viewer_window"
                }).ConfigureAwait(false);
            }
            // Spaces in the reason and policy summary become underscores so each value stays a
            // single token in the key=value line.
            _qualityTelemetry.Event("session_state_sent",
                $"reason={reason.Replace(' ', '_')} audio_enabled={(_audioEnabled ? 1 : 0)} " +
                $"video_paused={(_isMinimized ? 1 : 0)} screen_config_requested=1 " +
                $"visual_probe_v1=0 idr_decode_ack_v1=1 " +
                $"viewer_capacity_v1=1 video_fallback_profile_v1=1 direct_tcp_v1=1 direct_tcp_v2=1 " +
                $"capture_recovery_v1=1 video_codec=libx264rgb video_profile=high444 video_max_fps=60 " +
                $"rtx_v1={(SafeVideoFeaturePolicy.RtxEnabled && !TransportFallbackActive ? 1 : 0)} session_safe={(SessionSafeVideoModeActive ? 1 : 0)} " +
                $"fallback_mask={(int)SessionVideoFallbackMask} " +
                $"video_policy={SafeVideoFeaturePolicy.Summary.Replace(' ', '_')}");
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException ex)
        {
            Log($"SendSessionStateAsync invalid state: {ex.Message}");
        }
    }

    /// <summary>
    /// Stores a host probe for a frame and tries to pair it with local observations. Nothing is
    /// done unless detailed telemetry is enabled.
    /// </summary>
    private void OnVisualProbeRequest(JsonElement root)
    {
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        try
        {
            // The host sends the probe as rtp_timestamp, payload, dark_percent and gray_percent. A
            // probe without a valid unsigned rtp_timestamp cannot be matched to a frame, so it is
            // dropped without telemetry.
            if (!root.TryGetProperty("rtp_timestamp", out var tsElement) || !tsElement.TryGetUInt32(out var rtpTimestamp))
            {
                return;
            }
            // A missing payload becomes an empty string, and missing numbers become 0. A width or
            // height of 0 later disables the dimension-mismatch check.
            var cells = root.TryGetProperty("payload", out var cellsElement) ? cellsElement.GetString() ?? "" : "";
            int dark = root.TryGetProperty("dark_percent", out var darkElement) && darkElement.TryGetInt32(out var darkValue) ? darkValue : 0;
            int gray = root.TryGetProperty("gray_percent", out var grayElement) && grayElement.TryGetInt32(out var grayValue) ? grayValue : 0;
            int edge = root.TryGetProperty("edge", out var edgeElement) && edgeElement.TryGetInt32(out var edgeValue) ? edgeValue : 0;
            int sourceWidth = root.TryGetProperty("width", out var widthElement) && widthElement.TryGetInt32(out var widthValue) ? widthValue : 0;
            int sourceHeight = root.TryGetProperty("height", out var heightElement) && heightElement.TryGetInt32(out var heightValue) ? heightValue : 0;
            // A payload that cannot be parsed into a signature is reported once as invalid and
            // then dropped.
            if (!VisualFrameSignature.TryParse(cells, dark, gray, edge, out var source) || source is null)
            {
                _qualityTelemetry.Event("visual_probe_invalid", $"rtp_ts={rtpTimestamp}");
                return;
            }

            lock (_visualProbeLock)
            {
                // The indexer replaces any earlier request for the same timestamp. ReceivedTick
                // feeds wait_ms and decides which requests are trimmed first.
                _visualProbeRequests[rtpTimestamp] = new VisualProbeRequest(source, sourceWidth, sourceHeight, Environment.TickCount64);
                TrimVisualProbeStateLocked();
            }
            var received = Interlocked.Increment(ref _visualProbeReceived);
            // Samples the log: probes 1, 2, 3 and then every 30th (30, 60, ...) are recorded.
            if (received <= 3 || received % 30 == 0)
            {
                _qualityTelemetry.Event(
                    "visual_probe_received",
                    $"sample={received} rtp_ts={rtpTimestamp} source_width={sourceWidth} source_height={sourceHeight}");
            }
            // The decode or render observation may already be stored, in which case the report can
            // go out now.
            TrySendVisualProbeResult(rtpTimestamp);
        }
        catch (InvalidOperationException ex) { Log("OnVisualProbeRequest value ERR: " + ex.Message); }
    }

    /// <summary>
    /// Stores the decoded-frame signature for a timestamp, replacing any earlier observation. A
    /// replacement starts with empty render fields.
    /// </summary>
    private void RecordDecodedVisual(
        uint rtpTimestamp,
        VisualFrameSignature signature,
        double decodeMs,
        int stride,
        int width,
        int height)
    {
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        lock (_visualProbeLock)
        {
            // Only timestamps new to the map are enqueued. Since observations are removed only
            // through the queue or a full reset, each stored key appears once in the order queue.
            var added = !_visualObservations.ContainsKey(rtpTimestamp);
            _visualObservations[rtpTimestamp] = new VisualObservation
            {
                Decoded = signature,
                DecodeMs = decodeMs,
                SourceStride = stride,
                Width = width,
                Height = height,
                DecodedTick = Environment.TickCount64
            };
            if (added) _visualObservationOrder.Enqueue(rtpTimestamp);
            TrimVisualProbeStateLocked();
        }
        TrySendVisualProbeResult(rtpTimestamp);
    }

    /// <summary>
    /// Adds the render result to an existing observation. A render with no stored decode for that
    /// timestamp is not recorded.
    /// </summary>
    private void RecordRenderedVisual(
        uint rtpTimestamp,
        VisualFrameSignature signature,
        double renderMs,
        int targetStride)
    {
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        lock (_visualProbeLock)
        {
            if (_visualObservations.TryGetValue(rtpTimestamp, out var observation))
            {
                observation.Rendered = signature;
                observation.RenderMs = renderMs;
                observation.TargetStride = targetStride;
                observation.RenderedTick = Environment.TickCount64;
            }
        }
        TrySendVisualProbeResult(rtpTimestamp);
    }

    /// <summary>
    /// Marks a frame whose render was skipped. Timestamp 0 is ignored.
    /// </summary>
    private void MarkVisualRenderDropped(uint rtpTimestamp)
    {
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        if (rtpTimestamp == 0) return;
        lock (_visualProbeLock)
        {
            if (_visualObservations.TryGetValue(rtpTimestamp, out var observation))
            {
                observation.RenderDropped = true;
            }
        }
        TrySendVisualProbeResult(rtpTimestamp);
    }

    /// <summary>
    /// Marks a failed render. A blank reason becomes "unknown"; spaces and '=' become '_' so the
    /// reason fits the key=value telemetry line.
    /// </summary>
    private void MarkVisualRenderFailed(uint rtpTimestamp, string reason)
    {
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        if (rtpTimestamp == 0) return;
        lock (_visualProbeLock)
        {
            if (_visualObservations.TryGetValue(rtpTimestamp, out var observation))
            {
                observation.RenderFailed = true;
                observation.RenderFailureReason = string.IsNullOrWhiteSpace(reason)
                    ? "unknown"
                    : reason.Replace(' ', '_').Replace('=', '_');
            }
        }
        TrySendVisualProbeResult(rtpTimestamp);
    }

    /// <summary>
    /// Builds and sends a report only when a request and an observation exist for the timestamp and
    /// the render outcome is known. The report is built under the lock, and the request is removed
    /// there, so a later call for the same timestamp finds no request and sends nothing. Counters,
    /// logging and sending happen outside the lock.
    /// </summary>
    private void TrySendVisualProbeResult(uint rtpTimestamp)
    {
        VisualProbeReport? report = null;
        long sample;
        lock (_visualProbeLock)
        {
            if (!_visualProbeRequests.TryGetValue(rtpTimestamp, out var request) ||
                !_visualObservations.TryGetValue(rtpTimestamp, out var observation))
            {
                return;
            }
            // A decode alone is not enough; the report waits until the frame was rendered, dropped
            // or failed.
            if (observation.Rendered is null && !observation.RenderDropped && !observation.RenderFailed) return;

            // Three comparisons are made: source vs decoded, source vs rendered, and decoded vs
            // rendered (the copy step). Without a rendered signature, the last two stay default.
            var decodeComparison = VisualFrameDiagnostics.Compare(request.Source, observation.Decoded);
            var renderComparison = observation.Rendered is null
                ? default
                : VisualFrameDiagnostics.Compare(request.Source, observation.Rendered);
            var copyComparison = observation.Rendered is null
                ? default
                : VisualFrameDiagnostics.Compare(observation.Decoded, observation.Rendered);
            // Dimensions are checked only when the host sent both width and height above 0. For
            // example, source 1920x1080 against decoded 1920x1088 is a mismatch.
            var dimensionMismatch = request.SourceWidth > 0 && request.SourceHeight > 0 &&
                                   (request.SourceWidth != observation.Width ||
                                    request.SourceHeight != observation.Height);
            // Health is the worst of six inputs. For example, a good decode with a dropped render
            // gives "warn", while any dimension mismatch or render failure gives "bad".
            var health = MaxVisualHealth(
                decodeComparison.Health,
                observation.Rendered is null ? "good" : renderComparison.Health,
                observation.Rendered is null ? "good" : copyComparison.Health,
                observation.RenderDropped ? "warn" : "good",
                observation.RenderFailed ? "bad" : "good",
                dimensionMismatch ? "bad" : "good");
            // DecodeToRenderMs is -1 when the frame never rendered (RenderedTick 0). Both
            // durations are clamped at 0.
            report = new VisualProbeReport(
                rtpTimestamp,
                health,
                observation.Rendered is not null,
                observation.RenderDropped,
                observation.RenderFailed,
                observation.RenderFailureReason,
                decodeComparison,
                renderComparison,
                copyComparison,
                observation.DecodeMs,
                observation.RenderMs,
                observation.SourceStride,
                observation.TargetStride,
                observation.Width,
                observation.Height,
                request.SourceWidth,
                request.SourceHeight,
                dimensionMismatch,
                observation.RenderedTick > 0 ? Math.Max(0, observation.RenderedTick - observation.DecodedTick) : -1,
                Math.Max(0, Environment.TickCount64 - request.ReceivedTick));
            // The observation stays stored; only the request is consumed.
            _visualProbeRequests.Remove(rtpTimestamp);
        }
        if (report is null) return;

        sample = Interlocked.Increment(ref _visualProbeResults);
        var now = Environment.TickCount64;
        if (report.RenderDropped)
        {
            Interlocked.Increment(ref _visualRenderDrops);
            Interlocked.Exchange(ref _lastVisualRenderDropTick, now);
        }
        // "bad" counts as a failure, and any other non-good value counts as a warning. Each also
        // records the tick when it happened.
        if (string.Equals(report.Health, "bad", StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _visualProbeFailures);
            Interlocked.Exchange(ref _lastVisualFailureTick, now);
        }
        else if (!string.Equals(report.Health, "good", StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _visualProbeWarnings);
            Interlocked.Exchange(ref _lastVisualWarningTick, now);
        }
        // Every non-good result is logged. Good ones are sampled as results 1, 2, 3 and then every
        // 10th.
        if (!string.Equals(report.Health, "good", StringComparison.OrdinalIgnoreCase) ||
            sample <= 3 || sample % 10 == 0)
        {
            _qualityTelemetry.Event(
                "visual_probe_result",
                $"sample={sample} rtp_ts={report.RtpTimestamp} health={report.Health} rendered={(report.Rendered ? 1 : 0)} " +
                $"render_dropped={(report.RenderDropped ? 1 : 0)} render_failed={(report.RenderFailed ? 1 : 0)} " +
                $"render_failure_reason={(string.IsNullOrEmpty(report.RenderFailureReason) ? "none" : report.RenderFailureReason)} " +
                $"decode_luma_mad={SessionQualityTelemetry.F(report.DecodeComparison.LumaMeanAbsoluteDifference, "F2")} " +
                $"render_luma_mad={SessionQualityTelemetry.F(report.RenderComparison.LumaMeanAbsoluteDifference, "F2")} " +
                $"copy_luma_mad={SessionQualityTelemetry.F(report.CopyComparison.LumaMeanAbsoluteDifference, "F2")} " +
                $"decode_sat_mad={SessionQualityTelemetry.F(report.DecodeComparison.SaturationMeanAbsoluteDifference, "F2")} " +
                $"decode_max_luma={report.DecodeComparison.MaximumLumaDifference} render_max_luma={report.RenderComparison.MaximumLumaDifference} " +
                $"dark_diff={report.DecodeComparison.DarkPercentDifference} gray_diff={report.DecodeComparison.GrayPercentDifference} edge_diff={report.DecodeComparison.EdgeEnergyDifference} " +
                $"decode_mismatch_cells={report.DecodeComparison.MismatchedCells} render_mismatch_cells={report.RenderComparison.MismatchedCells} " +
                $"copy_mismatch_cells={report.CopyComparison.MismatchedCells} dimension_mismatch={(report.DimensionMismatch ? 1 : 0)} " +
                $"source_width={report.SourceWidth} source_height={report.SourceHeight} decoded_width={report.Width} decoded_height={report.Height} " +
                $"decode_to_render_ms={report.DecodeToRenderMs} wait_ms={report.WaitMs}");
        }
        // Every report is sent to the host, whatever the log sampling; the send is
        // fire-and-forget.
        _ = _peer.SendJsonAsync(new
        {
            type = "visual_probe_result",
            rtp_ts = report.RtpTimestamp,
            health = report.Health,
            rendered = report.Rendered ? 1 : 0,
            render_dropped = report.RenderDropped ? 1 : 0,
            render_failed = report.RenderFailed ? 1 : 0,
            render_failure_reason = string.IsNullOrEmpty(report.RenderFailureReason) ? "none" : report.RenderFailureReason,
            decode_luma_mad = report.DecodeComparison.LumaMeanAbsoluteDifference,
            render_luma_mad = report.RenderComparison.LumaMeanAbsoluteDifference,
            copy_luma_mad = report.CopyComparison.LumaMeanAbsoluteDifference,
            decode_sat_mad = report.DecodeComparison.SaturationMeanAbsoluteDifference,
            render_sat_mad = report.RenderComparison.SaturationMeanAbsoluteDifference,
            copy_sat_mad = report.CopyComparison.SaturationMeanAbsoluteDifference,
            decode_max_luma = report.DecodeComparison.MaximumLumaDifference,
            render_max_luma = report.RenderComparison.MaximumLumaDifference,
            copy_max_luma = report.CopyComparison.MaximumLumaDifference,
            decode_mismatch_cells = report.DecodeComparison.MismatchedCells,
            render_mismatch_cells = report.RenderComparison.MismatchedCells,
            copy_mismatch_cells = report.CopyComparison.MismatchedCells,
            decode_ms = report.DecodeMs,
            render_ms = report.RenderMs,
            source_stride = report.SourceStride,
            target_stride = report.TargetStride,
            width = report.Width,
            height = report.Height,
            source_width = report.SourceWidth,
            source_height = report.SourceHeight,
            dimension_mismatch = report.DimensionMismatch ? 1 : 0,
            decode_to_render_ms = report.DecodeToRenderMs,
            wait_ms = report.WaitMs
        });
    }

    /// <summary>
    /// Ranks bad as 2, warn as 1 and anything else, including null or unknown text, as 0, then
    /// returns the highest. No values gives "good".
    /// </summary>
    private static string MaxVisualHealth(params string[] values)
    {
        int rank = 0;
        foreach (var value in values)
        {
            var current = string.Equals(value, "bad", StringComparison.OrdinalIgnoreCase)
                ? 2
                : string.Equals(value, "warn", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            rank = Math.Max(rank, current);
        }
        return rank switch
        {
            2 => "bad",
            1 => "warn",
            _ => "good"
        };
    }

    /// <summary>
    /// The caller must hold `_visualProbeLock`. Observations beyond capacity are removed
    /// oldest-decoded first, together with any request for the same timestamp. Then, if requests
    /// alone still exceed capacity, the earliest received are removed. For example, with capacity
    /// N, decoding N+1 frames evicts the first one.
    /// </summary>
    private void TrimVisualProbeStateLocked()
    {
        while (_visualObservationOrder.Count > VisualObservationCapacity)
        {
            var removed = _visualObservationOrder.Dequeue();
            _visualObservations.Remove(removed);
            _visualProbeRequests.Remove(removed);
        }

        if (_visualProbeRequests.Count > VisualObservationCapacity)
        {
            // The keys are copied with ToArray before removal so the dictionary is not changed
            // while it is being enumerated.
            foreach (var key in _visualProbeRequests
                .OrderBy(item => item.Value.ReceivedTick)
                .Take(_visualProbeRequests.Count - VisualObservationCapacity)
                .Select(item => item.Key)
                .ToArray())
            {
                _visualProbeRequests.Remove(key);
            }
        }
    }

    /// <summary>
    /// Clears all three collections under one lock so the order queue and the two maps never
    /// disagree.
    /// </summary>
    private void ResetVisualProbeState()
    {
        lock (_visualProbeLock)
        {
            _visualObservations.Clear();
            _visualProbeRequests.Clear();
            _visualObservationOrder.Clear();
        }
    }

}
