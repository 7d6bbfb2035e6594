/*
 * Takes each reassembled H.264 frame from the peer, counts it for throughput and telemetry, and
 * creates the shared hardware decoder on first use. It screens the frame with an admission policy
 * and then decodes it. On rejection, decode failure or concealed corruption, it flushes the
 * decoder and asks for a keyframe under a backoff. A successfully decoded frame goes into one
 * pending slot under _renderLock: a newer frame replaces an undispatched older one, and only one
 * Dispatcher callback is queued at a time to take the slot, drop it if too old, and present it.
 * Each presented frame advances the one-second FPS window, which sends capacity feedback to the
 * host and may queue a telemetry sample on the thread pool.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NortaRel;
using NortaRel.Media.Video;
using NortaRel.Core;
using Vortice.DXGI;

namespace NortaRel.Views
{
    public partial class ViewerWindow : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Receive-side handler for one frame occupying the first length bytes of data. Everything
        /// up to the decode runs on the caller's thread, and presentation is posted to the
        /// Dispatcher. rtpTimestamp identifies the frame in host diagnostics, acks and visual
        /// tracking.
        /// </summary>
        private unsafe void OnVideoFrameInternal(byte[] data, int length, uint rtpTimestamp)
        {
            // A null buffer, a non-positive length or a length past the buffer end is dropped
            // before any counter moves, so bad callbacks never skew the stats.
            if (data == null || length <= 0 || length > data.Length) return;
            // _dataPktCount is a plain increment, not Interlocked; it only gates the
            // first-five-frames logging and the decode_format event on the first frame.
            _dataPktCount++;

            // streamFrame is the 1-based count within the current stream, so the value 1 marks the
            // first frame since that counter was last zeroed and triggers the one-shot resets
            // below.
            var streamFrame = Interlocked.Increment(ref _streamReceivedFrames);
            var tick = Environment.TickCount64;
            Interlocked.Exchange(ref _lastReceiveTickValue, tick);
            if (streamFrame == 1L)
            {
                // Re-arms the per-transport one-shot flags so the 60 s stable-UDP record and the
                // 30 s stable-route record can fire again, both timed from this first frame's
                // tick.
                Interlocked.Exchange(ref _tcpStartupNoRtpRetryConsumed, 0);
                Volatile.Write(ref _transportFirstFrameTick, tick);
                Interlocked.Exchange(ref _earlyUdpDropRecordedForTransport, 0);
                Interlocked.Exchange(ref _stableUdpHistoryRecorded, 0);
                Interlocked.Exchange(ref _stableRouteQualityRecorded, 0);
            }
            var stableSince = Volatile.Read(ref _transportFirstFrameTick);
            // Example: first frame at tick 10 000 and now at 70 000 gives 60 000 ms. If ICE is on
            // UDP, the CompareExchange flips the flag from 0 to 1, so only the call that wins
            // registers the route, once per transport.
            if (stableSince > 0 && tick - stableSince >= 60000L &&
                string.Equals(_peer.GetActiveIceProtocol(), "udp", StringComparison.OrdinalIgnoreCase) &&
                Interlocked.CompareExchange(ref _stableUdpHistoryRecorded, 1, 0) == 0)
            {
                MainWindow.RegisterStableUdpRoute(_peer.RemoteProfileKey, tick - stableSince, _peer.TransportHistoryContext);
            }
            // These window counters are drained once per second by UpdateFpsWindowIfDue into
            // received FPS and bitrate.
            Interlocked.Increment(ref _receivedFramesInWindow);
            Interlocked.Add(ref _bytesInWindow, length);
            if (_dataPktCount <= 5) Log($"OnVideoFrame #{_dataPktCount} ENTRY len={length}");

            // The NAL structure is parsed once here, and the summary is reused for telemetry, the
            // admission check and keyframe detection.
            var frameSummary = H264FrameDiagnostics.AnalyzeStructure(data.AsSpan(0, length));
            var hasHostDiagnostics = _peer.TryTakeReceivedVideoFrameDiagnostics(rtpTimestamp, out var hostDiagnostics);
            string? frameDiagnosticDetails = null;
            // Frame details are sampled on the first frame and on every 120th (120, 240, …). On
            // the first frame, the string is reused below so it isn't formatted twice.
            if (streamFrame == 1L || streamFrame % 120L == 0L)
            {
                frameDiagnosticDetails = FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics);
                _qualityTelemetry.Event("frame_rx_sample",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} stream_frame={streamFrame} bytes={length} {frameDiagnosticDetails}");
            }
            if (streamFrame == 1L)
            {
                _qualityTelemetry.Event("first_frame_received",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} bytes={length} " +
                    $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} connection={_peer.ConnectionType} " +
                    (frameDiagnosticDetails ?? FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics)));
            }
            if (streamFrame == 1L)
            {
                ReportVideoPipelineTelemetry("first_frame_received", "", 0, 0, 0, "frame_reconstructed", rtpTimestamp);
            }
            // A frame counts as a self-contained keyframe only when IDR slices arrive together
            // with SPS and PPS; only such frames can restart decoding from nothing.
            bool hasReconstructableIdr = frameSummary.HasIdr && frameSummary.HasSps && frameSummary.HasPps;
            if (hasReconstructableIdr)
            {
                _qualityTelemetry.Event("idr_received_complete",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} bytes={length} " +
                    $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} " +
                    FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics));
            }

            // While minimized, frames are still counted and logged above but are neither decoded
            // nor presented.
            if (_isMinimized) return;

            HwDecoder decoder;
            // The decoder is created lazily under _decoderLock so concurrent callers share one
            // instance. The local copy lets the decode itself run outside the lock. TryInit's
            // result is not checked here; IsAvailable is checked below.
            lock (_decoderLock)
            {
                if (_decoder == null)
                {
                    _decoder = new HwDecoder();
                    _decoder.TryInit("h264");
                }
                decoder = _decoder;
            }
            if (!decoder.IsAvailable) { if (_dataPktCount <= 5) Log("decoder NOT available"); return; }

            // The policy receives the structure summary and host diagnostics by ref, plus the VCL
            // NAL count learned from the last clean IDR (see below), and decides whether the frame
            // may reach the decoder.
            var admission = VideoFrameAdmissionPolicy.Evaluate(
                ref frameSummary,
                hasHostDiagnostics,
                ref hostDiagnostics,
                Volatile.Read(ref _expectedVclNalCount));
            // A rejected frame is counted as concealed and never decoded. The decoder is flushed
            // so later frames don't predict from missing data. The failure streak is cleared
            // because the decoder never saw the frame, and a PLI goes out only if the backoff
            // allows it.
            if (admission.Reject)
            {
                var concealedFrames = Interlocked.Increment(ref _concealedFramesTotal);
                var streamConcealedFrames = Interlocked.Increment(ref _streamConcealedFrames);
                decoder.Flush();
                _decodeFailureStreak = 0;
                var shouldRequestPli = _pliBackoff.ShouldRequest(Environment.TickCount64);
                _qualityTelemetry.Event("transport_frame_rejected",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} reason={admission.Reason} " +
                    $"concealed_total={concealedFrames} stream_concealed={streamConcealedFrames} " +
                    $"expected_vcl={Volatile.Read(ref _expectedVclNalCount)} pli={(shouldRequestPli ? 1 : 0)} " +
                    FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics));
                Log("Frame RTP incompleto rejeitado antes do decoder: " + admission.Reason +
                    "; PLI=" + (shouldRequestPli ? "sent" : "backoff"));
                RequestFrameDiagnosis(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics,
                    "predecode_" + admission.Reason);
                if (shouldRequestPli) _peer.RequestKeyframe();
                return;
            }

            // A null result means no picture came out for this input.
            var dec = decoder.Decode(data, 0, length);
            if (dec == null)
            {
                _decodeFailureStreak++;
                Interlocked.Increment(ref _decodeFailuresTotal);
                Interlocked.Increment(ref _streamDecodeFailures);
                // Frames skipped while the decoder waits for an IDR are counted separately and get
                // no diagnosis request; other failure stages count as decoder rejects and are
                // diagnosed.
                if (decoder.LastFailureStage == "awaiting_idr")
                    Interlocked.Increment(ref _streamAwaitingIdrSkips);
                else
                {
                    Interlocked.Increment(ref _streamDecoderRejects);
                    RequestFrameDiagnosis(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics,
                        "decoder_" + decoder.LastFailureStage);
                }
                if (_dataPktCount <= 5) Log($"#{_dataPktCount} decode returned null (streak={_decodeFailureStreak})");
                // For a complete IDR that still failed, the restart helper gets the first chance;
                // if it reports success, the streak-based PLI below is skipped for this frame.
                if (hasReconstructableIdr &&
                    TryRestartDecoderAfterIdrFailure(decoder, rtpTimestamp, length)) return;
                // 3 consecutive failures → the decoder lost its reference chain
                // (e.g. a lost slice). Request a fresh keyframe, rate-limited.
                if (_decodeFailureStreak >= 3 && _pliBackoff.ShouldRequest(Environment.TickCount64))
                {
                    Log($"Decode failure streak — requesting keyframe via PLI (next cooldown {_pliBackoff.CurrentCooldownMs}ms)");
                    decoder.Flush();
                    _qualityTelemetry.Event("pli_requested",
                        $"reason=decode_failure stream_epoch={Volatile.Read(ref _streamEpoch)} " +
                        $"failures_total={Interlocked.Read(ref _decodeFailuresTotal)} stream_failures={Interlocked.Read(ref _streamDecodeFailures)} " +
                        $"decoder_stage={decoder.LastFailureStage} decoder_code={decoder.LastFailureCode} rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} cooldown_ms={_pliBackoff.CurrentCooldownMs} " +
                        "decoder_flushed=1 visual_refresh=1 " +
                        FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics));
                    // Besides the RTCP PLI, the policy may also route a request over the control
                    // channel. It is passed -1 when no earlier control request was recorded,
                    // otherwise the elapsed milliseconds clamped at 0.
                    _peer.RequestKeyframe();
                    var requestTick = Environment.TickCount64;
                    var previousControlRequest = Volatile.Read(ref _lastControlKeyframeRequestTick);
                    if (KeyframeEscalationPolicy.ShouldUseControlChannel(
                        rtcpAttemptsSinceDecode: 1,
                        controlChannelOpen: _peer.IsEstablished,
                        msSinceLastControlRequest: previousControlRequest > 0
                            ? Math.Max(0L, requestTick - previousControlRequest)
                            : -1L))
                    {
                        SendKeyframeRequestViaControl("decode_failure", 0L, 1, requestTick);
                    }
                    // The streak is reset only when a PLI was actually sent; while the backoff
                    // holds, the streak keeps growing and every later failure retries the backoff
                    // check.
                    _decodeFailureStreak = 0;
                }
                return;
            }
            // Decode latency and its EMA are only fed by inputs that produced output, including
            // the corrupted ones handled next.
            _decodeLatency.Add(decoder.LastDecodeMilliseconds);
            UpdateEma(ref _viewerDecodeMsEma, decoder.LastDecodeMilliseconds, 0.18);
            // The decoder output a picture but flagged errors. Its buffer is released and it is
            // never presented, so the last clean frame stays on screen. The decoder is flushed,
            // and a keyframe is requested subject to the shared PLI backoff.
            if (decoder.LastFrameHadDecodeErrors)
            {
                var concealedFrames = Interlocked.Increment(ref _concealedFramesTotal);
                var streamConcealedFrames = Interlocked.Increment(ref _streamConcealedFrames);
                dec.Value.ReleaseCpuBuffer();
                decoder.Flush();
                _decodeFailureStreak = 0;
                var concealmentTick = Environment.TickCount64;
                var shouldRequestPli = _pliBackoff.ShouldRequest(concealmentTick);
                Log("Frame corrompido ocultado - mantendo ultimo quadro limpo; PLI=" +
                    (shouldRequestPli ? "sent" : "backoff"));
                _qualityTelemetry.Event("corruption_frozen",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} concealed_total={concealedFrames} " +
                    $"stream_concealed={streamConcealedFrames} bytes={length} decode_flags={decoder.LastDecodeErrorFlags} " +
                    $"decoder_stage={decoder.LastFailureStage} decoder_code={decoder.LastFailureCode} " +
                    $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} pli={(shouldRequestPli ? 1 : 0)} " +
                    $"cooldown_ms={_pliBackoff.CurrentCooldownMs} " +
                    FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics));
                // This string goes to the anomaly recorder and formats RTT directly with F1 rather
                // than through SessionQualityTelemetry.F.
                var corruptionDetails =
                    $"rtp_ts={rtpTimestamp} decode_flags={decoder.LastDecodeErrorFlags} rtt_ms={_peer.RttMs:F1} pli={(shouldRequestPli ? 1 : 0)}";
                AnomalyTelemetryRecorder.Trigger("video_corruption", corruptionDetails, _peer.TelemetrySessionId);
                RequestFrameDiagnosis(
                    rtpTimestamp,
                    frameSummary,
                    hasHostDiagnostics,
                    hostDiagnostics,
                    "concealment");
                if (shouldRequestPli)
                    _peer.RequestKeyframe();
                return;
            }
            // Only an IDR that decoded cleanly reaches here. It sets the VCL count the admission
            // policy expects from later frames, resets the PLI backoff, and acknowledges the host.
            if (hasReconstructableIdr)
            {
                if (frameSummary.VclNalCount > 0)
                    Volatile.Write(ref _expectedVclNalCount, frameSummary.VclNalCount);
                _pliBackoff.Reset();
                // Acknowledge to the host only once the IDR actually decoded.
                _peer.SendJsonAsync(new { type = "idr_decoded", rtp_ts = rtpTimestamp, bytes = length, stream_epoch = Volatile.Read(ref _streamEpoch) });
                _qualityTelemetry.Event("idr_decoded_clean",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} bytes={length} " +
                    $"decode_ms={SessionQualityTelemetry.F(decoder.LastDecodeMilliseconds, "F1")} " +
                    $"failures_total={Interlocked.Read(ref _decodeFailuresTotal)} concealed_total={Interlocked.Read(ref _concealedFramesTotal)} " +
                    "idr_ack=sent " +
                    FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics));
            }
            _decodeFailureStreak = 0;
            // On the first decoded frame of the stream, the connection-attempt elapsed time is
            // stored. Math.Max(1) keeps it nonzero, because 0 means "unset" to the
            // CompareExchange.
            if (Interlocked.Increment(ref _streamDecodedFrames) == 1L)
            {
                Interlocked.CompareExchange(
                    ref _firstDecodedAttemptMs,
                    Math.Max(1L, _peer.ConnectionTiming.AttemptElapsedMs),
                    0L);
            }
            var now = Environment.TickCount64;
            Volatile.Write(ref _lastDecodedRtpTimestamp, rtpTimestamp);
            // longGap must be computed from the previous decode tick before the write below
            // overwrites it. Example: last decode 2 s ago with a threshold below 2000 ms means
            // this frame ends a stall.
            var longGap = now - Volatile.Read(ref _lastDecodedTick) >= SessionTuning.StallThresholdMs;
            Volatile.Write(ref _lastDecodedTick, now);
            Interlocked.Exchange(ref _streamReceivedAtLastDecode, streamFrame);
            Interlocked.Exchange(ref _stallRtcpKeyframeAttempts, 0);
            // Each Exchange reads and clears in one step, so a runtime stall recovery is reported
            // once, by whichever frame first decodes after it.
            var recoveryStage = Interlocked.Exchange(ref _runtimeStallRecoveryStage, 0);
            var recoveryStarted = Interlocked.Exchange(ref _runtimeStallRecoveryStartedTick, 0L);
            if (recoveryStage > 0)
            {
                var recoveryMs = recoveryStarted > 0 ? Math.Max(0L, now - recoveryStarted) : 0L;
                _qualityTelemetry.Event("runtime_stall_recovered", $"stage={recoveryStage} recovery_ms={recoveryMs} rtp_ts={rtpTimestamp}");
                ReportVideoPipelineTelemetry("watchdog_action", $"runtime_stall_recovered_stage_{recoveryStage}_{recoveryMs}ms",
                    0, 0, 0, "stall_recovered", rtpTimestamp);
            }
            // Either a long gap or a pending reconnect request means a stall just ended, so the
            // stall PLI backoff is re-armed and the request flag cleared.
            if (longGap || Volatile.Read(ref _stallReconnectRequested) != 0)
            {
                // Restore the stall backoff now that we're clearly out of the stall.
                lock (_stallPliLock) _stallPliBackoff.Reset();
                Interlocked.Exchange(ref _stallReconnectRequested, 0);
            }
            Interlocked.Exchange(ref _firstFrameDecoded, 1);
            MarkNetworkTransitionDecode();
            if (!_videoOkSent)
            {
                _videoOkSent = true;
                _peer.SendJsonAsync(new { type = "video_ok" });
                Log("Primeiro frame decodado - video_ok enviado ao host");
                _qualityTelemetry.Event("first_frame_decoded",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} bytes={length} " +
                    $"decode_ms={SessionQualityTelemetry.F(decoder.LastDecodeMilliseconds, "F1")} " +
                    $"concealed={(decoder.LastFrameHadDecodeErrors ? 1 : 0)} video_ok=sent " +
                    FrameDiagnosticDetails(rtpTimestamp, frameSummary, hasHostDiagnostics, hostDiagnostics));
                ReportVideoPipelineTelemetry("first_frame_decoded", "", 0, dec.Value.Width, dec.Value.Height, "decoder_output", rtpTimestamp);
            }

            var decodedFrame = dec.Value;
            var stride        = decodedFrame.Stride;
            var width         = decodedFrame.Width;
            var height        = decodedFrame.Height;
            var pixels        = decodedFrame.Pixels;
            var nativeAddress = decodedFrame.NativeAddress;
            var cpuLen        = decodedFrame.CpuBufferLength;
            // checked throws on overflow rather than wrapping. The signature reads exactly stride
            // × height bytes and runs only when the CPU buffer holds at least that many.
            var validCpuLen   = checked(stride * height);
            if (RuntimeDiagnostics.DetailedTelemetryEnabled &&
                decodedFrame.IsCpu &&
                cpuLen >= validCpuLen)
            {
                try
                {
                    var signatureStarted = Stopwatch.GetTimestamp();
                    // The pixels come from either the managed array or native memory. The raw span
                    // over NativeAddress is bounded by validCpuLen, which the length check above
                    // guarantees is within cpuLen.
                    var visualSignature = VisualFrameDiagnostics.Compute(pixels != null
                        ? pixels.AsSpan(0, validCpuLen)
                        : new ReadOnlySpan<byte>((void*)nativeAddress, validCpuLen),
                        stride, width, height);
                    RecordDecodedVisual(rtpTimestamp, visualSignature, decoder.LastDecodeMilliseconds, stride, width, height);
                    var signatureMs = (Stopwatch.GetTimestamp() - signatureStarted) * 1000.0 / Stopwatch.Frequency;
                    PerfCounter.Record("visual_signature_decode", signatureMs);
                }
                catch (ArgumentException ex)
                {
                    _qualityTelemetry.Event("visual_signature_error", $"stage=decode rtp_ts={rtpTimestamp} type={ex.GetType().Name}");
                }
            }
            if (_dataPktCount <= 5) Log(decodedFrame.IsGpu
                ? $"#{_dataPktCount} decoded GPU {width}x{height} slot={decodedFrame.GpuSlot}"
                : $"#{_dataPktCount} decoded CPU {width}x{height} stride={stride} native={(decodedFrame.IsNativeCpu ? 1 : 0)} bufferLen={cpuLen}");
            if (_dataPktCount == 1L)
                _qualityTelemetry.Event("decode_format",
                    $"width={width} height={height} stride={stride} gpu={(decodedFrame.IsGpu ? 1 : 0)} " +
                    $"native={(decodedFrame.IsNativeCpu ? 1 : 0)} buffer_bytes={cpuLen}");

            // Replace any pending frame with this one (drop the old one if
            // the UI thread hasn't dispatched yet — we only want the latest)
            var shouldDispatch = false;
            // The slot swap happens under _renderLock. The replaced frame's CPU buffer is released
            // after the lock is left, and it counts as a coalesced drop only if the slot actually
            // held a frame.
            DecodedVideoFrame replacedFrame;
            uint replacedRtpTimestamp;
            lock (_renderLock)
            {
                replacedFrame = _pendingRenderFrame.Frame;
                // A default slot has neither a CPU nor a GPU frame, which yields timestamp 0 and
                // means "nothing replaced".
                replacedRtpTimestamp = replacedFrame.IsCpu || replacedFrame.IsGpu
                    ? _pendingRenderFrame.RtpTimestamp : 0u;
                _pendingRenderFrame = new PendingRenderFrame(
                    decodedFrame,
                    rtpTimestamp,
                    Stopwatch.GetTimestamp(),
                    decoder.LastDecodeMilliseconds);
                // _renderQueued keeps at most one Dispatcher callback outstanding; while it is
                // set, newer frames only overwrite the slot and the queued callback picks up the
                // latest one.
                if (!_renderQueued)
                {
                    _renderQueued = true;
                    shouldDispatch = true;
                }
            }
            replacedFrame.ReleaseCpuBuffer();
            if (replacedRtpTimestamp != 0)
            {
                Interlocked.Increment(ref _renderCoalescedFrames);
                MarkVisualRenderDropped(replacedRtpTimestamp);
            }
            if (!shouldDispatch) return;

            // The callback runs at Render priority on the UI thread and consumes whatever frame is
            // in the slot when it runs, not necessarily the one that queued it.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                PendingRenderFrame pending;
                // The slot is emptied and the flag cleared together under the lock, so the next
                // decoded frame queues a fresh callback.
                lock (_renderLock)
                {
                    pending = _pendingRenderFrame;
                    _pendingRenderFrame = default;
                    _renderQueued = false;
                }
                if (!pending.Frame.IsCpu && !pending.Frame.IsGpu) return;

                var uiDispatchStarted = Stopwatch.GetTimestamp();
                // DecodedTicks are Stopwatch ticks. Example: 500 000 ticks elapsed at a frequency
                // of 10 000 000 gives 50 ms spent waiting in the dispatcher queue.
                var uiQueueMs = pending.DecodedTicks > 0
                    ? (uiDispatchStarted - pending.DecodedTicks) * 1000.0 / Stopwatch.Frequency
                    : 0.0;
                _uiQueueLatency.Add(uiQueueMs);
                UpdateEma(ref _viewerUiQueueMsEma, uiQueueMs, 0.18);

                // With a frame already on screen, drop a frame that is already
                // too old instead of presenting it.
                if (SafeVideoFeaturePolicy.FrameDeadlinesEnabled
                    && !DecoderPresenterFallbackActive
                    && Interlocked.Read(ref _renderedFramesTotal) > 0)
                {
                    // Deadline drops apply only once at least one frame has been rendered, so
                    // startup always shows something. An expired frame is counted as coalesced and
                    // its buffer released here, because this return is outside the try/finally
                    // below.
                    var deadline = FrameDeadlinePolicy.BeforeRender(
                        pending.DecodedTicks, uiDispatchStarted, Stopwatch.Frequency);
                    if (deadline.Expired)
                    {
                        Interlocked.Increment(ref _renderCoalescedFrames);
                        MarkVisualRenderDropped(pending.RtpTimestamp);
                        _qualityTelemetry.Event("frame_deadline_drop",
                            $"stage=render age_ms={SessionQualityTelemetry.F(deadline.AgeMs, "F1")} " +
                            $"deadline_ms={deadline.DeadlineMs} rtp_ts={pending.RtpTimestamp}");
                        pending.Frame.ReleaseCpuBuffer();
                        return;
                    }
                }

                var renderStarted = Stopwatch.GetTimestamp();
                try
                {
                    // drawCoalesced separates a frame deliberately skipped by the presenter
                    // (counted as dropped) from a real present failure. Both returns still pass
                    // through the finally, which releases the buffer.
                    if (!TryPresentDecodedFrame(
                        pending.Frame,
                        pending.RtpTimestamp,
                        out var targetStride,
                        out var renderedVisual,
                        out var visualSignatureRenderMs,
                        out var drawCoalesced))
                    {
                        if (drawCoalesced)
                        {
                            Interlocked.Increment(ref _renderCoalescedFrames);
                            MarkVisualRenderDropped(pending.RtpTimestamp);
                        }
                        else
                            MarkVisualRenderFailed(pending.RtpTimestamp, "present_failed");
                        return;
                    }
                    if (renderedVisual != null)
                    {
                        RecordRenderedVisual(
                            pending.RtpTimestamp,
                            renderedVisual,
                            Stopwatch.GetElapsedTime(renderStarted).TotalMilliseconds,
                            targetStride);
                        PerfCounter.Record("visual_signature_render", visualSignatureRenderMs);
                    }
                    // The first successful present swaps the loading panel for the video image.
                    if (ScreenImage.Visibility == Visibility.Collapsed)
                    {
                        ScreenImage.Visibility = Visibility.Visible;
                        LoadingPanel.Visibility = Visibility.Collapsed;
                        Log("#" + _dataPktCount + " ScreenImage VISIBLE");
                    }
                    // Exchange clears the flag, so the capture-recovery panel is hidden and
                    // reported once per recovery.
                    if (Interlocked.Exchange(ref _captureRecoveryAwaitingFrame, 0) != 0)
                    {
                        CaptureRecoveryPanel.Visibility = Visibility.Collapsed;
                        _qualityTelemetry.Event("capture_recovery_frame_presented", "rtp_ts=" + pending.RtpTimestamp);
                    }
                    // _frameCount counts only presented frames and is read and reset by
                    // UpdateFpsWindowIfDue, which is called from here on the UI thread.
                    _frameCount++; // for FPS counter (real rate after coalescing)
                    var renderedTotal = Interlocked.Increment(ref _renderedFramesTotal);
                    var streamRendered = Interlocked.Increment(ref _streamRenderedFrames);
                    Interlocked.Exchange(ref _lastRenderedTick, Environment.TickCount64);
                    Volatile.Write(ref _lastRenderedRtpTimestamp, pending.RtpTimestamp);
                    _inputSender.ObserveRenderedFrame(pending.RtpTimestamp);
                    MarkNetworkTransitionRender();
                    UpdateFpsWindowIfDue();
                    // This block is one-shot, guarded by CompareExchange: the first rendered frame
                    // records the visible time, reports the pipeline, and tells the peer video is
                    // presented.
                    if (Interlocked.CompareExchange(ref _firstRenderLogged, 1, 0) == 0)
                    {
                        _qualityTelemetry.Event("first_frame_rendered",
                            $"stream_epoch={Volatile.Read(ref _streamEpoch)} rendered_total={renderedTotal} stream_rendered={streamRendered} " +
                            $"width={pending.Frame.Width} height={pending.Frame.Height} " +
                            $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")}");
                        // The attempt time is clamped to 0–120 000 ms before the int cast, so a
                        // very long attempt cannot overflow or go negative.
                        var visibleMs = (int)Math.Clamp(_peer.ConnectionTiming.AttemptElapsedMs, 0, 120000);
                        MainWindow.RecordTransportMediaOutcome(_peer, visibleMs, 0L, false);
                        ReportVideoPipelineTelemetry("first_frame_rendered", "", visibleMs,
                            pending.Frame.Width, pending.Frame.Height, "presented", pending.RtpTimestamp);
                        ScheduleStablePipelineTelemetry(visibleMs, pending.Frame.Width, pending.Frame.Height);
                        _peer.MarkVideoPresented();
                    }
                    // Once 30 s have passed since the transport's first frame, sustained route
                    // quality is recorded once; the flag was re-armed on that first frame.
                    var routeStart = Volatile.Read(ref _transportFirstFrameTick);
                    var sustainedMs = routeStart > 0 ? Math.Max(0L, Environment.TickCount64 - routeStart) : 0L;
                    if (sustainedMs >= 30000L &&
                        Interlocked.CompareExchange(ref _stableRouteQualityRecorded, 1, 0) == 0)
                        MainWindow.RecordTransportMediaOutcome(_peer, 0L, sustainedMs, false);

                    // Tell the host which RTP timestamp is actually on screen.
                    var nowTick = Environment.TickCount64;
                    // _lastRenderAckTick is only touched inside this UI-thread callback. Example:
                    // with RenderAckIntervalMs at 100, frames presented 16 ms apart send roughly
                    // every sixth timestamp.
                    if (nowTick - _lastRenderAckTick >= RenderAckIntervalMs) // cap at ~10/s
                    {
                        _lastRenderAckTick = nowTick;
                        _peer.SendJsonAsync(new { type = "video_rendered", rtp_ts = pending.RtpTimestamp });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during presentation is recorded as a render failure named by
                    // its exception type, and the frame is not counted as rendered.
                    MarkVisualRenderFailed(pending.RtpTimestamp, "wpf_" + ex.GetType().Name);
                    Log("#" + _dataPktCount + " render ERR: " + ex.Message);
                }
                finally
                {
                    // This block runs on every path out of the try, including the failed-present
                    // return. Render time is recorded and the frame's CPU buffer is released
                    // exactly here for those paths.
                    var renderMs = Stopwatch.GetElapsedTime(renderStarted).TotalMilliseconds;
                    _renderLatency.Add(renderMs);
                    UpdateEma(ref _viewerRenderMsEma, renderMs, 0.18);
                    _decodeToRenderLatency.Add(uiQueueMs + renderMs);
                    pending.Frame.ReleaseCpuBuffer();
                    PerfCounter.Record("render", renderMs);
                }
            }));
        }

        /// <summary>
        /// Copies a BGRA32 source buffer into a WriteableBitmap shown by ScreenImage. It returns
        /// false only when the source is null or shorter than stride × height; a signature error
        /// after the copy still returns true.
        /// </summary>
        private unsafe bool TryPresentWriteableBitmap(
            nint sourceAddress,
            int sourceLength,
            int sourceStride,
            int width,
            int height,
            uint rtpTimestamp,
            out int targetStride,
            out VisualFrameSignature? renderedVisual,
            out double visualSignatureRenderMs)
        {
            renderedVisual = null;
            visualSignatureRenderMs = 0;
            // Resize backing bitmap if needed
            if (_wbmp == null || _wbmpW != width || _wbmpH != height)
            {
                // The backing bitmap is rebuilt at 96 DPI Bgra32 whenever the frame size changes,
                // and ScreenImage is pointed at it on the next line.
                _wbmp = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                _wbmpW = width; _wbmpH = height;
                if (_dataPktCount <= 5) Log($"#{_dataPktCount} created WriteableBitmap fallback {width}x{height} bbStride={_wbmp.BackBufferStride}");
            }
            if (ScreenImage.Source != _wbmp) ScreenImage.Source = _wbmp;

            // Blit decoded frame into the bitmap respecting strides
            var dstStride = _wbmp.BackBufferStride;
            targetStride = dstStride;
            // Required source bytes. Example: 1920×1080 at stride 7680 needs 8 294 400 bytes;
            // anything shorter skips the frame.
            var tightSrcLen = sourceStride * height;
            if (sourceAddress == IntPtr.Zero || sourceLength < tightSrcLen)
            {
                Log($"#{_dataPktCount} render skipped: sourceLength={sourceLength} < required={tightSrcLen} " +
                    $"(width={width} height={height} stride={sourceStride} bbStride={dstStride})");
                return false;
            }
            // The method waits up to 2 ms for the lock, then falls back to a blocking Lock, so the
            // copy always happens under the bitmap lock.
            if (!_wbmp.TryLock(TimeSpan.FromMilliseconds(2)))
            {
                _wbmp.Lock();
            }

            try
            {
                var src = (byte*)sourceAddress;
                var dst = (byte*)_wbmp.BackBuffer;
                // With equal strides, the whole frame is copied in one block. Otherwise it is
                // copied row by row using the smaller stride: a source stride of 7744 against a
                // back-buffer stride of 7680 copies 7680 bytes per row.
                if (dstStride == sourceStride)
                {
                    var len = (long)dstStride * height;
                    Buffer.MemoryCopy(src, dst, len, len);
                }
                else
                {
                    var rowBytes = Math.Min(dstStride, sourceStride);
                    for (var y = 0; y < height; y++)
                        Buffer.MemoryCopy(src + (long)y * sourceStride, dst + (long)y * dstStride, rowBytes, rowBytes);
                }
                // The whole frame is marked dirty so WPF re-uploads the full bitmap.
                _wbmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
                // The signature is computed from the back buffer after the copy, so it reflects
                // what is actually displayed.
                if (RuntimeDiagnostics.DetailedTelemetryEnabled)
                {
                    var signatureStarted = Stopwatch.GetTimestamp();
                    renderedVisual = VisualFrameDiagnostics.Compute(
                        new ReadOnlySpan<byte>((void*)_wbmp.BackBuffer, checked(dstStride * height)),
                        dstStride, width, height);
                    visualSignatureRenderMs = (Stopwatch.GetTimestamp() - signatureStarted) * 1000.0 / Stopwatch.Frequency;
                }
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException here comes from the signature step. The frame is marked as
                // a failed visual render while the method still returns true.
                _qualityTelemetry.Event("visual_signature_error", $"stage=render rtp_ts={rtpTimestamp} type={ex.GetType().Name}");
                MarkVisualRenderFailed(rtpTimestamp, "render_signature_" + ex.GetType().Name);
            }
            finally
            {
                // Unlock runs in finally so the bitmap is never left locked, whichever path the
                // try took.
                _wbmp.Unlock();
            }
            return true;
        }

        /// <summary>
        /// Measures UI-thread backlog by posting a Background-priority action and timing how long
        /// it waits to run. Background runs after Render and Input work, so a lag of 150 ms or more
        /// is reported as a dispatcher stall.
        /// </summary>
        private void ProbeDispatcherLag()
        {
            long posted;
            try
            {
                var dispatcher = Dispatcher;
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;

                posted = Stopwatch.GetTimestamp();
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Samples that run after the window has unloaded are discarded.
                    if (!IsLoaded) return;
                    var lagMs = (Stopwatch.GetTimestamp() - posted) * 1000.0 / Stopwatch.Frequency;
                    _dispatcherLag.Add(lagMs);
                    if (lagMs >= 150)
                        AnomalyTelemetryRecorder.Trigger("ui_dispatcher_stall", $"lag_ms={lagMs:F1}", _peer.TelemetrySessionId);
                }));
            }
            catch (InvalidOperationException)
            {
                // Dispatcher shutdown raced this diagnostic probe. The window is
                // already being closed; skip the sample.
            }
            catch (TaskCanceledException)
            {
                // Dispatcher shutdown already cancelled outstanding operations.
            }
        }

        /// <summary>
        /// Closes the FPS window once at least 1000 ms have elapsed. Example: 1250 ms, 1 562 500
        /// bytes and 75 presented frames give 1 562 500 × 8 / 1 250 000 = 10.0 Mbps and 75 / 1.25 =
        /// 60 fps.
        /// </summary>
        private void UpdateFpsWindowIfDue()
        {
            var elapsedMs = _fpsTimer.ElapsedMilliseconds;
            if (elapsedMs < 1000L)
            {
                return;
            }

            // Exchange drains the counters atomically against concurrent increments from the
            // receive path, so no frame or byte is counted in two windows.
            var bytes = Interlocked.Exchange(ref _bytesInWindow, 0L);
            var receivedFrames = Interlocked.Exchange(ref _receivedFramesInWindow, 0L);
            var seconds = elapsedMs / 1000d;
            var mbps = (bytes * 8d) / (seconds * 1_000_000d);
            var receivedFps = receivedFrames / seconds;
            var measuredRealFps = (int)Math.Round(_frameCount / seconds, MidpointRounding.AwayFromZero);
            _lastFpsValue = measuredRealFps;
            MarkNetworkTransitionFps(measuredRealFps);
            // Rates below 1 Mbps are shown in Kbps, so 0.45 Mbps displays as "450 Kbps".
            _lastBwStr = mbps >= 1.0 ? $"{mbps:F1} Mbps" : $"{(mbps * 1000d):F0} Kbps";
            RefreshPingDisplay();
            // The frame count and stopwatch are reset only after all rates are computed from them,
            // starting the next window.
            _frameCount = 0;
            _fpsTimer.Restart();
            SendViewerCapacityFeedback(receivedFps, measuredRealFps);
            QueueViewerTelemetrySample(measuredRealFps, mbps);
        }

        // Viewer→host capacity feedback, sent once per FPS window.
        private void SendViewerCapacityFeedback(double receivedFps, int renderedFps)
        {
            // Queue depth is read under _pendingDecodeGate. The overflow and coalesced counters
            // are cumulative totals, while the timings are EMAs clamped to at least 0 and rounded
            // to two decimals.
            int pendingDecode;
            lock (_pendingDecodeGate)
                pendingDecode = _pendingDecodeFrames.Count;
            _peer.SendJsonAsync(new
            {
                type = "viewer_capacity",
                received_fps = Math.Round(Math.Max(0, receivedFps), 2),
                rendered_fps = Math.Max(0, renderedFps),
                decode_queue_depth = pendingDecode,
                decode_queue_overflows = Interlocked.Read(ref _decodeQueueOverflows),
                render_coalesced = Interlocked.Read(ref _renderCoalescedFrames),
                decode_ms = Math.Round(Math.Max(0, Volatile.Read(ref _viewerDecodeMsEma)), 2),
                render_ms = Math.Round(Math.Max(0, Volatile.Read(ref _viewerRenderMsEma)), 2),
                ui_queue_ms = Math.Round(Math.Max(0, Volatile.Read(ref _viewerUiQueueMsEma)), 2),
                minimized = _isMinimized
            });
        }

        /// <summary>
        /// Lock-free exponential moving average. NaN, infinity and negative samples are ignored; a
        /// target of 0 or less is seeded with the sample. Example with alpha 0.18: current 10 and
        /// sample 20 give 10 + 10 × 0.18 = 11.8.
        /// </summary>
        private static void UpdateEma(ref double target, double sample, double alpha)
        {
            if (!double.IsFinite(sample) || sample < 0)
                return;
            double current, next;
            do
            {
                current = Volatile.Read(ref target);
                next = current <= 0
                    ? sample
                    : current + (sample - current) * alpha;
            } while (Interlocked.CompareExchange(ref target, next, current) != current);
        }

        /// <summary>
        /// Queues at most one telemetry sample at a time, and only when detailed telemetry is on. A
        /// busy flag drops new requests while a sample is running.
        /// </summary>
        private void QueueViewerTelemetrySample(int measuredRealFps, double mbps)
        {
            if (!RuntimeDiagnostics.DetailedTelemetryEnabled)
                return;
            if (Interlocked.CompareExchange(ref _viewerTelemetrySampleBusy, 1, 0) != 0)
                return;

            // UnsafeQueueUserWorkItem does not flow the ExecutionContext. The state object carries
            // the window, FPS and bitrate so the lambda captures nothing.
            ThreadPool.UnsafeQueueUserWorkItem(state =>
            {
                var work = (ViewerTelemetryWorkItem)state;
                try
                {
                    work.Owner.CollectViewerTelemetrySample(work.Fps, work.Mbps);
                }
                catch (Exception ex)
                {
                    Log("Viewer telemetry sample ERR: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // The busy flag is cleared in finally, so a failing sample still lets the next
                    // window queue another.
                    Volatile.Write(ref work.Owner._viewerTelemetrySampleBusy, 0);
                }
            }, new ViewerTelemetryWorkItem(this, measuredRealFps, mbps));
        }
    }
}
