using System.Buffers;
using System.Diagnostics;
using NortaRel.Core;
using NortaRel.Media.Rtp;

namespace NortaRel.Services;

/// <summary>
/// Video send (packetize an encoded H.264 frame and hand it to the pacer) and the pool of
/// per-frame receive diagnostics.
/// </summary>
internal sealed partial class PeerService
{
    /// <summary>
    /// Packetizes one Annex-B frame (payload type 100) and queues it on the pacer as one atomic
    /// frame. Returns the frame's RTP timestamp, or null when the frame was not admitted (the
    /// reason is left for TryConsumeVideoBackpressureDrop).
    /// </summary>
    public uint? SendVideoFrame(byte[] frame, int length, long captureStartedTicks, bool recoveryFrame)
    {
        var pacer = _pacer;
        if (pacer is null || _pc is null || length <= 0 || length > frame.Length)
            return null;

        var span = frame.AsSpan(0, length);
        int nalCapacity = Math.Max(1, H264AnnexBParser.Count(span));
        var ranges = ArrayPool<H264NalRange>.Shared.Rent(nalCapacity);
        PacedPacket[]? packets = null;
        int built = 0;
        try
        {
            int nalCount = H264AnnexBParser.Parse(span, ranges);
            if (nalCount == 0) return null;
            var summary = H264FrameDiagnostics.AnalyzeParsed(span, ranges.AsSpan(0, nalCount));
            bool isKeyframe = summary.HasIdr;
            int expected = 0;
            for (int i = 0; i < nalCount; i++)
                expected += ExpectedRtpPacketsForNal(ranges[i].Length);
            // With frame deadlines on, a frame past its encode deadline is not packetized and the
            // packets live only for what remains of it; otherwise the pacer's default age applies.
            int ttl = 0;
            if (VideoFrameDeadlinesActive && captureStartedTicks > 0)
            {
                long now = Stopwatch.GetTimestamp();
                ttl = FrameDeadlinePolicy.RemainingPacketTtlMs(captureStartedTicks, now, isKeyframe,
                    isKeyframe ? KeyframePacketTtlMs : FrameDeadlinePolicy.EncodedNormalDeadlineMs, Stopwatch.Frequency);
                if (ttl <= 0)
                {
                    RecordVideoPrePacketizationDrop(VideoFrameDropReason.DeadlineExpired, isKeyframe, expected, FrameAgeMs(captureStartedTicks));
                    return null;
                }
            }
            packets = ArrayPool<PacedPacket>.Shared.Rent(Math.Max(1, expected));

            lock (_videoSendLock)
            {
                // 90 kHz clock from the capture time, kept strictly increasing per frame.
                long ticks = captureStartedTicks > 0 ? captureStartedTicks : Stopwatch.GetTimestamp();
                uint ts = unchecked((uint)(ticks * 90000.0 / Stopwatch.Frequency));
                if (_lastFrameTicks != 0 && unchecked((int)(ts - _txTimestamp)) <= 0)
                    ts = unchecked(_txTimestamp + 1);
                _txTimestamp = ts;
                _lastFrameTicks = ticks;
                if (!_txSeqInit)
                {
                    _txSeqNum = (ushort)Random.Shared.Next(0, 65536);
                    _txSeqInit = true;
                }
                ushort firstSeq = _txSeqNum;
                for (int i = 0; i < nalCount; i++)
                {
                    int before = built;
                    built += BuildH264NalPackets(frame, ranges[i].Offset, ranges[i].Length, i == nalCount - 1,
                        isKeyframe, NortaRel.Network.Transport.Rfc4588RtxBridge.PrimaryPayloadType, ttl, firstSeq, packets, built);
                    if (built > before)
                        RecordSentNalDiagnostic(new SentNalDiagnostic(ts, (ushort)(firstSeq + before), built - before,
                            frame[ranges[i].Offset] & 0x1F));
                }
                if (built == 0) return null;

                if (!pacer.TryEnqueueFrame(packets, built, isKeyframe, startupPriority: isKeyframe && Volatile.Read(ref _traceFirstVideoFrameSent) == 0,
                        recoveryPriority: recoveryFrame, out var reject))
                {
                    var reason = reject == RtpFrameEnqueueRejectReason.Capacity
                        ? VideoFrameDropReason.PacerCapacity
                        : VideoFrameDropReason.AtomicEnqueueRejected;
                    RecordVideoPrePacketizationDrop(reason, isKeyframe, built, FrameAgeMs(captureStartedTicks), reject);
                    ReturnPayloads(packets, built);
                    built = 0;
                    return null;
                }
                _txSeqNum = unchecked((ushort)(firstSeq + built));
                RecordSentFrameDiagnostic(new VideoFrameSenderDiagnostics(ts, summary.Fingerprint, length, nalCount,
                    expected, built, firstSeq, unchecked((ushort)(firstSeq + built - 1)), isKeyframe));
                // The pacer owns the payloads from here.
                built = 0;
            }

            var sent = Interlocked.Increment(ref _frameSendCount);
            Volatile.Write(ref _lastVideoFrameQueuedTimestamp, _txTimestamp);
            Interlocked.Exchange(ref _lastVideoFrameQueuedTickMs, Environment.TickCount64);
            _frameLatencyTracker.Record(_txTimestamp, captureStartedTicks);
            if (Interlocked.CompareExchange(ref _traceFirstVideoFrameSent, 1, 0) == 0)
                _activeConnectionTrace?.Event("first_video_frame_sent", $"rtp_ts={_txTimestamp} bytes={length} key={(isKeyframe ? 1 : 0)}");
            if (sent <= 5 || sent % 300 == 0)
                Log($"SendVideoFrame #{sent} len={length} key={(isKeyframe ? 1 : 0)} ts={_txTimestamp}");
            return _txTimestamp;
        }
        finally
        {
            if (packets is not null)
            {
                if (built > 0) ReturnPayloads(packets, built);
                ArrayPool<PacedPacket>.Shared.Return(packets, clearArray: true);
            }
            ArrayPool<H264NalRange>.Shared.Return(ranges);
        }
    }

