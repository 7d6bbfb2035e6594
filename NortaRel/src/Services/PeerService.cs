/*
 * Sets up the media side of a SIPSorcery RTCPeerConnection for one session and clears that
 * session's state afterwards. CreateAndStartPacer builds an RTP pacer whose send callback stamps
 * each video packet with a transport-wide congestion control (TWCC) sequence number, sends it,
 * keeps it for retransmission and updates send counters. AddVideoTrack and AddAudioTrack declare
 * the H264 (with optional RTX) and Opus formats. The Wire* methods attach receive, RTCP and ICE
 * handlers. Each handler captures the session epoch, or the connection itself, at wiring time and
 * ignores events once that no longer matches. Counters are shared across threads through
 * Interlocked and Volatile, and ResetSessionStateAsync zeroes them so one session's figures do not
 * carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using NortaRel.Core;
using NortaRel.Network.Signaling;
using System.Runtime.CompilerServices;
using SipVideoFormat = SIPSorceryMedia.Abstractions.VideoFormat;

namespace NortaRel.Services;

internal sealed partial class PeerService : IDisposable, IPingTransport
{
    /// <summary>
    /// Clears every piece of per-session transport and diagnostic state. It is async only because
    /// the TWCC feedback timer is disposed asynchronously, and awaiting that disposal ensures the
    /// timer has been shut down before its field is nulled.
    /// </summary>
    private async Task ResetSessionStateAsync()
    {
        // ── Dispose the old pacer ────────────────────────────────────────────
        _pacer?.Dispose();
        // Nulling the field after disposal means any later null-conditional use sees no pacer
        // rather than a disposed one.
        _pacer = null;
        if (_twccFeedbackTimer is not null) await _twccFeedbackTimer.DisposeAsync();
        _twccFeedbackTimer = null;
        // With the generator cleared, the first TWCC-tagged packet of the next session creates a
        // fresh generator bound to that session's SSRCs and starts a new feedback timer.
        _twccGenerator = null;
        TwccProcessor.Reset();
        // RTT values are doubles held as their 64-bit patterns, so -1.0 is written through
        // DoubleToInt64Bits to keep one atomic 64-bit exchange per field.
        Interlocked.Exchange(ref _controlRttBits, BitConverter.DoubleToInt64Bits(-1.0));
        Interlocked.Exchange(ref _minimumControlRttBits, BitConverter.DoubleToInt64Bits(-1.0));
        Interlocked.Exchange(ref _mediaRttBits, BitConverter.DoubleToInt64Bits(-1.0));
        // The pacer's sendWindowAllows callback reads this window on every packet, so it is reset
        // together with TwccProcessor.
        Interlocked.Exchange(ref _videoCongestionWindowBytes, 0);

        // ── Drop RTX ring buffer and frame tracker ────────────────────────────
        _rtxBuffer.Reset();
        _frameLatencyTracker.Reset();
        _captureToRenderLatency.Reset();
        _nackSender.Reset();
        _reorderDelayController.Reset();
        _lastReorderAdjustmentTick = 0;
        _lastObservedNackGaps      = 0;
        // AddVideoTrack assigns a new receive bridge when RTX is enabled for the next connection.
        _rtxReceiveBridge = null;

        // ── Reset transport feature state ─────────────────────────────────────
        Volatile.Write(ref _remoteSupportsRtx, 0);
        // Clearing the init flag together with the sequence number and SSRC keeps RTX numbering
        // from continuing across sessions.
        _rtxSeqInit = false;
        _rtxSeqNum  = 0;
        _rtxSsrc    = 0;
        _deliveredSequenceContinuity.Reset();
        _completedFrameContinuity.Reset();

        // Pending-event flags and drop counters are cleared atomically because sending threads
        // update them with Interlocked.
        Interlocked.Exchange(ref _videoTransportFailurePending, 0);
        Interlocked.Exchange(ref _videoBackpressureDropPending, 0);
        Interlocked.Exchange(ref _videoFramesDroppedBeforePacketization, 0);
        Interlocked.Exchange(ref _videoDeadlineDrops, 0);
        Interlocked.Exchange(ref _videoCapacityDrops, 0);
        Interlocked.Exchange(ref _videoPacketTtlDrops, 0);
        Interlocked.Exchange(ref _videoAtomicRejectDrops, 0);
        Interlocked.Exchange(ref _lastVideoDropReasonCode, 0);
        Interlocked.Exchange(ref _lastVideoDropPacketCount, 0);
        Interlocked.Exchange(ref _lastVideoDropAgeUs, 0);
        Interlocked.Exchange(ref _lastVideoDropWasKeyframe, 0);
        Interlocked.Exchange(ref _txIncompleteFrames, 0);

        // ── Drop all per-session counters so inter-session diffs aren't skewed ─
        _recvCount        = 0;
        Interlocked.Exchange(ref _videoFramesReceived, 0);
        _recvVideoSsrc    = 0;
        Interlocked.Exchange(ref _videoRtpPacketsSent, 0);
        Interlocked.Exchange(ref _videoRtpBytesSent, 0);
        Interlocked.Exchange(ref _videoRtxPacketsSent, 0);
        Volatile.Write(ref _lastVideoFrameQueuedTimestamp, 0);
        Volatile.Write(ref _lastVideoPacketSentTimestamp, 0);
        Volatile.Write(ref _lastVideoMarkerSentTimestamp, 0);
        Volatile.Write(ref _lastVideoSendFailureTimestamp, 0);
        Volatile.Write(ref _lastVideoRtpReceivedTimestamp, 0);
        Volatile.Write(ref _lastVideoFrameReceivedTimestamp, 0);
        Interlocked.Exchange(ref _lastVideoFrameQueuedTickMs, 0);
        Interlocked.Exchange(ref _lastVideoPacketSentTickMs, 0);
        Interlocked.Exchange(ref _lastVideoMarkerSentTickMs, 0);
        Interlocked.Exchange(ref _lastVideoSendFailureTickMs, 0);
        Interlocked.Exchange(ref _lastVideoRtpReceivedTickMs, 0);
        Interlocked.Exchange(ref _lastVideoFrameReceivedTickMs, 0);
        // Without this, the first video packet of a new session would send a PLI that was deferred
        // during the previous session.
        Interlocked.Exchange(ref _pendingPliUntilSsrc, 0);
        _rtpPktCount      = 0;
        _frameSendCount   = 0;
        _audioFramesSent  = 0;
        // The "first" trace flags are claimed once with CompareExchange(1, 0) in the handlers, so
        // setting them back to 0 lets each event fire once per session.
        Interlocked.Exchange(ref _traceFirstVideoPacketAccepted, 0);
        Interlocked.Exchange(ref _traceFirstVideoFrameReceived, 0);
        Interlocked.Exchange(ref _traceFirstVideoFrameSent, 0);
        Interlocked.Exchange(ref _traceFirstControlChannelOpened, 0);
        Interlocked.Exchange(ref _traceFirstRenderedAck, 0);
        _traceLastNominatedPath = string.Empty;
        // The nominated path is written under the same lock that guards it.
        lock (_nominatedIcePathLock) _lastNominatedIcePath = null;
        _txSeqInit        = false;
        Volatile.Write(ref _sentFrameDiagnosticWrite, 0);
        Volatile.Write(ref _sentNalDiagnosticWrite, 0);
        _lastFrameTicks   = 0;
    }

    // ── RTP pacer + transport-wide congestion callbacks ────────────────────

    private void CreateAndStartPacer(RTCPeerConnection pc)
    {
        // Pre-allocates 48 payload buffers in the shared pool before the pacer starts sending.
        NortaRel.Media.Rtp.RtpPayloadPool.Shared.Prewarm(48);
        // The callback captures this local rather than a field, so it always sends on the
        // connection passed in.
        var pcRef = pc;
        // Initial pacing rate in kbps: 12000 kbps is 12 Mbit/s.
        const int cap = 12000;
        _pacer = new NortaRel.Media.Rtp.RtpPacer(
            initialPacingRateKbps: cap,
            sendCallback: pkt =>
            {
                // One lock covers assigning the TWCC sequence, writing it into the shared
                // extension, sending and recording the send. This keeps the number in the sent
                // header the same as the one passed to TwccProcessor.OnPacketSent, even with
                // concurrent sends.
                lock (_twccLock)
                {
                    ushort twccSeq = 0;
                    if (_twccExtension != null)
                    {
                        // The counter post-increments and is masked to 16 bits to match the wire
                        // field, so a counter value of 65536 is sent as 0 and 65537 as 1.
                        twccSeq = (ushort)(_twccSeqNum++ & 0xFFFF);
                        _twccExtension.Set(twccSeq);
                    }

                    // A retransmission that carries its own SSRC goes out on that SSRC as an RTX
                    // packet. All other packets go out on the normal video SSRC.
                    if (pkt.IsRetransmission && pkt.SyncSourceOverride != 0)
                        pcRef.SendRtpRaw(SDPMediaTypesEnum.video, pkt.Payload, pkt.Timestamp,
                                         pkt.MarkerBit, pkt.PayloadTypeId, pkt.SeqNum,
                                         syncSourceOverride: pkt.SyncSourceOverride,
                                         overrideCanAssignAtEptId: false);
                    else
                    {
                        pcRef.SendRtpRaw(SDPMediaTypesEnum.video, pkt.Payload, pkt.Timestamp,
                                         pkt.MarkerBit, pkt.PayloadTypeId, pkt.SeqNum);
                        // Only first transmissions are stored in the RTX buffer, so retransmitted
                        // packets are never buffered again.
                        if (RtxRetransmissionEnabled)
                        {
                            _rtxBuffer.AddSentPacket(pkt.SeqNum, pkt.Timestamp, pkt.MarkerBit,
                                                    pkt.PayloadTypeId, pkt.Payload, pkt.IsKeyframe);
                        }
                    }

                    // One millisecond tick value is used both for the TWCC send record and for the
                    // last-sent statistics, so both refer to the same moment.
                    var sendTimeMs = Environment.TickCount64;
                    // Retransmissions are counted separately. Byte totals and last-sent timestamps
                    // track only original packets.
                    if (pkt.IsRetransmission)
                    {
                        Interlocked.Increment(ref _videoRtxPacketsSent);
                    }
                    else
                    {
                        Interlocked.Increment(ref _videoRtpPacketsSent);
                        Interlocked.Add(ref _videoRtpBytesSent, pkt.Payload.Length);
                        Volatile.Write(ref _lastVideoPacketSentTimestamp, pkt.Timestamp);
                        Interlocked.Exchange(ref _lastVideoPacketSentTickMs, sendTimeMs);
                        // In RTP video the marker bit flags the last packet of a frame, so these
                        // fields record when the last complete frame finished sending.
                        if (pkt.MarkerBit != 0)
                        {
                            Volatile.Write(ref _lastVideoMarkerSentTimestamp, pkt.Timestamp);
                            Interlocked.Exchange(ref _lastVideoMarkerSentTickMs, sendTimeMs);
                        }
                    }
                    // TWCC send records are kept only when the extension exists. Otherwise twccSeq
                    // stays 0 and nothing is recorded.
                    if (_twccExtension != null)
                        TwccProcessor.OnPacketSent(twccSeq, sendTimeMs, pkt.Payload.Length);
                }
            },
            logger: msg => Log(msg),
            sendWindowAllows: packetBytes =>
            {
                // The window is 64-bit and written from other threads, so it is read with
                // Interlocked.Read to avoid a torn value.
                var window = Interlocked.Read(ref _videoCongestionWindowBytes);
                return TwccProcessor.CanSendWithinWindow(
                    Environment.TickCount64,
                    window,
                    packetBytes);
            },
            frameSendFailed: RecordVideoTransportFailure);

        _pacer.Start();

    }

    // ── Add H264 video track to the PeerConnection ────────────────────────
    private void AddVideoTrack(RTCPeerConnection pc)
    {
        // Uses the RTP clock rate of 90 kHz for video. packetization-mode=1 is the H264
        // non-interleaved mode, which allows NAL units to be fragmented across packets.
        var h264VideoFormat = new SipVideoFormat(VideoCodecsEnum.H264, NortaRel.Network.Transport.Rfc4588RtxBridge.PrimaryPayloadType, 90000, "packetization-mode=1");

        // The pacer callback reuses this same extension instance, writing each packet's TWCC
        // sequence into it before sending.
        _twccExtension = new TransportWideCCExtension(_twccExtId);
        var videoExtensions = new Dictionary<int, RTPHeaderExtension>
        {
            { _twccExtension.Id, _twccExtension }
        };

        // RTX is offered only when the policy enables it and transport fallback is inactive. The
        // same flag later decides whether the receive bridge is attached.
        var videoRtxEnabled = NortaRel.Core.SafeVideoFeaturePolicy.RtxEnabled && !TransportFallbackActive;
        var videoFormats = new List<SDPAudioVideoMediaFormat>
        {
            new(h264VideoFormat)
        };
        if (videoRtxEnabled)
        {
            // Adds an RFC 4588 RTX format whose apt parameter points at the H264 format's payload
            // type, tying retransmissions to the primary stream.
            videoFormats.Add(new(
                SDPMediaTypesEnum.video,
                id: NortaRel.Network.Transport.Rfc4588RtxBridge.RtxPayloadType,
                name: "rtx",
                clockRate: 90000,
                channels: 1,
                parameters: $"apt={h264VideoFormat.FormatID}"));
        }

        _videoTrack = new MediaStreamTrack(
            SDPMediaTypesEnum.video, false, videoFormats,
            MediaStreamStatusEnum.SendRecv,
            headerExtensions: videoExtensions);
        pc.addTrack(_videoTrack);

        // Largest reassembled video frame accepted: 8 × 1024 × 1024 = 8,388,608 bytes.
        pc.MaxReconstructedVideoFrameSize = 8 * 1024 * 1024;

        // The track is already added at this point, so a failure in buffer or transport tuning is
        // only logged and the session goes on with the defaults.
        try
        {
            var adaptiveReorder = NortaRel.Core.SafeVideoFeaturePolicy.AdaptiveReorderEnabled && !TransportFallbackActive;
            // Adaptive reordering starts from an 80 ms jitter buffer, while the fixed setting uses
            // 200 ms. The value chosen is also published in _videoReorderDelayMs.
            var reorderMs = adaptiveReorder ? 80 : 200;
            pc.VideoStream?.AddBuffer(TimeSpan.FromMilliseconds(reorderMs));
            Volatile.Write(ref _videoReorderDelayMs, reorderMs);
            if (pc.VideoStream != null)
            {
                if (videoRtxEnabled)
                {
                    // The receive-side RTX bridge is attached to the video stream and also held in
                    // _rtxReceiveBridge, which ResetSessionStateAsync clears.
                    _rtxReceiveBridge = new NortaRel.Network.Transport.Rfc4588RtxBridge();
                    pc.VideoStream.VideoRtx = _rtxReceiveBridge;
                }
                else
                {
                    _rtxReceiveBridge = null;
                    pc.VideoStream.VideoRtx = null;
                }
                // Generic header-extension events are turned off. The TWCC sequence is read
                // directly in WireRtpPacketReceived with TryGetOneByteExtensionUInt16.
                pc.VideoStream.EnableGenericRtpHeaderExtensionEvents = false;
                var rtpChannel = pc.VideoStream.GetRTPChannel();
                // Switches the RTP channel to synchronous sends, so each SendRtpRaw issued inside
                // the pacer's lock goes out on that call.
                if (rtpChannel != null)
                    rtpChannel.UseSynchronousSend = true;
            }
            Log($"Video transport features: reorder={reorderMs}ms adaptive={(adaptiveReorder ? 1 : 0)} rtx={(videoRtxEnabled ? 1 : 0)} generic_ext=0 sync_udp=1");
        }
        catch (Exception ex)
        {
            Log($"AddBuffer/transport tuning FAILED: {ex.Message}");
        }

        Log($"Video track added (H264 pt=100, rtx={(videoRtxEnabled ? "pt=101" : "off")}, 90kHz, maxFrameSize={pc.MaxReconstructedVideoFrameSize})");
    }

    // ── Add Opus audio track ───────────────────────────────────────────────
    private void AddAudioTrack(RTCPeerConnection pc)
    {
        _audioEncoder = new SIPSorcery.Media.AudioEncoder(false, true);

        // Build explicit audio format list — single source of truth for SDP,
        // avoids ambiguity with SIPSorcery's internal MediaStreamTrack.Formats logic.
        var audioFmts = new List<SDPAudioVideoMediaFormat>
        {
            new(SDPMediaTypesEnum.audio,
                id:         AudioCommonlyUsedFormats.OpusWebRTC.FormatID, // 111
                name:       "opus",
                clockRate:  AudioCommonlyUsedFormats.OpusWebRTC.ClockRate, // 48000
                channels:   AudioCommonlyUsedFormats.OpusWebRTC.ChannelCount, // 2
                parameters: AudioCommonlyUsedFormats.OpusWebRTC.Parameters)
        };

        _audioTrack = new MediaStreamTrack(
            SDPMediaTypesEnum.audio, false, audioFmts,
            MediaStreamStatusEnum.SendRecv)
        {
            NoDtmfSupport = true  // no telephone-event needed
        };
        pc.addTrack(_audioTrack);
        // AudioStream can be null, so the extension switch is applied only when the stream exists.
        if (pc.AudioStream != null)
            pc.AudioStream.EnableGenericRtpHeaderExtensionEvents = false;

        Log($"Audio track added (Opus pt=111, 48kHz, SendRecv; generic RTP ext parser off)");
    }

    // ── Event wiring helpers ───────────────────────────────────────────────

    private void WireVideoFrameReceived(RTCPeerConnection pc)
    {
        // The epoch is captured once here. Frames delivered after the session epoch changes are
        // dropped without touching the new session's counters.
        int pcEpoch = this.CurrentSessionEpoch;
        // Reconstructed frames arrive in a pooled buffer and are forwarded synchronously.
        pc.OnPooledVideoFrameReceived += (remoteEp, ts, payload, payloadLength, format) =>
        {
            try
            {
                if (pcEpoch != this.CurrentSessionEpoch) { return; }
                var frameCount = Interlocked.Increment(ref _videoFramesReceived);
                Volatile.Write(ref _lastVideoFrameReceivedTimestamp, ts);
                Interlocked.Exchange(ref _lastVideoFrameReceivedTickMs, Environment.TickCount64);
                // CompareExchange(1, 0) returns 0 only for the first caller, so the trace event is
                // written at most once per session.
                if (Interlocked.CompareExchange(ref _traceFirstVideoFrameReceived, 1, 0) == 0)
                {
                    _activeConnectionTrace?.Event(
                        "first_video_frame_reconstructed",
                        $"rtp_ts={ts} bytes={payloadLength}");
                }
                CompleteReceivedVideoFrameDiagnostics(ts);
                // Logs frames 1 to 5 and then every 60th frame (60, 120, …), which bounds log
                // volume on a long stream.
                if (frameCount <= 5 || frameCount % 60 == 0)
                    Log($"OnPooledVideoFrameReceived #{frameCount} len={payloadLength} ts={ts}");
                // The pooled buffer can be longer than the frame, so only payloadLength bytes are
                // valid. Frames with a null buffer, zero length or a length beyond the buffer are
                // counted but not forwarded.
                if (payload != null && payloadLength > 0 && payloadLength <= payload.Length)
                {
                    // Records frame size in KiB: a 30,720-byte frame gives 30.0.
                    PerfCounter.Record("net.recv_kb", payloadLength / 1024.0);
                    VideoFrameReceived?.Invoke(payload, payloadLength, ts);
                }
            }
            catch (Exception ex) { Log($"OnPooledVideoFrameReceived ERR: {ex.Message}"); }
        };
    }

    /// <summary>
    /// Attaches three receive handlers, all tied to the epoch current when they were wired. The
    /// accepted-packet handler drives TWCC feedback, NACK generation and reorder-delay updates. The
    /// unprotect-failure handler records security rejects against the frame's RTP timestamp. The
    /// raw-packet handler forwards audio and keeps per-packet video counts.
    /// </summary>
    private void WireRtpPacketReceived(RTCPeerConnection pc)
    {
        int pcEpoch = this.CurrentSessionEpoch;
        pc.OnRtpPacketAccepted += (remoteEp, mediaType, rtpPkt) =>
        {
            if (pcEpoch != this.CurrentSessionEpoch) { return; }
            if (rtpPkt == null || mediaType != SDPMediaTypesEnum.video) return;
            // Stores the time of the latest inbound video packet in Stopwatch ticks, which is a
            // different unit from the millisecond tick fields.
            Interlocked.Exchange(ref _lastInboundRtpTicks, System.Diagnostics.Stopwatch.GetTimestamp());
            if (Interlocked.CompareExchange(ref _traceFirstVideoPacketAccepted, 1, 0) == 0)
            {
                // CompareExchange against 0 keeps the first packet's time even if another thread
                // has already set it.
                Interlocked.CompareExchange(ref _firstVideoRtpTickMs, Environment.TickCount64, 0);
                _activeConnectionTrace?.Event(
                    "first_video_rtp_packet",
                    $"rtp_ts={rtpPkt.Header.Timestamp} seq={rtpPkt.Header.SequenceNumber} payload_bytes={rtpPkt.GetPayloadLength()}");
            }
            // The checked cast throws OverflowException instead of wrapping if the payload length
            // exceeds int.MaxValue.
            TrackReceivedVideoPacket(
                acceptedStage: true,
                rtpPkt.Header.Timestamp,
                rtpPkt.Header.SequenceNumber,
                checked((int)rtpPkt.GetPayloadLength()),
                rtpPkt.Header.MarkerBit,
                rtpPkt.Header.SyncSource);
            var vSsrc = rtpPkt.Header.SyncSource;
            // Remembers the most recent remote video SSRC, which SendPli and SendGenericNack use
            // as the media source.
            _recvVideoSsrc = vSsrc; // capture remote SSRC for outbound RTCP PLI
            // If a PLI was deferred earlier, resend it now that the remote SSRC is known.
            if (Interlocked.Exchange(ref _pendingPliUntilSsrc, 0) != 0)
                SendPli(pc, vSsrc, "deferred-until-ssrc");
            try
            {
                // ── TWCC: transport-wide congestion control feedback ──────────────
                if (rtpPkt.Header.HeaderExtensionFlag == 1)
                {
                    try
                    {
                        // TWCC sequence numbers are read from the one-byte header-extension form
                        // using the negotiated extension id. Packets without that id skip
                        // feedback.
                        if (rtpPkt.TryGetOneByteExtensionUInt16(_twccExtId, out var tseq))
                        {
                            // Lazy-init generator the first time a TWCC extension
                            // arrives from the remote. Publisher ssrc is the
                            // one WE send RTCP from; senderSsrc is the media
                            // SSRC the packet was sent for (vSsrc).
                            if (_twccGenerator is null)
                            {
                                var mediaSsrc = rtpPkt.Header.SyncSource;
                                var gen = new NortaRel.Network.Congestion.TwccFeedbackGenerator(
                                    publisherSsrc: _videoTrack?.Ssrc ?? 0,
                                    senderSsrc: mediaSsrc)
                                {
                                    Logger = msg => Log(msg),
                                };
                                // CompareExchange publishes only one generator when several first
                                // packets race. Only the winner logs and starts the feedback
                                // timer, and any losing instance is discarded.
                                if (Interlocked.CompareExchange(ref _twccGenerator, gen, null) is null)
                                {
                                    Log($"TWCC: receiver-side generator initialized (mediaSsrc={mediaSsrc:X8}, ext_id={_twccExtId}, zero_alloc=1)");
                                    StartTwccFeedbackTimer();
                                }
                            }
                            // Uses whichever generator was published, which may be another
                            // thread's instance rather than the local gen.
                            _twccGenerator!.OnPacketReceived(tseq, Environment.TickCount64);
                        }
                    }
                    catch (Exception ex) { Log($"TWCC parse ERR (ignored): {ex.Message}"); }
                }

                // ── Native NACK detection (seq discontinuity) ─────────────────────
                var missing = _nackSender.OnPacketReceived(rtpPkt.Header.SequenceNumber);
                // The NACK sender returns the sequence numbers it found missing. A null or empty
                // result means no gap, so no NACK is sent.
                if (missing is not null && missing.Count > 0)
                {
                    Log($"NACK trigger: {missing.Count} missing seqs ({missing[0]}..)");
                    // The NACK is sent with our video SSRC as the sender and the remote SSRC as
                    // the media source. Our SSRC falls back to 0 when no track exists.
                    SendGenericNack(missing, _videoTrack?.Ssrc ?? 0, vSsrc);
                }
                // Runs on every accepted video packet, so reorder-delay adaptation follows the
                // live packet stream.
                MaybeUpdateAdaptiveReorderDelay(pc);
            }
            catch (Exception ex) { Log($"NACK detect ERR: {ex.Message}"); }
        };
        pc.OnRtpPacketUnprotectFailed += (remoteEp, mediaType, header, datagramLength, result) =>
        {
            if (pcEpoch != this.CurrentSessionEpoch) { return; }
            if (mediaType != SDPMediaTypesEnum.video || header == null) return;
            // The per-frame state is acquired by RTP timestamp and released in finally, so its
            // reference is returned even if updating the fields throws.
            var state = AcquireRxFrameState(header.Timestamp);
            try
            {
                state.Security.LastError = result;
                Interlocked.Exchange(ref state.Security.LastTick, System.Diagnostics.Stopwatch.GetTimestamp());
                Interlocked.Increment(ref state.Security.Count);
            }
            finally { state.Release(); }
            // The global reject total is counted separately from the per-frame count.
            Interlocked.Increment(ref _rxSecurityRejectTotal);
            // Cleanup of old per-frame diagnostics runs on each reject, passing the current
            // Stopwatch time.
            MaybeCleanupReceivedVideoDiagnostics(System.Diagnostics.Stopwatch.GetTimestamp());
            Log($"RTP security reject ts={header.Timestamp} seq={header.SequenceNumber} result={result} datagram={datagramLength}");
        };

        pc.OnRtpPacketReceived += (remoteEp, mediaType, rtpPkt) =>
        {
            if (pcEpoch != this.CurrentSessionEpoch) { return; }
            if (rtpPkt == null) return;
            Interlocked.Exchange(ref _lastInboundRtpTicks, System.Diagnostics.Stopwatch.GetTimestamp());
            // ── Audio: forward inbound Opus payloads ──────────────────────────
            if (mediaType == SDPMediaTypesEnum.audio)
            {
                try
                {
                    // Empty audio payloads are not forwarded to subscribers.
                    if (rtpPkt.GetPayloadLength() > 0)
                        AudioPacketReceived?.Invoke(rtpPkt.GetPayloadBytes());
                }
                catch (Exception ex) { Log($"OnRtpAudio ERR: {ex.Message}"); }
                // Returning here keeps audio packets out of the video counters below.
                return;
            }
            // Per-packet inbound video diagnostics.
            if (mediaType != SDPMediaTypesEnum.video) return;
            try
            {
                var seq = rtpPkt.Header.SequenceNumber;
                TrackReceivedVideoPacket(
                    acceptedStage: false,
                    rtpPkt.Header.Timestamp,
                    seq,
                    checked((int)rtpPkt.GetPayloadLength()),
                    rtpPkt.Header.MarkerBit,
                    rtpPkt.Header.SyncSource);
                var rc = Interlocked.Increment(ref _rtpPktCount);
                Volatile.Write(ref _lastVideoRtpReceivedTimestamp, rtpPkt.Header.Timestamp);
                Interlocked.Exchange(ref _lastVideoRtpReceivedTickMs, Environment.TickCount64);
                // Logs packets 1 to 3 and then every 600th packet.
                if (rc <= 3 || rc % 600 == 0)
                    Log($"OnRtpPacket #{rc} seq={seq}");
            }
            catch (Exception ex) { Log("RTP delivery diagnostics ERR: " + ex.Message); }
        };
    }

    /// <summary>
    /// The RTCP handler object holds the owning service and the epoch at wiring time, so reports
    /// can be matched to the session they belong to.
    /// </summary>
    private void WireRtcpReportHandler(RTCPeerConnection pc)
    {
        var handler = new RemoteReportHandler
        {
            Owner = this,
            pcEpoch = this.CurrentSessionEpoch
        };
        pc.OnReceiveReport += handler.OnReceiveReport;
    }


    private void WireIceStateHandlers(RTCPeerConnection pc, TaskCompletionSource<string> terminalTcs, ConnectionAttemptTrace trace)
    {
        // Captured so a stale connection's ICE events can be logged with the epoch in force when
        // it was wired.
        var createdEpoch = Volatile.Read(ref _sessionEpoch);
        pc.onicecandidate += (c) =>
        {
            try
            {
                // Gathering can report a null candidate or one with no candidate string, and such
                // values are not logged. Null-reference and invalid-operation errors raised while
                // recording are swallowed.
                if (c?.candidate != null)
                {
                    Log($"ICE local: {c.type} {c.address}:{c.port}");
                    trace.RecordLocalCandidate(c);
                }
            }
            catch (NullReferenceException) { }
            catch (InvalidOperationException) { }
        };
        // Gathering-state changes go only to the trace, with elapsed time.
        pc.onicegatheringstatechange += (s) =>
            trace.Event(
                "ice_gathering_state",
                $"state={s.ToString()} elapsed_ms={trace.ElapsedMilliseconds}");
        pc.oniceconnectionstatechange += (s) =>
        {
            Log($"ICE conn state: {s}");
            trace.Event(
                "ice_connection_state",
                $"state={s.ToString()} elapsed_ms={trace.ElapsedMilliseconds}");
            var currentEpoch = CurrentSessionEpoch;
            // For the current connection the current epoch is reported. For a replaced one the
            // epoch captured at wiring is reported, which is used only in the stale log.
            var activeEpoch = ReferenceEquals(_pc, pc) ? currentEpoch : createdEpoch;
            // A replaced connection's failed or closed state must not complete this attempt's
            // terminal task, so its events stop here after being traced.
            if (!ReferenceEquals(_pc, pc))
            {
                trace.Event(
                    "stale_ice_state_ignored",
                    $"state={s.ToString()} stale_epoch={activeEpoch} current_epoch={currentEpoch}");
                Log($"ICE state ignored from stale epoch {activeEpoch} (current={currentEpoch}, state={s})");
                return;
            }
            // TrySetResult lets only the first failed or closed state set the result. Later
            // terminal states leave it unchanged.
            if (s == RTCIceConnectionState.failed || s == RTCIceConnectionState.closed)
                terminalTcs.TrySetResult($"ICE {s}");
            if (s == RTCIceConnectionState.connected)
            {
                // The Stopwatch timestamp is overwritten on each transition to connected, while
                // CompareExchange keeps only the first millisecond tick.
                _iceConnectedAtTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                Interlocked.CompareExchange(ref _iceConnectedTickMs, Environment.TickCount64, 0);
            }
        };
        // Signaling-state changes are only logged and traced, and do not affect the terminal task.
        pc.onsignalingstatechange += () =>
        {
            Log($"signaling state: {pc.signalingState}");
            trace.Event(
                "signaling_state",
                $"state={pc.signalingState.ToString()} elapsed_ms={trace.ElapsedMilliseconds}");
        };
    }
}
