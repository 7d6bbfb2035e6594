/*
 * Holds the RTP-side helpers of the peer service: receive-frame diagnostics, sent-packet and
 * sent-frame history, H264 packetization, RTCP feedback, RTX and the session timers. A received
 * frame's state sits in _rxVideoFrames keyed by RTP timestamp until
 * CompleteReceivedVideoFrameDiagnostics takes it out, or the cleanup pass abandons it after five
 * idle seconds. Both paths then add to the running totals, may store first-missing details that
 * TryGetReceivedFrameGapDetails hands out once, call EmitRtpGapEvent, and return the state. Sent
 * NAL and frame diagnostics go into fixed rings indexed by an ever-growing write counter modulo
 * capacity, and readers walk back from a volatile snapshot of that counter. The timers and the
 * RTCP senders copy _pc, _pacer or _channel into locals first and ignore disposal errors raised
 * during teardown.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SIPSorcery.Net;
using NortaRel.Core;
using NortaRel.Media.Rtp;
using NortaRel.Network;
using NortaRel.Network.Congestion;
using NortaRel.Network.Signaling;

namespace NortaRel.Services;


/// <summary>
/// WebRTC peer connection service: connects to the signaling server, establishes a
/// peer connection channel with STUN/TURN, and manages the data channel lifecycle.
/// </summary>
internal sealed partial class PeerService : IDisposable, IPingTransport
{
    // Short event line that attributes an RTP gap to a pipeline stage.
    private void EmitRtpGapEvent(uint timestamp, RxFramePipelineState frame,
        VideoFrameTransportDiagnostics accepted, VideoFrameTransportDiagnostics delivered,
        string outcome)
    {
        // Packets that were accepted but never delivered count as dropped by reordering; for
        // example 12 accepted and 10 delivered gives 2. Max keeps the value at zero if more
        // packets were delivered than accepted.
        int reorderDropped = Math.Max(0, accepted.PacketCount - delivered.PacketCount);
        // A frame with no loss, no reorder drop, no inter-frame gap, no security reject and a
        // valid delivered marker produces no event.
        bool hasGap = accepted.MissingEstimated > 0 || reorderDropped > 0
                   || frame.InterFrameMissingCount > 0 || frame.Security.Count > 0
                   || !delivered.MarkerValid;
        if (!hasGap) return;

        // FirstMissingSequence can return null, and the detail line then prints 0.
        var firstMissAccepted = FirstMissingSequence(frame.Accepted);
        var firstMissDelivered = FirstMissingSequence(frame.Delivered);
        double acceptedSpan = accepted.ArrivalSpanMs;
        double deliveredSpan = delivered.ArrivalSpanMs;

        // Heuristic stage classification (best guess from cheap facts; no per-packet trace needed)
        string stage = frame.Security.Count > 0 ? "srtp"
                     : accepted.MissingEstimated > 0 ? "network_or_socket"
                     : frame.InterFrameMissingCount > 0 ? "interframe_sequence"
                     : reorderDropped > 0 ? "reorder"
                     : !delivered.MarkerValid ? "marker"
                     : "unknown";

        // The counter goes up for every event that gets past the gap check, whether or not a
        // connection trace is active.
        Interlocked.Increment(ref _rxGapEvents);
        var detail = $"rtp_ts={timestamp} outcome={outcome} stage={stage} " +
                     $"accepted_packets={accepted.PacketCount} delivered_packets={delivered.PacketCount} " +
                     $"accepted_missing={accepted.MissingEstimated} reorder_dropped={reorderDropped} " +
                     $"interframe_missing={frame.InterFrameMissingCount} security_rejects={frame.Security.Count} " +
                     $"accepted_first_missing={firstMissAccepted ?? 0} delivered_first_missing={firstMissDelivered ?? 0} " +
                     $"accepted_span_ms={SessionQualityTelemetry.F(acceptedSpan, "F1")} " +
                     $"delivered_span_ms={SessionQualityTelemetry.F(deliveredSpan, "F1")} " +
                     $"accepted_marker={accepted.MarkerCount} delivered_marker={delivered.MarkerCount}";

        // The trace is optional, but the anomaly recorder below always receives the event.
        _activeConnectionTrace?.Event("rtp_gap_event", detail);

        // Feed the anomaly machinery so this becomes a black box bundle.
        AnomalyTelemetryRecorder.Record("rtp_gap", detail);
        AnomalyTelemetryRecorder.Trigger("rtp_gap", detail, TelemetrySessionId);
    }
    private void CompleteReceivedVideoFrameDiagnostics(uint timestamp)
    {
        // TryRemove lets only one caller finish a given timestamp; if cleanup or another caller
        // already took the frame, nothing is counted twice.
        if (!_rxVideoFrames.TryRemove(timestamp, out var frame)) return;
        // Called before either tracker is read, so the diagnostics are built from a state that has
        // already left the map.
        frame.RetireAndWaitForUsers();

        var accepted = BuildTransportDiagnostics(timestamp, frame.Accepted);
        var delivered = BuildTransportDiagnostics(timestamp, frame.Delivered);
        int securityRejects = Volatile.Read(ref frame.Security.Count);
        int securityReason = frame.Security.LastError;
        // Continuity across frames is checked only when packets were delivered, because the first
        // and last sequence mean nothing for an empty frame.
        if (delivered.PacketCount > 0)
        {
            int transitionMissing = _completedFrameContinuity.ObserveFrame(
                ReceivedVideoSsrc, delivered.FirstSequence, delivered.LastSequence);
            // The stored count only ever goes up: an in-frame count of 1 and a transition count of
            // 3 leaves 3.
            if (transitionMissing > frame.InterFrameMissingCount)
                Interlocked.Exchange(ref frame.InterFrameMissingCount, transitionMissing);
        }
        int interFrameMissing = Volatile.Read(ref frame.InterFrameMissingCount);
        var pipeline = new VideoFramePipelineDiagnostics(
            accepted, delivered, securityRejects, securityReason, interFrameMissing);
        // Kept by timestamp so a later freeze or PLI can be matched to this frame's pipeline
        // result.
        _completedRxVideoFrames[timestamp] = pipeline;

        // This test is wider than the one in EmitRtpGapEvent: it also includes out-of-order
        // packets, delivered-side loss and an invalid accepted marker. Gap details can therefore
        // be stored for frames that emit no event.
        bool hasGap = accepted.MissingEstimated > 0
            || delivered.MissingEstimated > 0
            || accepted.OutOfOrderCount > 0
            || delivered.OutOfOrderCount > 0
            || !accepted.MarkerValid
            || !delivered.MarkerValid
            || securityRejects > 0
            || pipeline.ReorderDroppedPackets > 0
            || interFrameMissing > 0;

        // Gap details are stored only for frames with a gap and are removed when first read.
        if (hasGap)
            _completedRxGapDetails[timestamp] = new ReceivedFrameGapDetails(
                FirstMissingSequence(frame.Accepted) ?? 0,
                FirstMissingSequence(frame.Delivered) ?? 0);

        // EmitRtpGapEvent applies its own gap test and returns early for a clean frame.
        EmitRtpGapEvent(timestamp, frame, accepted, delivered, "completed");

        // Loss inside the frame is preferred; the inter-frame count is added only when the frame
        // shows no loss of its own, so the same loss is not counted twice.
        if (accepted.MissingEstimated > 0)
            Interlocked.Add(ref _rxMissingEstimatedTotal, accepted.MissingEstimated);
        else if (interFrameMissing > 0 && accepted.MissingEstimated == 0)
            Interlocked.Add(ref _rxMissingEstimatedTotal, interFrameMissing);
        // Only the accepted side's out-of-order packets feed the total.
        if (accepted.OutOfOrderCount > 0)
            Interlocked.Add(ref _rxOutOfOrderTotal, accepted.OutOfOrderCount);
        // The marker anomaly time uses Environment.TickCount64 in milliseconds, not Stopwatch
        // ticks.
        if (!delivered.MarkerValid)
        {
            // Each completed frame with an invalid delivered marker adds one to the anomaly total.
            Interlocked.Increment(ref _rxMarkerAnomaliesTotal);
            Interlocked.Exchange(ref _lastRxMarkerAnomalyTick, Environment.TickCount64);
        }
        // The reorder-drop total uses the pipeline's own figure rather than the
        // accepted-minus-delivered count used for abandoned frames.
        if (pipeline.ReorderDroppedPackets > 0)
            Interlocked.Add(ref _rxReorderDroppedTotal, pipeline.ReorderDroppedPackets);

        // Keep bounded history for diagnosing a freeze or PLI after the frame has completed.
        if (_completedRxVideoFrames.Count > 240)
        {
            // Sixty keys are dropped from both maps once the count passes 240, which leaves about
            // 180 entries.
            foreach (uint old in _completedRxVideoFrames.Keys.Take(60))
            {
                // Each key is removed from both maps together so the two histories stay aligned.
                _completedRxVideoFrames.TryRemove(old, out _);
                _completedRxGapDetails.TryRemove(old, out _);
            }
        }
        // The state is returned only after every read of its trackers is done.
        ReturnRxFrameState(frame);
    }

    private void MaybeCleanupReceivedVideoDiagnostics(long nowTicks)
    {
        // Limits cleanup to once per second (Stopwatch.Frequency ticks); the first call, when the
        // stored tick is still 0, runs at once.
        long last = Interlocked.Read(ref _rxDiagnosticsCleanupTick);
        if (last != 0 && nowTicks - last < Stopwatch.Frequency) return;
        // If another thread changed the stored tick after the read above, this thread loses the
        // race and skips the pass.
        if (Interlocked.CompareExchange(ref _rxDiagnosticsCleanupTick, nowTicks, last) != last)
            return;
        // Runs only for the thread whose compare-and-swap succeeded.
        CleanupStaleReceivedVideoFrameDiagnostics(nowTicks);
    }

    private void CleanupStaleReceivedVideoFrameDiagnostics(long nowTicks)
    {
        // Five seconds in Stopwatch ticks, so nowTicks must be a Stopwatch timestamp.
        long maxIdleTicks = Stopwatch.Frequency * 5;
        foreach (var item in _rxVideoFrames)
        {
            var frame = item.Value;
            // Entries that cannot be acquired are skipped for this pass.
            if (!TryAcquireMappedRxFrameState(item.Key, frame)) continue;

            bool remove = false;
            try
            {
                long acceptedLastTick;
                // Each tracker is read under its own Sync lock, one side at a time.
                lock (frame.Accepted.Sync)
                    acceptedLastTick = frame.Accepted.Tracker.Snapshot().LastTick;
                long deliveredLastTick;
                lock (frame.Delivered.Sync)
                    deliveredLastTick = frame.Delivered.Tracker.Snapshot().LastTick;
                // The newest activity on the accepted, delivered or security side decides whether
                // the frame is idle.
                long lastTick = Math.Max(
                    Math.Max(acceptedLastTick, deliveredLastTick),
                    Interlocked.Read(ref frame.Security.LastTick));
                // A frame with no recorded activity (tick 0) is never abandoned; continue still
                // runs the finally and releases the hold.
                if (lastTick == 0 || nowTicks - lastTick <= maxIdleTicks) continue;
                // The key/value Remove succeeds only if the key still maps to this same state
                // instance, so a newer state stored under that timestamp is left alone.
                remove = ((ICollection<KeyValuePair<uint, RxFramePipelineState>>)_rxVideoFrames).Remove(item);
            }
            finally
            {
                // Released here, before RetireAndWaitForUsers below, so this loop's own hold is
                // gone by the time retirement runs.
                frame.Release();
            }
            // Only the thread whose Remove succeeded goes on to account for the frame.
            if (!remove)
                continue;

            // From here the accounting follows completion, with these differences: the outcome is
            // "abandoned", no continuity check runs, nothing is stored in the completed-frame map,
            // and gap details are always stored.
            frame.RetireAndWaitForUsers();
            var accepted = BuildTransportDiagnostics(item.Key, frame.Accepted);
            var delivered = BuildTransportDiagnostics(item.Key, frame.Delivered);
            int securityRejects = Volatile.Read(ref frame.Security.Count);
            _completedRxGapDetails[item.Key] = new ReceivedFrameGapDetails(
                FirstMissingSequence(frame.Accepted) ?? 0, FirstMissingSequence(frame.Delivered) ?? 0);
            EmitRtpGapEvent(item.Key, frame, accepted, delivered, "abandoned");
            Interlocked.Increment(ref _rxAbandonedFramesTotal);
            Interlocked.Exchange(ref _lastRxAbandonedFrameTick, Environment.TickCount64);
            // Unlike completion, there is no fallback to the inter-frame missing count.
            if (accepted.MissingEstimated > 0)
                Interlocked.Add(ref _rxMissingEstimatedTotal, accepted.MissingEstimated);
            if (accepted.OutOfOrderCount > 0)
                Interlocked.Add(ref _rxOutOfOrderTotal, accepted.OutOfOrderCount);
            // Drops are taken directly as accepted minus delivered, clamped at zero.
            int abandonedStoreReorderDrops = Math.Max(
                0, accepted.PacketCount - delivered.PacketCount);
            if (abandonedStoreReorderDrops > 0)
                Interlocked.Add(ref _rxReorderDroppedTotal, abandonedStoreReorderDrops);
            if (!delivered.MarkerValid)
            {
                Interlocked.Increment(ref _rxMarkerAnomaliesTotal);
                Interlocked.Exchange(ref _lastRxMarkerAnomalyTick, Environment.TickCount64);
            }
            // Written to the log as well as the event stream.
            Log($"frame_rx_abandoned ts={item.Key} accepted={accepted.PacketCount} delivered={delivered.PacketCount} " +
                $"security_rejects={securityRejects} accepted_markers={accepted.MarkerCount} delivered_markers={delivered.MarkerCount}");

            // The state is returned last, after the log line that reads it.
            ReturnRxFrameState(frame);
        }
    }

    /// <summary>
    /// Stores the slot first, then publishes the new counter with Volatile.Write so a reader that
    /// sees the count also sees the slot.
    /// </summary>
    private void RecordSentNalDiagnostic(SentNalDiagnostic diagnostic)
    {
        int write = _sentNalDiagnosticWrite;
        _sentNalDiagnostics[write % SentNalDiagnosticCapacity] = diagnostic;
        Volatile.Write(ref _sentNalDiagnosticWrite, write + 1);
    }

    /// <summary>
    /// Walks the ring from newest to oldest and returns the first NAL diagnostic with this
    /// timestamp whose packet range contains the sequence.
    /// </summary>
    public bool TryGetSentPacketNalRole(
        uint timestamp, ushort sequence, out string role, out int fragmentIndex, out int fragmentCount)
    {
        int write = Volatile.Read(ref _sentNalDiagnosticWrite);
        // Before the ring has filled, only the slots written so far are searched.
        int count = Math.Min(write, SentNalDiagnosticCapacity);
        for (int age = 0; age < count; age++)
        {
            int slot = write - 1 - age;
            var diagnostic = _sentNalDiagnostics[slot % SentNalDiagnosticCapacity];
            if (diagnostic.Timestamp != timestamp || diagnostic.PacketCount <= 0) continue;

            // The unchecked ushort difference handles sequence wrap: a first sequence of 65534 and
            // a sequence of 1 give offset 3. A sequence before the first one turns into a large
            // offset and fails the range check.
            int offset = unchecked((ushort)(sequence - diagnostic.FirstSequence));
            if (offset >= diagnostic.PacketCount) continue;
            // Maps H.264 NAL unit types to names; any other type is reported by its number.
            role = diagnostic.NalType switch
            {
                1 => "p_slice",
                5 => "idr",
                6 => "sei",
                7 => "sps",
                8 => "pps",
                9 => "aud",
                _ => $"nal_{diagnostic.NalType}"
            };
            // Fragment indexes are 1-based; a single-packet NAL reports 1 of 1.
            fragmentIndex = offset + 1;
            fragmentCount = diagnostic.PacketCount;
            return true;
        }
        // When nothing matches, the out values are "unknown", 0 and 0.
        role = "unknown";
        fragmentIndex = 0;
        fragmentCount = 0;
        return false;
    }

    public bool TryGetReceivedFrameGapDetails(
        uint timestamp, out ushort acceptedFirstMissing, out ushort deliveredFirstMissing)
    {
        // TryRemove makes the details readable once; a second call for the same timestamp returns
        // false.
        if (_completedRxGapDetails.TryRemove(timestamp, out var details))
        {
            acceptedFirstMissing = details.AcceptedFirstMissing;
            deliveredFirstMissing = details.DeliveredFirstMissing;
            return true;
        }
        acceptedFirstMissing = 0;
        deliveredFirstMissing = 0;
        return false;
    }

    private void RecordSentFrameDiagnostic(VideoFrameSenderDiagnostics diagnostic)
    {
        // Same ring pattern as the NAL diagnostics, using the frame capacity.
        int write = _sentFrameDiagnosticWrite;
        _sentFrameDiagnostics[write % TxFrameDiagnosticCapacity] = diagnostic;
        Volatile.Write(ref _sentFrameDiagnosticWrite, write + 1);
    }

    private void LogRecentSentFrameDiagnostics(string reason)
    {
        int write = Volatile.Read(ref _sentFrameDiagnosticWrite);
        // Logs at most the ten newest frames, and fewer if fewer have been recorded.
        int count = Math.Min(10, Math.Min(write, TxFrameDiagnosticCapacity));
        if (count <= 0) return;

        var sequence = new StringBuilder(640);
        sequence.Append("frame_tx_history reason=").Append(reason);
        // Going from the oldest age to age 0 prints the frames in sending order.
        for (int age = count - 1; age >= 0; age--)
        {
            int slot = write - 1 - age;
            var diagnostic = _sentFrameDiagnostics[slot % TxFrameDiagnosticCapacity];
            // The fingerprint is printed as 16 hex digits; p is queued over expected packets and s
            // is the sequence range.
            sequence
                .Append(" |ts=").Append(diagnostic.RtpTimestamp)
                .Append(",h=").Append(diagnostic.Fingerprint.ToString("X16"))
                .Append(",b=").Append(diagnostic.Bytes)
                .Append(",n=").Append(diagnostic.NalCount)
                .Append(",p=").Append(diagnostic.QueuedPackets).Append('/').Append(diagnostic.ExpectedPackets)
                .Append(",s=").Append(diagnostic.FirstSequence).Append('-').Append(diagnostic.LastSequence)
                .Append(",k=").Append(diagnostic.IsKeyframe ? 1 : 0);
        }
        // The whole history goes out as one log line.
        Log(sequence.ToString());
    }

    /// <summary>
    /// Appends validated H264 RTP packets and returns the packet count.
    ///
    /// Standard RTP means:
    ///   - NAL (type 1-23), <=1000B: 1 packet, full NAL as payload
    ///   - NAL, >1000B: FU-A fragments: 2 bytes FU header + fragment, same TS, marker on last fragment
    /// </summary>
    private int BuildH264NalPackets(byte[] frame, int nalOffset, int nalLength,
        bool isLastNal, bool isKeyframe, int payloadTypeId, int maxQueueAgeMs,
        ushort frameFirstSequence, PacedPacket[] packets, int packetOffset)
    {
        // The last test is written as offset > Length - length so the sum cannot overflow. Bad
        // bounds return 0 and write no packets.
        if (nalOffset < 0 || nalLength <= 0
            || nalLength > frame.Length
            || nalOffset > frame.Length - nalLength)
            return 0;

        // A NAL of up to 1000 bytes goes out whole as one packet.
        if (nalLength <= 1000)
        {
            var payload = RtpPayloadPool.Shared.Rent(nalLength);
            Buffer.BlockCopy(frame, nalOffset, payload, 0, nalLength);
            // The marker is set only on the packet that ends the frame's last NAL.
            int marker = isLastNal ? 1 : 0;

            // Sequence numbers are the frame's first sequence plus the packet index, wrapping
            // through ushort: 65535 + 2 gives 1.
            ushort seq = (ushort)(frameFirstSequence + packetOffset);
            // The payload is rented from the pool and marked RecycleAfterSend; only packet 0 of
            // the frame is flagged as the frame start.
            packets[packetOffset] = new PacedPacket
            {
                Payload          = payload,
                Timestamp        = _txTimestamp,
                MarkerBit        = marker,
                PayloadTypeId    = payloadTypeId,
                SeqNum           = seq,
                RecycleAfterSend = true,
                IsFrameStart     = packetOffset == 0,
                IsKeyframe       = isKeyframe,
                MaxQueueAgeMs    = maxQueueAgeMs
            };
            return 1;
        }

        // The one-byte NAL header is left out of the body because WriteFuAHeader rebuilds it into
        // the two FU bytes. Each fragment carries at most 998 body bytes, so payloads stay at 1000
        // bytes or less.
        int nalBodyLen = nalLength - 1;
        byte originalNalHeader = frame[nalOffset];
        int fragmentCount = 0;

        // For example, nalLength 2500 gives a body of 2499, split 998, 998 and 503 into three
        // packets; the first carries the start flag and the third the end flag.
        for (int consumed = 0; consumed < nalBodyLen; consumed += 998)
        {
            int thisPayloadLen = Math.Min(998, nalBodyLen - consumed);
            bool isStart = consumed == 0;
            bool isEnd   = (consumed + thisPayloadLen) >= nalBodyLen;
            int marker = (isLastNal && isEnd) ? 1 : 0;

            // The packets array must have room for every fragment from packetOffset onward.
            int packetIndex = packetOffset + fragmentCount;
            ushort fuSeq = (ushort)(frameFirstSequence + packetIndex);

            var fuPayload = RtpPayloadPool.Shared.Rent(thisPayloadLen + 2);
            H264AnnexBParser.WriteFuAHeader(originalNalHeader, isStart, isEnd, fuPayload);
            // Body bytes begin just after the NAL header in the frame and at index 2 in the
            // payload, after the FU indicator and FU header.
            Buffer.BlockCopy(frame, nalOffset + 1 + consumed, fuPayload, 2, thisPayloadLen);

            packets[packetIndex] = new PacedPacket
            {
                Payload          = fuPayload,
                Timestamp        = _txTimestamp,
                MarkerBit        = marker,
                PayloadTypeId    = payloadTypeId,
                SeqNum           = fuSeq,
                RecycleAfterSend = true,
                IsFrameStart     = packetIndex == 0,
                IsKeyframe       = isKeyframe,
                MaxQueueAgeMs    = maxQueueAgeMs
            };
            fragmentCount++;
        }
        // The caller moves its packet offset on by this count.
        return fragmentCount;
    }

    /// <summary>TWCC feedback generator (Transport-CC). Sends due TWCC feedback every 100ms.</summary>
    private void StartTwccFeedbackTimer()
    {
        // Disposing the old timer first keeps a restart from leaving two timers sending feedback.
        _twccFeedbackTimer?.Dispose();
        _twccFeedbackTimer = new Timer(_ =>
        {
            // Fields are copied into locals so a teardown that clears them during the callback
            // cannot cause a null dereference.
            var pc = _pc;
            var gen = _twccGenerator;
            if (gen == null || pc == null) return;

            try
            {
                // The generator decides whether feedback is due; the timer only polls it every 100
                // ms, starting after 100 ms.
                var feedback = gen.GenerateFeedbackIfDue(Environment.TickCount64);
                if (feedback != null)
                    pc.SendRtcpTWCCFeedback(SDPMediaTypesEnum.video, feedback);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                // Disposal and invalid-operation errors during teardown are ignored silently; only
                // other failures are logged.
                Log("TWCC feedback timer ERR: " + ex.Message);
            }
        }, null, 100, 100);
    }

    /// <summary>
    /// Sends RTCP Generic NACK packets for missing sequence numbers.
    /// NACK packets are grouped: consecutive seq numbers in one run, with bitmask for gaps.
    /// </summary>
    private void SendGenericNack(List<ushort> missingSeqs, uint senderSsrc, uint mediaSsrc)
    {
        var pc = _pc;
        if (pc == null || missingSeqs.Count == 0) return;

        try
        {
            // Each loop pass builds one NACK from a run that starts at the lowest remaining
            // sequence.
            var sorted = missingSeqs.OrderBy(s => s).ToList();
            for (int i = 0; i < sorted.Count;)
            {
                // The PID is the run's first sequence; bit k-1 of the BLP marks PID+k for k from 1
                // to 16. For example, 100, 101, 105 and 120 give PID 100 with BLP 0x0011, then PID
                // 120 with BLP 0.
                ushort pid = sorted[i];
                ushort blp = 0;
                int j = i + 1;
                while (j < sorted.Count)
                {
                    // The ushort cast keeps the difference correct across sequence wrap; a
                    // duplicate (difference 0) or a gap over 16 ends the run.
                    int diff = (ushort)(sorted[j] - pid);
                    if (diff < 1 || diff > 16) break;
                    blp |= (ushort)(1 << (diff - 1));
                    j++;
                }
                var nackPacket = new RTCPFeedback(senderSsrc, mediaSsrc,
                    RTCPFeedbackTypesEnum.NACK, pid, blp);
                pc.SendRtcpFeedback(SDPMediaTypesEnum.video, nackPacket);
                // The next packet starts at the first sequence that did not fit into this one.
                i = j;
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex) { Log("SendGenericNack ERR: " + ex.Message); }
    }

    /// <summary>
    /// Retransmits an RTP packet from the sent-packet cache in response to a NACK request.
    /// </summary>
    private void TryRetransmit(ushort seq)
    {
        // The pacer is copied once so it cannot become null partway through the call.
        var pacer = _pacer;
        if (pacer == null) return;
        try
        {
            // When RTX is disabled, NACKed packets are not resent at all.
            if (!RtxRetransmissionEnabled) return;
            // The cached payload goes out as an RFC 4588 RTX packet (original sequence number
            // first, RTX sequence number and SSRC) through the pacer's priority queue.
            _rtxBuffer.TryUseForRetransmit(seq, new RetransmitContext
            {
                ownerService = this,
                seq = seq,
                pacer = pacer,
            }.SendRetransmission);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex) { Log($"Retransmit seq={seq} ERR: {ex.Message}"); }
    }

    public void SetRemoteRtxCapability(bool enabled)
    {
        // RTX takes effect only if the remote offered it, the policy allows it and transport
        // fallback is off.
        bool effective = enabled
                      && SafeVideoFeaturePolicy.RtxEnabled
                      && !TransportFallbackActive;
        Volatile.Write(ref _remoteSupportsRtx, effective ? 1 : 0);
        // The identity is created here so the SSRC in the log below is the one that will be used.
        if (effective) EnsureRtxIdentity();
        Log($"Remote RTX capability={(effective ? 1 : 0)} offered={(enabled ? 1 : 0)} pt=101 apt=100 ssrc={_rtxSsrc:X8}");
    }

    public void EnterSessionVideoFallback(SessionVideoFallbackComponents components, string reason)
    {
        // Requests that do not include the Transport component have no effect.
        components = SessionVideoFallbackProfile.Normalize((int)components);
        if (!SessionVideoFallbackProfile.Includes(components,
                SessionVideoFallbackComponents.Transport))
            return;

        // Only the Transport component has effect here. Entering it disables RTX,
        // detaches the receive bridge and sets a fixed 200 ms reorder buffer.
        Interlocked.Or(ref _sessionVideoFallbackMask,
            (int)SessionVideoFallbackComponents.Transport);
        // Clearing the flag makes TryRetransmit return without sending.
        Volatile.Write(ref _remoteSupportsRtx, 0);
        _rtxReceiveBridge = null;
        var pc = _pc;
        // The 200 ms timeout and the recorded delay are set only when a video stream exists.
        if (pc?.VideoStream != null)
        {
            pc.VideoStream.VideoRtx = null;
            pc.VideoStream.UpdateBufferTimeout(TimeSpan.FromMilliseconds(200));
            Volatile.Write(ref _videoReorderDelayMs, 200);
        }
        Log($"SESSION VIDEO FALLBACK: component=transport reason={reason} reorder=200 rtx=0 " +
            $"deadlines=0 persistent={(SafeVideoFeaturePolicy.IsSafeMode ? 1 : 0)}");
    }

    /// <summary>
    /// Passes All, which includes Transport, so safe mode applies the full transport fallback.
    /// </summary>
    public void EnterSafeVideoMode(string reason)
    {
        EnterSessionVideoFallback(SessionVideoFallbackComponents.All, reason);
    }

    public void LeaveSessionVideoFallback(SessionVideoFallbackComponents components, string reason)
    {
        components = SessionVideoFallbackProfile.Normalize((int)components);
        if (!SessionVideoFallbackProfile.Includes(components,
                SessionVideoFallbackComponents.Transport))
            return;

        // Only the mask bit is cleared; RTX stays off and the 200 ms reorder buffer stays in
        // place, as the "rtx=held" log says.
        Interlocked.And(ref _sessionVideoFallbackMask,
            ~(int)SessionVideoFallbackComponents.Transport);
        Log($"SESSION VIDEO FALLBACK left: component=transport reason={reason} " +
            $"rtx=held persistent={(SafeVideoFeaturePolicy.IsSafeMode ? 1 : 0)}");
    }

    private void EnsureRtxIdentity()
    {
        // Holds the identity lock so the sequence and SSRC are initialized only once.
        lock (_rtxIdentityLock) EnsureRtxIdentityLocked();
    }

    private (ushort Sequence, uint Ssrc) NextRtxIdentity()
    {
        lock (_rtxIdentityLock)
        {
            EnsureRtxIdentityLocked();
            // Post-increment hands out the current sequence; it wraps from 65535 to 0.
            ushort sequence = _rtxSeqNum++;
            return (sequence, _rtxSsrc);
        }
    }

    private void EnsureRtxIdentityLocked()
    {
        // The starting sequence and SSRC are chosen once and then kept.
        if (_rtxSeqInit) return;
        _rtxSeqNum = (ushort)Random.Shared.Next(0, 65536);
        // Next's upper bound is exclusive, so the SSRC falls between 1 and int.MaxValue - 1 and is
        // never zero.
        _rtxSsrc = (uint)Random.Shared.Next(1, int.MaxValue);
        _rtxSeqInit = true;
    }

    private void MaybeUpdateAdaptiveReorderDelay(RTCPeerConnection pc)
    {
        // Does nothing under transport fallback, which keeps the fixed 200 ms buffer.
        if (!SafeVideoFeaturePolicy.AdaptiveReorderEnabled || TransportFallbackActive) return;

        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastReorderAdjustmentTick);
        // Adjusts at most every 500 ms; the compare-and-swap below lets only one caller run per
        // interval.
        if (last > 0 && now - last < 500) return;

        if (Interlocked.CompareExchange(ref _lastReorderAdjustmentTick, now, last) != last)
            return;

        long totalGaps = Interlocked.Read(ref _nackSender.TotalGapsDetected);
        // Exchange returns the previous total, so the difference is the number of gaps found since
        // the last adjustment: 130 now minus 100 before gives 30.
        long previousGaps = Interlocked.Exchange(ref _lastObservedNackGaps, totalGaps);
        int newGaps = checked((int)Math.Min(int.MaxValue, Math.Max(0, totalGaps - previousGaps)));
        var sample = new AdaptiveReorderDelaySample(
            RttMs,
            PerfCounter.LastValue("net.jitter_ms"),
            _nackSender.MissingCount,
            newGaps);
        // The buffer is changed only when the controller reports a change.
        var decision = _reorderDelayController.Observe(ref sample);
        if (!decision.Changed) return;

        // The new delay is applied to the stream and recorded in _videoReorderDelayMs.
        pc.VideoStream?.UpdateBufferTimeout(TimeSpan.FromMilliseconds(decision.DelayMs));
        Volatile.Write(ref _videoReorderDelayMs, decision.DelayMs);
        Log($"Adaptive jitter buffer={decision.DelayMs}ms target={decision.TargetDelayMs}ms reason={decision.Reason} rtt={decision.SmoothedRttMs:F1} jitter={decision.SmoothedJitterMs:F1} missing={_nackSender.MissingCount}");
    }

    /// <summary>Requests a keyframe/IDR via RTCP PLI.</summary>
    public void RequestKeyframe()
    {
        var pc = _pc; var videoTrack = _videoTrack;
        if (pc == null || videoTrack == null) return;
        try
        {
            uint senderSsrc = _recvVideoSsrc;
            // With no remote video SSRC known yet, a pending flag is set instead of sending the
            // PLI.
            if (senderSsrc == 0)
            {
                Interlocked.Exchange(ref _pendingPliUntilSsrc, 1);
                Log("PLI pending: video SSRC not yet known");
                return;
            }
            SendPli(pc, senderSsrc, "immediate");
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (Exception ex) { Log("RequestKeyframe ERR: " + ex.Message); }
    }

    private static void SendPli(RTCPeerConnection pc, uint hostSsrc, string source)
    {
        try
        {
            // The sender SSRC is the local video track's SSRC, or 0 when there is none; the media
            // SSRC is the remote sender's.
            var pli = new RTCPFeedback(pc.VideoStream?.LocalTrack?.Ssrc ?? 0,
                hostSsrc, PSFBFeedbackTypesEnum.PLI);
            pc.SendRtcpFeedback(SDPMediaTypesEnum.video, pli);
            Log($"PLI sent (ssrc={hostSsrc:X8}, source={source})");
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (Exception ex) { Log("SendPli ERR: " + ex.Message); }
    }

    private static string FormatRemoteEndpoint(RTCPeerConnection pc)
    {
        try
        {
            // The video endpoint is preferred, with audio as the fallback.
            var ep = pc.VideoDestinationEndPoint ?? pc.AudioDestinationEndPoint;
            if (ep == null) return "<null>";
            // Any address that is not IPv6 is labeled IPv4.
            string family = ep.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
            return $"{family} {ep.Address}:{ep.Port}";
        }
        catch (Exception ex)
        {
            // Returns the exception text instead of throwing, so callers can always use the result
            // in a log line.
            return "<EX: " + ex.Message + ">";
        }
    }

    private void SendTransportLivenessProbe()
    {
        var ch = _channel;
        // The probe is sent only while the data channel is open.
        if (ch is not { readyState: RTCDataChannelState.open }) return;
        try
        {
            // The send time is stored as a Stopwatch timestamp before the ping goes out.
            Interlocked.Exchange(ref _lastProbeSentTicks, Stopwatch.GetTimestamp());
            ch.send(KeepalivePing);
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    internal void ReportConnectionRecovery(string name, string details)
    {
        _activeConnectionTrace?.Event(name, details);
    }

    internal void RequestInputRecoveryProbe(int epoch)
    {
        // A request from an earlier session epoch is ignored.
        if (epoch != CurrentSessionEpoch) return;
        SendTransportLivenessProbe();
        ReportConnectionRecovery("input_ack_recovery", "action=probe_requested");
    }

    /// <summary>Starts data channel keepalive every 5s. Pings keep idle connections out of timeout.</summary>
    private void StartKeepalive()
    {
        // Disposing the previous timer keeps a restart from leaving two keepalives; the first ping
        // goes out after 5 s.
        _keepalive?.Dispose();
        _keepalive = new Timer(_ =>
        {
            try
            {
                SendTransportLivenessProbe();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }, null, 5000, 5000);
    }

    private string GetNominatedPathTelemetry()
    {
        var path = GetActiveIcePath();
        // Returns "path=none" when no ICE path is active.
        if (path == null) return "path=none";
        var p = path.Value;
        return $"path=selected local_type={p.LocalType} remote_type={p.RemoteType} " +
               $"protocol={p.Protocol} family={p.Family} " +
               $"local={p.LocalIp}:{p.LocalPort} remote={p.RemoteIp}:{p.RemotePort}";
    }

    /// <summary>Timer that samples WebRTC session statistics every 30s.</summary>
    private void StartStatsTimer()
    {
        _statsTimer?.Dispose();
        // A new health window is made on each start and captured by the timer callback, so samples
        // share it until the next restart.
        var healthWindow = new ConnectionHealthWindow();
        _statsTimer = new Timer(_ => SampleConnection(healthWindow), null, 30000, 30000);
    }

    /// <summary>
    /// Each tick makes a new sampler that shares the same health window.
    /// </summary>
    private void SampleConnection(ConnectionHealthWindow healthWindow) =>
        new ConnectionSampler { owner = this, healthWindow = healthWindow }.SampleConnection(null);

    /// <summary>
    /// Local watchdog that re-establishes the operational DataChannel when it does not open.
    /// </summary>
    private void StartInputChannelWatchdog()
    {
        _inputWatchdog?.Dispose();
        // A restart of the watchdog resets its strike count.
        Volatile.Write(ref _inputWatchdogStrikes, 0);
        // The epoch is captured here so a timer left from an earlier session does nothing.
        int watchdogEpoch = Volatile.Read(ref _sessionEpoch);
        _inputWatchdog = new Timer(_ =>
        {
            try
            {
                if (watchdogEpoch != Volatile.Read(ref _sessionEpoch)) return;
                // The gate turns the channel-open state, the current strikes, the restart attempts
                // and the cap into the next strike count and an action.
                var next = InputWatchdogGate.Observe(
                    new InputWatchdogObservation(Volatile.Read(ref _channelOpened) != 0),
                    Volatile.Read(ref _inputWatchdogStrikes),
                    Volatile.Read(ref _dataChannelRestartAttempts),
                    InputWatchdogMaxRestarts);
                Volatile.Write(ref _inputWatchdogStrikes, next.Strikes);
                // Only a TriggerRestart action queues a data channel restart.
                if (next.Action != InputWatchdogAction.TriggerRestart)
                    return;
                Log($"Input watchdog: DataChannel not open after {next.Strikes} strikes (~{next.Strikes * InputWatchdogIntervalMs / 1000}s), triggering restart #{next.Strikes} (cap={InputWatchdogMaxRestarts})");
                // Exceptions from the watchdog callback are swallowed so they cannot escape the
                // timer thread.
                QueueDataChannelRestart();
            }
            catch { }
        }, null, InputWatchdogIntervalMs, InputWatchdogIntervalMs);
    }
}