    private static void ReturnPayloads(PacedPacket[] packets, int count)
    {
        for (int i = 0; i < count; i++)
            if (packets[i].Payload is { } payload)
                RtpPayloadPool.Shared.Return(payload);
    }

    /// <summary>Host-side record of a sent frame, newest first, for the integrity verdict.</summary>
    public bool TryGetSentFrameDiagnostics(uint rtpTimestamp, out VideoFrameSenderDiagnostics diagnostics)
    {
        int write = Volatile.Read(ref _sentFrameDiagnosticWrite);
        int count = Math.Min(write, TxFrameDiagnosticCapacity);
        for (int age = 0; age < count; age++)
        {
            var d = _sentFrameDiagnostics[(write - 1 - age) % TxFrameDiagnosticCapacity];
            if (d.RtpTimestamp == rtpTimestamp)
            {
                diagnostics = d;
                return true;
            }
        }
        diagnostics = default;
        return false;
    }

    // ── Receive-side frame state pool ──────────────────────────────────────

    /// <summary>
    /// Returns the state of <paramref name="timestamp"/> with a hold taken; the caller must
    /// Release it. A state being retired is skipped and a fresh one mapped.
    /// </summary>
    private RxFramePipelineState AcquireRxFrameState(uint timestamp)
    {
        while (true)
        {
            var state = _rxVideoFrames.GetOrAdd(timestamp,
                static (_, pool) => pool.TryTake(out var pooled) ? pooled : new RxFramePipelineState(), _rxFrameStatePool);
            if (state.TryAcquire())
                return state;
            // Retired under this key: drop the stale mapping and map a new state.
            ((ICollection<KeyValuePair<uint, RxFramePipelineState>>)_rxVideoFrames).Remove(new(timestamp, state));
        }
    }

    /// <summary>Takes a hold on <paramref name="frame"/> only while it is still mapped under <paramref name="key"/>.</summary>
    private bool TryAcquireMappedRxFrameState(uint key, RxFramePipelineState frame) =>
        _rxVideoFrames.TryGetValue(key, out var current) && ReferenceEquals(current, frame) && frame.TryAcquire();

    /// <summary>Clears a retired state and keeps it for reuse, up to the pool capacity.</summary>
    private void ReturnRxFrameState(RxFramePipelineState frame)
    {
        frame.Reset();
        if (_rxFrameStatePool.Count < RxFrameStatePoolCapacity)
            _rxFrameStatePool.Add(frame);
    }

    // ── Audio playback wiring ──────────────────────────────────────────────

    /// <summary>
    /// Runs before the device starts, also when the recovery rebuilds it, so the new device plays
    /// at the kept <see cref="AudioPlaybackVolume"/>.
    /// </summary>
    private void AttachAudioPlaybackHandlers(NortaRel.Media.Audio.AudioPlaybackService device)
    {
        device.Volume = AudioPlaybackVolume;
        AudioPacketReceived += device.OnAudioPacket;
    }

    private void DetachAudioPlaybackHandlers(NortaRel.Media.Audio.AudioPlaybackService device) =>
        AudioPacketReceived -= device.OnAudioPacket;
}
