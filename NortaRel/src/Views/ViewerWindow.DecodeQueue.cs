/*
 * Moves H264 frames from a network callback into a bounded queue that a dedicated decode thread
 * consumes. OnVideoFrame copies each frame into a pooled buffer and admits it under
 * _pendingDecodeGate. When the queue is full it sheds backlog, raises flush and keyframe flags,
 * and then signals _decodeWake. DecodeWorkerLoop waits on that signal, and
 * DrainPendingDecodeFrames takes frames one at a time. On the way it collapses backlogs, drops
 * frames past their deadline and passes the rest to OnVideoFrameInternal. The flags are shared
 * through Interlocked calls and acted on only by ApplyDecodeQueueResyncIfNeeded on the decode
 * thread.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using NortaRel.Core;
using NortaRel.Media.Video;
using NortaRel.Services;

using TextPoint = System.Windows.Point;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Copies the incoming frame so the queued entry does not depend on the caller's buffer after
    /// this callback returns.
    /// </summary>
    private void OnVideoFrame(byte[] data, int length, uint rtpTimestamp)
    {
        // Rejecting out-of-range lengths here keeps BlockCopy and the later AsSpan(0, length)
        // calls from throwing.
        if (data == null || length <= 0 || length > data.Length)
            return;

        // After shutdown begins, frames are ignored before any buffer is rented.
        if (Volatile.Read(in _decodeStopping) != 0)
            return;

        byte[]? copiedData = null;
        try
        {
            // The buffer is only read up to length, so length travels with it in
            // PendingDecodeFrame.
            copiedData = FrameBufferPool.Rent(length);
            Buffer.BlockCopy(data, 0, copiedData, 0, length);
            long queuedTicks = Stopwatch.GetTimestamp();
            bool overflow = false;
            bool flushRequested = false;
            bool pliRequested = false;
            int dropped = 0;
            int queueDepth = 0;
            int effectiveMaxDepth = MaximumPendingDecodeFrames;
            lock (_pendingDecodeGate)
            {
                if (_pendingDecodeFrames.Count >= MaximumPendingDecodeFrames)
                    effectiveMaxDepth = DecodeQueueAdmissionPolicy.MaximumPendingFramesForTransport(
                        string.Equals(_peer.GetActiveIceProtocol(), "tcp", StringComparison.OrdinalIgnoreCase),
                        Volatile.Read(in _viewerDecodeMsEma));

                if (_pendingDecodeFrames.Count < effectiveMaxDepth)
                {
                    _pendingDecodeFrames.Enqueue(new PendingDecodeFrame(copiedData, length, rtpTimestamp, queuedTicks));
                    queueDepth = _pendingDecodeFrames.Count;
                    copiedData = null;
                }
                else
                {
                    // Full-queue path: a complete IDR here means IDR, SPS and PPS all present in
                    // one frame. The admission policy decides whether to keep the newest queued
                    // one, enqueue the arrival, flush or request a keyframe.
                    PendingDecodeFrame? newestIdr = FindNewestCompleteIdrLocked();
                    H264FrameSummary incomingSummary = H264FrameDiagnostics.AnalyzeStructure(copiedData.AsSpan(0, length));
                    bool incomingQualifiesIdr = incomingSummary.HasIdr && incomingSummary.HasSps && incomingSummary.HasPps;
                    DecodeQueueAdmission admission = DecodeQueueAdmissionPolicy.OnArrival(
                        _pendingDecodeFrames.Count, newestIdr.HasValue, incomingQualifiesIdr, effectiveMaxDepth);
                    overflow = admission.Overflow;
                    flushRequested = admission.RequiresDecoderFlush;
                    pliRequested = admission.RequiresKeyframeRequest;
                    // With a kept IDR the queue ends up holding just that frame; otherwise it is
                    // emptied before the arriving frame may be enqueued.
                    dropped = ShedPendingDecodeFramesLocked(admission.KeepQueuedIdr ? newestIdr : null);
                    if (admission.EnqueueArriving)
                    {
                        _pendingDecodeFrames.Enqueue(new PendingDecodeFrame(copiedData, length, rtpTimestamp, queuedTicks));
                        copiedData = null;
                    }
                    queueDepth = _pendingDecodeFrames.Count;
                }
            }

            // Reached when the policy rejected the arriving frame, so its rented buffer is
            // returned here.
            if (copiedData != null)
            {
                FrameBufferPool.Return(copiedData);
                copiedData = null;
            }

            if (overflow)
            {
                // The flush and keyframe flags are only set here; the decode thread clears and
                // applies them in ApplyDecodeQueueResyncIfNeeded.
                long totalOverflows = Interlocked.Increment(ref _decodeQueueOverflows);
                if (flushRequested) Interlocked.Exchange(ref _decodeQueueNeedsFlush, 1);
                if (pliRequested) Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 1);
                Log(
                    $"Decode queue overflow: dropped={dropped} max={effectiveMaxDepth} " +
                    $"kept={queueDepth} total={totalOverflows} flush={(flushRequested ? 1 : 0)} pli={(pliRequested ? 1 : 0)}");
                _qualityTelemetry.Event(
                    "decode_queue_overflow",
                    $"dropped={dropped} max_depth={effectiveMaxDepth} total={totalOverflows} " +
                    $"kept={queueDepth} flush={(flushRequested ? 1 : 0)} pli={(pliRequested ? 1 : 0)}");
                ReportVideoPipelineTelemetry(
                    "decoder_backpressure",
                    "decode_queue_overflow",
                    0,
                    0,
                    0,
                    "decode_queue",
                    rtpTimestamp);
            }
            else
            {
                // The high watermark is tracked only for normal admissions, not for depths left
                // after shedding.
                UpdateMaximum(ref _decodeQueueHighWatermark, queueDepth);
            }

            // The wake handle can be disposed during shutdown while callbacks are still arriving,
            // and that case is ignored.
            try
            {
                _decodeWake.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        catch (Exception ex)
        {
            FrameBufferPool.Return(copiedData);
            Log($"OnVideoFrame EXCEPTION: {ex.GetType().Name} len={length}: {ex.Message}");
        }
    }

    /// <summary>
    /// Lock-free maximum. For example, with target 3 and value 5 the CAS writes 5. If another
    /// thread stored 6 first, the CAS fails, the reread sees 6, and 5 &lt;= 6 returns without
    /// writing.
    /// </summary>
    private static void UpdateMaximum(ref long target, long value)
    {
        long snapshot;
        do
        {
            snapshot = Interlocked.Read(ref target);
            if (value <= snapshot) return;
        }
        while (Interlocked.CompareExchange(ref target, value, snapshot) != snapshot);
    }

    /// <summary>
    /// Empties the queue under its own lock and returns each buffer to the pool; the count feeds
    /// the coalesced-frame counter.
    /// </summary>
    private int ClearPendingDecodeFrames()
    {
        int dropped = 0;
        lock (_pendingDecodeGate)
        {
            while (_pendingDecodeFrames.Count > 0)
            {
                FrameBufferPool.Return(_pendingDecodeFrames.Dequeue().Data);
                dropped++;
            }
        }
        return dropped;
    }

    /// <summary>
    /// The caller must hold _pendingDecodeGate. The scan runs oldest to newest and overwrites on
    /// each match, so the last complete IDR wins.
    /// </summary>
    private PendingDecodeFrame? FindNewestCompleteIdrLocked()
    {
        PendingDecodeFrame? result = null;
        foreach (PendingDecodeFrame item in _pendingDecodeFrames)
        {
            H264FrameSummary summary = H264FrameDiagnostics.AnalyzeStructure(item.Data.AsSpan(0, item.Length));
            if (summary.HasIdr && summary.HasSps && summary.HasPps)
                result = item;
        }
        return result;
    }

    /// <summary>
    /// Drops every queued frame except keep, matched by reference to its Data array. keep is
    /// enqueued again afterwards. Example: [A, IDR B, C] with keep B returns 2 and leaves [B].
    /// </summary>
    private int ShedPendingDecodeFramesLocked(PendingDecodeFrame? keep)
    {
        int dropped = 0;
        while (_pendingDecodeFrames.Count > 0)
        {
            PendingDecodeFrame item = _pendingDecodeFrames.Dequeue();
            if (keep.HasValue && item.Data == keep.GetValueOrDefault().Data)
                continue;

            FrameBufferPool.Return(item.Data);
            dropped++;
        }

        if (keep.HasValue)
            _pendingDecodeFrames.Enqueue(keep.GetValueOrDefault());
        return dropped;
    }

    private void ApplyDecodeQueueResyncIfNeeded()
    {
        // Exchange reads and clears each flag in one step, so a request raised several times
        // before this runs is applied once.
        bool flush = Interlocked.Exchange(ref _decodeQueueNeedsFlush, 0) != 0;
        bool keyframe = Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 0) != 0;
        if (!flush && !keyframe) return;

        if (flush)
        {
            // Flushing under _decoderLock keeps it from overlapping other decoder use guarded by
            // the same lock.
            lock (_decoderLock)
                _decoder?.Flush();
            _decodeFailureStreak = 0;
        }

        // A keyframe request is still subject to _pliBackoff, so telemetry may report pli=0 even
        // though one was wanted.
        bool requestPli = keyframe && _pliBackoff.ShouldRequest(Environment.TickCount64);
        _qualityTelemetry.Event(
            "decode_queue_resync",
            $"flush={(flush ? 1 : 0)} pli={(requestPli ? 1 : 0)} " +
            $"overflow_total={Interlocked.Read(ref _decodeQueueOverflows)} " +
            $"high_watermark={Interlocked.Read(ref _decodeQueueHighWatermark)}");
        if (requestPli)
            _peer.RequestKeyframe();
    }

    /// <summary>
    /// Runs on the decode thread inside a high-priority realtime scope. It exits when stopping is
    /// set or the wake handle has been disposed.
    /// </summary>
    private void DecodeWorkerLoop()
    {
        using var decodeThreadScope = RealtimeThreadScope.Enter(
            "Playback",
            RealtimeThreadPriority.High,
            Log);

        while (Volatile.Read(in _decodeStopping) == 0)
        {
            try
            {
                // One wake can cover several frames, because each drain empties the queue before
                // waiting again.
                _decodeWake.WaitOne();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (Volatile.Read(in _decodeStopping) != 0)
                return;

            DrainPendingDecodeFrames();
        }
    }

    /// <summary>
    /// Takes one frame per iteration under the lock, then decodes it outside the lock so
    /// OnVideoFrame can keep enqueuing meanwhile.
    /// </summary>
    private void DrainPendingDecodeFrames()
    {
        while (Volatile.Read(in _decodeStopping) == 0)
        {
            ApplyDecodeQueueResyncIfNeeded();

            PendingDecodeFrame frame;
            H264FrameSummary summary;
            bool keyFrame;
            lock (_pendingDecodeGate)
            {
                if (_pendingDecodeFrames.Count == 0)
                    break;

                // More than four pending frames are a local decode backlog: keep only the
                // newest complete IDR and flush the decoder so decoding resumes from it.
                if (_pendingDecodeFrames.Count > 4)
                {
                    // Same newest-complete-IDR scan as FindNewestCompleteIdrLocked.
                    PendingDecodeFrame? newestCompleteIdr = null;
                    foreach (PendingDecodeFrame item in _pendingDecodeFrames)
                    {
                        H264FrameSummary itemSummary = H264FrameDiagnostics.AnalyzeStructure(
                            item.Data.AsSpan(0, item.Length));
                        if (itemSummary.HasIdr && itemSummary.HasSps && itemSummary.HasPps)
                            newestCompleteIdr = item;
                    }

                    int dropped = 0;
                    if (newestCompleteIdr.HasValue)
                    {
                        PendingDecodeFrame idr = newestCompleteIdr.GetValueOrDefault();
                        while (_pendingDecodeFrames.Count > 0)
                        {
                            PendingDecodeFrame item = _pendingDecodeFrames.Dequeue();
                            if (item.Data != idr.Data)
                            {
                                FrameBufferPool.Return(item.Data);
                                dropped++;
                            }
                        }
                        // The IDR becomes the only queued frame, and each dropped frame is added
                        // to _renderCoalescedFrames.
                        _pendingDecodeFrames.Enqueue(idr);
                        Interlocked.Exchange(ref _decodeQueueNeedsFlush, 1);
                        if (dropped > 0)
                            Interlocked.Add(ref _renderCoalescedFrames, dropped);
                    }
                    else if (DecodeQueueAdmissionPolicy.MayShedWithoutRecoveryPoint)
                    {
                        // No complete IDR is queued: bound the backlog to a single frame.
                        while (_pendingDecodeFrames.Count > 1)
                        {
                            PendingDecodeFrame item = _pendingDecodeFrames.Dequeue();
                            FrameBufferPool.Return(item.Data);
                            dropped++;
                        }
                        // After trimming, the single remaining frame is the newest one that
                        // arrived.
                        PendingDecodeFrame head = _pendingDecodeFrames.Peek();
                        H264FrameSummary headSummary = H264FrameDiagnostics.AnalyzeStructure(
                            head.Data.AsSpan(0, head.Length));
                        Interlocked.Exchange(ref _decodeQueueNeedsFlush, 1);
                        if (!headSummary.HasIdr || !headSummary.HasSps || !headSummary.HasPps)
                        {
                            // No recovery point can be salvaged from this backlog.
                            // Drop the old frame instead of presenting a reference
                            // delta that cannot decode.
                            PendingDecodeFrame oldFrame = _pendingDecodeFrames.Dequeue();
                            FrameBufferPool.Return(oldFrame.Data);
                            dropped++;
                            Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 1);
                            if (dropped > 0)
                                Interlocked.Add(ref _renderCoalescedFrames, dropped);
                            // The next iteration applies the flush and keyframe flags just set,
                            // then stops if nothing new was queued.
                            continue;
                        }
                        if (dropped > 0)
                            Interlocked.Add(ref _renderCoalescedFrames, dropped);
                    }
                }

                if (_pendingDecodeFrames.Count == 0)
                    break;

                frame = _pendingDecodeFrames.Dequeue();
            }

            // A second resync applies flags set by the backlog collapse above, so the decoder is
            // flushed before the retained IDR is decoded.
            ApplyDecodeQueueResyncIfNeeded();
            summary = H264FrameDiagnostics.AnalyzeStructure(frame.Data.AsSpan(0, frame.Length));
            keyFrame = summary.HasIdr && summary.HasSps && summary.HasPps;
            // Deadlines apply only after at least one frame has rendered and while the presenter
            // fallback is inactive.
            if (SafeVideoFeaturePolicy.FrameDeadlinesEnabled
                && !DecoderPresenterFallbackActive
                && Interlocked.Read(ref _renderedFramesTotal) > 0)
            {
                long agedTicks = Stopwatch.GetTimestamp();
                FrameDeadlineDecision deadline = FrameDeadlinePolicy.BeforeDecode(
                    frame.ReceivedTicks,
                    agedTicks,
                    keyFrame,
                    Stopwatch.Frequency);
                if (deadline.Expired)
                {
                    int cleared = ClearPendingDecodeFrames();
                    // The extra 1 counts the expired frame itself along with the cleared queue.
                    Interlocked.Add(ref _renderCoalescedFrames, cleared + 1);
                    Interlocked.Exchange(ref _decodeQueueNeedsFlush, 1);
                    Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 1);
                    _qualityTelemetry.Event(
                        "frame_deadline_drop",
                        $"stage=decode age_ms={SessionQualityTelemetry.F(deadline.AgeMs, "F1")} " +
                        $"deadline_ms={deadline.DeadlineMs} key={(keyFrame ? 1 : 0)} cleared={cleared}");
                    ReportVideoPipelineTelemetry(
                        "frame_drop",
                        "decode_deadline_drop",
                        0,
                        0,
                        0,
                        "before_decode",
                        frame.Timestamp);
                    // Applied immediately so the flush and keyframe request go out before the next
                    // frame is taken.
                    ApplyDecodeQueueResyncIfNeeded();
                    FrameBufferPool.Return(frame.Data);
                    continue;
                }
            }
            try
            {
                // The buffer returns to the pool in finally, so anything OnVideoFrameInternal
                // needs after this call has to be copied.
                OnVideoFrameInternal(frame.Data, frame.Length, frame.Timestamp);
            }
            catch (AccessViolationException ex)
            {
                Log($"OnVideoFrame FATAL: AccessViolation len={frame.Length}: {ex.Message}");
                // An access violation is logged and rethrown, while other exceptions are logged
                // and draining continues.
                throw;
            }
            catch (Exception ex)
            {
                Log($"OnVideoFrame EXCEPTION: {ex.GetType().Name} len={frame.Length}: {ex.Message}");
            }
            finally
            {
                FrameBufferPool.Return(frame.Data);
            }
        }
    }
}
