/*
 * Encodes captured video frames on a dedicated worker thread and hands the results to consumers
 * through a small queue. A producer reserves one of three GPU staging slots and records a frame
 * with EnqueueStaging. The worker then maps that slot through the supplied callbacks, encodes it
 * under the shared encoder lock, unmaps it and queues the output. Consumers drain the queue with
 * TryPeek and TryDequeue, and EncodedFrameReady can prompt them. At most two raw frames wait at a
 * time, and a newer frame replaces the deferred one after its region and keyframe metadata are
 * folded back. ResetAndWait and Dispose bump a generation counter so that frames still being
 * encoded are discarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NortaRel.Core;

namespace NortaRel.Media.Video;

internal sealed class AsyncRawVideoPipeline : IDisposable
{
    private static readonly string _logFile = LogHelper.GetPath("capture.log");
    /// <summary>
    /// Shared with the caller. TryEncodeMappedDirect takes this lock while already holding _sync,
    /// and the worker never holds both at once. Code that holds this lock should therefore not then
    /// wait for _sync.
    /// </summary>
    private readonly object _encoderLock;
    /// <summary>
    /// Called under _encoderLock for every encode. A null result means no encoder is available, and
    /// that frame produces no output.
    /// </summary>
    private readonly Func<HwEncoder?> _getEncoder;
    private readonly VideoPipelineMetrics _metrics;
    /// <summary>
    /// The staging ring is only usable when both the map and unmap callbacks are supplied.
    /// </summary>
    private readonly Func<int, MappedStagingFrame>? _mapStaging;
    private readonly Action<int>? _unmapStaging;
    public const int DefaultResetDrainTimeoutMs = 750;
    /// <summary>
    /// When a new output arrives and the queue already holds this many frames, the whole queue is
    /// purged rather than trimmed.
    /// </summary>
    private const int MaximumEncodedQueueFrames = 4;

    private readonly object _sync = new();
    /// <summary>
    /// Each enqueue sets this event once. Several Sets before a wait collapse into one wake, which
    /// is harmless because the worker's inner loop keeps taking frames until none are waiting.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// The queue owns each PooledEncodedVideoFrame it holds until the frame is dequeued or disposed
    /// by a purge, reset or Dispose.
    /// </summary>
    private readonly Queue<EncodedFrame> _encoded = new();
    /// <summary>
    /// Recycled RawFrame objects. ReturnFrame caps this pool at three.
    /// </summary>
    private readonly Stack<RawFrame> _spares = new();
    /// <summary>
    /// Collects dirty regions, source size and quality requests until PrepareFrameMetadata or
    /// TryEncodeMappedDirect consumes them into one encode.
    /// </summary>
    private readonly RoiAccumulator _metadata = new();
    private readonly Thread _worker;

    /// <summary>
    /// _pending is the next frame the worker takes. _deferredStaging is a second waiting frame,
    /// which is promoted into _pending when the worker takes the current one.
    /// </summary>
    private RawFrame? _pending;
    private RawFrame? _deferredStaging;
    /// <summary>
    /// Keyframe requests that no frame has claimed yet. They are OR-ed in and then moved onto the
    /// next frame that is prepared or encoded.
    /// </summary>
    private bool _pendingForceKeyframe;
    private bool _pendingVisualRefreshKeyframe;
    private bool _stopping;
    /// <summary>
    /// Incremented by ResetAndWait and Dispose. The worker captures it with each frame, and a
    /// mismatch later means the frame is skipped or its output dropped.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Counts frames the worker has taken but not yet returned. It is guarded by _sync, and
    /// ResetAndWait waits for it to reach zero.
    /// </summary>
    private int _inFlight;
    private long _droppedRawFrames;
    /// <summary>
    /// The next three fields hold Stopwatch ticks, not milliseconds: the drop-log throttle, the
    /// last visual probe and the end of a boosted probe window.
    /// </summary>
    private long _lastDropLogTicks;
    private long _lastVisualProbeTicks;
    private long _diagnosticProbeUntilTicks;
    private long _encodedQueueBackpressureEvents;
    private long _encodedQueuePurgedFrames;
    private long _stagingFramesEncoded;
    private long _stagingReadbackFailures;
    /// <summary>
    /// Reset to zero by each successful staging encode. Three in a row set _stagingRingDisabled,
    /// which is an int so that Interlocked.Exchange can flip it exactly once.
    /// </summary>
    private int _consecutiveStagingReadbackFailures;
    private int _stagingRingDisabled;
    private long _workerFramesStarted;
    private long _workerFramesCompleted;
    private long _encodedFramesQueued;
    /// <summary>
    /// These hold Environment.TickCount64 milliseconds. Zero means the event has not happened yet,
    /// and the health snapshot reports that as -1.
    /// </summary>
    private long _lastWorkSubmittedTickMs;
    private long _lastWorkerProgressTickMs;
    private long _lastEncodedQueuedTickMs;
    /// <summary>
    /// One flag per staging slot, guarded by _sync. A slot is set when acquired and cleared by
    /// ReleaseStagingSlot, ReturnFrame, a stopping enqueue, or a drained reset.
    /// </summary>
    private readonly bool[] _stagingInUse = new bool[3];

    /// <summary>
    /// Produced by the map callback. DataPointer must be non-zero and RowPitch at least Width*4
    /// bytes, otherwise the worker treats the map as a failure.
    /// </summary>
    internal readonly record struct MappedStagingFrame(nint DataPointer, int RowPitch);

    /// <summary>
    /// Ages are -1 when the matching event has never happened.
    /// </summary>
    internal readonly record struct AsyncRawVideoPipelineHealthSnapshot(
        long WorkerFramesStarted,
        long WorkerFramesCompleted,
        long EncodedFramesQueued,
        int PendingRawFrames,
        int InFlightFrames,
        int EncodedQueueDepth,
        int StagingSlotsInUse,
        long LastWorkSubmittedAgeMs,
        long LastWorkerProgressAgeMs,
        long LastEncodedQueuedAgeMs)
    {
        /// <summary>
        /// Unlike HasPendingOutputOrWork, this ignores encoded frames that are already waiting in
        /// the queue.
        /// </summary>
        public bool HasPendingWork => PendingRawFrames > 0 || InFlightFrames > 0;
    }

    /// <summary>
    /// Raised on the worker thread, outside _sync, once per queued output. It is not raised for
    /// frames returned by TryEncodeMappedDirect.
    /// </summary>
    internal event Action? EncodedFrameReady;

    /// <summary>
    /// The worker thread starts immediately. It is a background thread, so it does not keep the
    /// process alive.
    /// </summary>
    public AsyncRawVideoPipeline(object encoderLock,
        Func<HwEncoder?> getEncoder,
        VideoPipelineMetrics metrics,
        Func<int, MappedStagingFrame>? mapStaging = null,
        Action<int>? unmapStaging = null)
    {
        _encoderLock = encoderLock;
        _getEncoder = getEncoder;
        _metrics = metrics;
        _mapStaging = mapStaging;
        _unmapStaging = unmapStaging;
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "NortaRel.VideoEncoder",
            Priority = ThreadPriority.Normal
        };
        _worker.Start();
    }

    /// <summary>
    /// Cumulative counters read atomically from other threads. ResetAndWait does not reset them.
    /// </summary>
    public long DroppedRawFrames => Interlocked.Read(ref _droppedRawFrames);
    public long EncodedQueueBackpressureEvents => Interlocked.Read(ref _encodedQueueBackpressureEvents);
    public long EncodedQueuePurgedFrames => Interlocked.Read(ref _encodedQueuePurgedFrames);
    public long StagingFramesEncoded => Interlocked.Read(ref _stagingFramesEncoded);
    public long StagingReadbackFailures => Interlocked.Read(ref _stagingReadbackFailures);
    public int ConsecutiveStagingReadbackFailures => Volatile.Read(ref _consecutiveStagingReadbackFailures);
    public bool StagingRingDisabled => Volatile.Read(ref _stagingRingDisabled) != 0;
    /// <summary>
    /// Nothing clears _stagingRingDisabled once it is set, so after three consecutive failures this
    /// stays false.
    /// </summary>
    public bool StagingRingAvailable => _mapStaging != null && _unmapStaging != null && !StagingRingDisabled;

    /// <summary>
    /// Everything is read inside one _sync section, so the pending, in-flight, queue and slot
    /// counts are consistent with each other.
    /// </summary>
    public AsyncRawVideoPipelineHealthSnapshot GetHealthSnapshot()
    {
        long now = Environment.TickCount64;
        lock (_sync)
        {
            long lastProgress = Interlocked.Read(ref _lastWorkerProgressTickMs);
            long lastSubmit = Interlocked.Read(ref _lastWorkSubmittedTickMs);
            long lastQueued = Interlocked.Read(ref _lastEncodedQueuedTickMs);
            int stagingInUse = 0;
            for (int i = 0; i < _stagingInUse.Length; i++)
            {
                if (_stagingInUse[i])
                    stagingInUse++;
            }
            // The clock is read before the lock is taken, so a timestamp written in between can be
            // newer than now. Math.Max clamps that negative age to 0.
            return new AsyncRawVideoPipelineHealthSnapshot(
                Interlocked.Read(ref _workerFramesStarted),
                Interlocked.Read(ref _workerFramesCompleted),
                Interlocked.Read(ref _encodedFramesQueued),
                (_pending != null ? 1 : 0) + (_deferredStaging != null ? 1 : 0),
                _inFlight,
                _encoded.Count,
                stagingInUse,
                lastSubmit > 0 ? Math.Max(0, now - lastSubmit) : -1,
                lastProgress > 0 ? Math.Max(0, now - lastProgress) : -1,
                lastQueued > 0 ? Math.Max(0, now - lastQueued) : -1);
        }
    }

    public void Prewarm(int width, int height)
    {
    }

    /// <summary>
    /// True while any raw frame is waiting, any frame is being encoded, or any encoded output is
    /// still queued.
    /// </summary>
    public bool HasPendingOutputOrWork
    {
        get
        {
            lock (_sync)
                return _pending != null || _deferredStaging != null || _inFlight > 0 || _encoded.Count > 0;
        }
    }

    /// <summary>
    /// Extends the window in which every encode captures a visual signature. For example, with a
    /// Stopwatch.Frequency of 10,000,000 and durationMs of 250, the duration is 2,500,000 ticks.
    /// Values below 1 ms are raised to 1 ms. The compare-exchange loop only moves the deadline
    /// forward, so a shorter boost never cuts an existing, longer one short.
    /// </summary>
    public void BoostVisualProbes(int durationMs)
    {
        long duration = Math.Max(1, durationMs) * Stopwatch.Frequency / 1000;
        long newDeadline = Stopwatch.GetTimestamp() + duration;
        long observed;
        while (newDeadline > (observed = Volatile.Read(ref _diagnosticProbeUntilTicks)))
        {
            long previous = Interlocked.CompareExchange(ref _diagnosticProbeUntilTicks, newDeadline, observed);
            if (previous == observed)
                break;
        }
    }

    /// <summary>
    /// Checks the unclaimed request flag and both waiting frames. A frame already taken by the
    /// worker is not considered.
    /// </summary>
    public bool HasPendingKeyframe
    {
        get
        {
            lock (_sync)
                return _pendingForceKeyframe || _pending?.ForceKeyframe == true || _deferredStaging?.ForceKeyframe == true;
        }
    }

    /// <summary>
    /// Any region detail is discarded here, and full quality is requested for the whole source
    /// size. Keyframe flags are OR-ed in, so repeated requests coalesce until the next frame claims
    /// them.
    /// </summary>
    public void AccumulateMetadata(BufferedFrameMetadata metadata)
    {
        lock (_sync)
        {
            _metadata.ForceFullQuality(metadata.SourceWidth, metadata.SourceHeight);
            _pendingForceKeyframe |= metadata.ForceKeyframe;
            _pendingVisualRefreshKeyframe |= metadata.VisualRefreshKeyframe;
        }
    }

    /// <summary>
    /// Two passes are made. The first skips avoidSlot and the second allows it. For example, if
    /// slot 0 is free, slots 1 and 2 are busy and avoidSlot is 0, pass 0 finds nothing and pass 1
    /// returns 0. If all three slots are busy, the deferred frame's slot is taken over. The pending
    /// frame's slot and the in-flight frame's slot are never taken over.
    /// </summary>
    public bool TryAcquireStagingSlot(int avoidSlot, out int slot)
    {
        slot = -1;
        if (!StagingRingAvailable)
            return false;

        lock (_sync)
        {
            if (_stopping)
                return false;

            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < _stagingInUse.Length; i++)
                {
                    if (_stagingInUse[i])
                        continue;

                    if (pass == 0 && i == avoidSlot)
                        continue;

                    _stagingInUse[i] = true;
                    slot = i;
                    return true;
                }
            }

            // The deferred frame is dropped in favour of the caller's upcoming frame. Its metadata
            // goes back to the accumulator, so the next prepared frame still carries its regions
            // and keyframe request.
            if (_deferredStaging != null)
            {
                // The slot must be read before ReturnFrame, because ReturnFrame resets StagingSlot
                // to -1 and clears the in-use flag. The flag is then set again so that the slot
                // belongs to the caller.
                slot = _deferredStaging.StagingSlot;
                RequeueMetadata(_deferredStaging);
                ReturnFrame(_deferredStaging);
                _deferredStaging = null;
                _stagingInUse[slot] = true;
                Interlocked.Increment(ref _droppedRawFrames);
                _metrics.RecordAsyncRawReplacement();
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Claims one specific slot only if it is free, with no fallback to another slot or to the
    /// deferred frame.
    /// </summary>
    public bool TryAcquireExistingStagingSlot(int slot)
    {
        if (!StagingRingAvailable || slot < 0 || slot >= _stagingInUse.Length)
            return false;

        lock (_sync)
        {
            if (_stopping || _stagingInUse[slot])
                return false;
            _stagingInUse[slot] = true;
            return true;
        }
    }

    /// <summary>
    /// Out-of-range slots are ignored. The flag is cleared even if the slot was never acquired.
    /// </summary>
    public void ReleaseStagingSlot(int slot)
    {
        if (slot < 0 || slot >= _stagingInUse.Length)
            return;

        lock (_sync)
            _stagingInUse[slot] = false;
    }

    /// <summary>
    /// Expects the caller to hold stagingSlot from an acquire call. If the pipeline is stopping,
    /// the slot is released here. If the ring is unavailable or the slot is out of range, it is
    /// left as it is. On success, the frame owns the slot until ReturnFrame.
    /// </summary>
    public bool EnqueueStaging(int stagingSlot, int width, int height, long pts, long captureTimestampTicks, long acquireTicks, long gpuCopyTicks)
    {
        if (!StagingRingAvailable || stagingSlot < 0 || stagingSlot >= _stagingInUse.Length)
            return false;

        lock (_sync)
        {
            if (_stopping)
            {
                _stagingInUse[stagingSlot] = false;
                return false;
            }

            // Release the deferred frame and replace it with the fresh one.
            if (_deferredStaging != null)
            {
                // RequeueMetadata must run before ReturnFrame, because ReturnFrame clears
                // RegionCount and the keyframe flags that are being carried over.
                RequeueMetadata(_deferredStaging);
                ReturnFrame(_deferredStaging);
                _deferredStaging = null;
                Interlocked.Increment(ref _droppedRawFrames);
                _metrics.RecordAsyncRawReplacement();
            }

            // PrepareFrameMetadata consumes the accumulator, which now also holds anything
            // requeued from a replaced frame. The fresh frame therefore covers the dropped frame's
            // dirty regions as well.
            var frame = _spares.Count > 0 ? _spares.Pop() : new RawFrame();
            PrepareFrameMetadata(frame, width, height);
            frame.Width = width;
            frame.Height = height;
            // The real row pitch comes from the map callback when the worker encodes the frame.
            frame.RowPitch = 0;
            frame.Pts = pts;
            frame.CaptureTimestampTicks = captureTimestampTicks;
            frame.AcquireTicks = acquireTicks;
            frame.GpuCopyTicks = gpuCopyTicks;
            frame.MapAndReadbackTicks = 0;
            frame.StagingSlot = stagingSlot;

            // The first waiting frame goes to _pending and a second to _deferredStaging. The
            // worker promotes the deferred frame when it takes the pending one, so capture order
            // is kept.
            if (_pending == null)
            {
                _pending = frame;
            }
            else
            {
                _deferredStaging = frame;
            }

            Interlocked.Exchange(ref _lastWorkSubmittedTickMs, Environment.TickCount64);
        }
        // Set outside the lock, so the woken worker does not immediately block on _sync.
        _wake.Set();
        return true;
    }

    /// <summary>
    /// Encodes memory the caller has already mapped, on the caller's thread, and returns the output
    /// directly instead of queueing it. It consumes the same accumulated regions and keyframe flags
    /// as the queued path. Because _sync is held for the whole encode, enqueues, peeks and dequeues
    /// block until it finishes.
    /// </summary>
    public bool TryEncodeMappedDirect(
        IntPtr source,
        int sourceRowPitch,
        int width,
        int height,
        long pts,
        long captureTimestampTicks,
        long acquireTicks,
        long gpuCopyTicks,
        long mapTicks,
        out EncodedFrame encodedFrame)
    {
        encodedFrame = default;
        // The checked product is evaluated first, so an overflowing width throws OverflowException
        // instead of returning false.
        if (source == IntPtr.Zero || sourceRowPitch < checked(width * 4) || width <= 0 || height <= 0)
            return false;

        PooledEncodedVideoFrame? output = null;
        try
        {
            VisualFrameSignature? signature = null;
            int encodedWidth = 0;
            int encodedHeight = 0;
            long convertTicks = 0;
            long codecTicks = 0;
            long encodeStart = Stopwatch.GetTimestamp();

            lock (_sync)
            {
                if (_stopping)
                    return false;

                (var regions, int regionCount, int updateWidth, int updateHeight) =
                    _metadata.Consume();
                bool forceKeyframe = _pendingForceKeyframe;
                bool visualRefresh = _pendingVisualRefreshKeyframe;
                _pendingForceKeyframe = false;
                _pendingVisualRefreshKeyframe = false;

                long now = Stopwatch.GetTimestamp();
                // A probe runs inside a boost window, on the very first encode, or once at least
                // one second of Stopwatch ticks has passed since the last probe. For example, with
                // a Frequency of 10,000,000, a last probe at 50,000,000 and now at 58,000,000,
                // only 0.8 s has passed, so no probe runs unless a boost is active.
                bool probeVisual =
                    now <= Volatile.Read(ref _diagnosticProbeUntilTicks)
                    || _lastVisualProbeTicks == 0
                    || now - _lastVisualProbeTicks >= Stopwatch.Frequency;
                // Taken while _sync is held, so the lock order here is _sync, then _encoderLock.
                lock (_encoderLock)
                {
                    var encoder = _getEncoder();
                    if (encoder == null) return false;

                    bool isPartial = false;
                    _metrics.RecordEncodedMode(isPartial);
                    if (isPartial)
                        encoder.SetDirtyRegions(regions, regionCount, updateWidth > 0 ? updateWidth : width, updateHeight > 0 ? updateHeight : height);
                    if (forceKeyframe)
                        encoder.ForceKeyframe(visualRefresh);

                    // A null output still reaches the metrics below before the method returns
                    // false.
                    output = encoder.EncodeMappedRaw(source, sourceRowPitch, pts, probeVisual);
                    if (probeVisual)
                    {
                        signature = encoder.LastEncodedVisualSignature;
                        _lastVisualProbeTicks = now;
                    }
                    encodedWidth = encoder.EncodedWidth;
                    encodedHeight = encoder.EncodedHeight;
                    convertTicks = encoder.LastConvertTicks;
                    codecTicks = encoder.LastCodecTicks;
                }
            }

            // encodeStart was taken before the locks, so encodeTicks includes time spent waiting
            // for them. endToEndTicks assumes the capture timestamp is on the Stopwatch clock.
            long encodeTicks = Stopwatch.GetTimestamp() - encodeStart;
            long endToEndTicks = Stopwatch.GetTimestamp() - captureTimestampTicks;
            _metrics.RecordPipeline(acquireTicks, gpuCopyTicks, mapTicks, convertTicks, codecTicks, encodeTicks, endToEndTicks);
            if (output == null)
                return false;

            _metrics.RecordEncodedPayload(output.Length);
            // Clearing output hands ownership to the returned frame, so the finally block disposes
            // output only if something threw between the encode and this point.
            var ownedOutput = output;
            output = null;
            encodedFrame = new EncodedFrame(ownedOutput, captureTimestampTicks, signature, encodedWidth, encodedHeight);
            return true;
        }
        finally
        {
            output?.Dispose();
        }
    }

    /// <summary>
    /// Returns a copy of the head frame's details, and the frame stays owned by the queue. A later
    /// reset or purge can still dispose it.
    /// </summary>
    public bool TryPeek(out EncodedFrameInfo info)
    {
        lock (_sync)
        {
            if (_encoded.Count == 0)
            {
                info = default;
                return false;
            }
            var frame = _encoded.Peek();
            info = new EncodedFrameInfo(frame.Frame.Length, frame.Frame.IsKey, frame.CaptureTimestampTicks);
            return true;
        }
    }

    /// <summary>
    /// After a successful dequeue, the pipeline no longer disposes the frame. Disposing it becomes
    /// the caller's responsibility.
    /// </summary>
    public bool TryDequeue(out EncodedFrame frame)
    {
        lock (_sync)
        {
            if (_encoded.Count == 0)
            {
                frame = default;
                return false;
            }
            frame = _encoded.Dequeue();
            return true;
        }
    }

    internal readonly record struct EncodedFrameInfo(
        int Length,
        bool IsKeyframe,
        long CaptureTimestampTicks);

    internal readonly record struct EncodedFrame(
        PooledEncodedVideoFrame Frame,
        long CaptureTimestampTicks,
        VisualFrameSignature? VisualSignature,
        int Width,
        int Height);

    /// <summary>
    /// Works in two locked phases. The first bumps the generation, drops the waiting frames without
    /// requeueing their metadata, clears the keyframe requests and disposes the queue. The second
    /// waits for the in-flight frame, is woken by the worker's PulseAll, and then disposes the
    /// queue again to catch anything queued between the two phases. For example, with timeoutMs 750
    /// and a worker that finishes after 200 ms, the method returns true.
    /// </summary>
    public bool ResetAndWait(int timeoutMs = DefaultResetDrainTimeoutMs)
    {
        bool drained;
        lock (_sync)
        {
            _generation++;
            _metadata.Reset();
            _pendingForceKeyframe = false;
            _pendingVisualRefreshKeyframe = false;
            if (_pending != null)
            {
                ReturnFrame(_pending);
                _pending = null;
            }
            if (_deferredStaging != null)
            {
                ReturnFrame(_deferredStaging);
                _deferredStaging = null;
            }
            DisposeEncodedQueueLocked();
        }

        lock (_sync)
        {
            // A negative timeout becomes 0, which means the method does not wait at all.
            // Monitor.Wait releases _sync while waiting, so the worker can take the lock and
            // finish.
            long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            while (_inFlight > 0)
            {
                long remaining = deadline - Environment.TickCount64;
                if (remaining <= 0)
                    break;
                Monitor.Wait(_sync, (int)Math.Min(remaining, int.MaxValue));
            }
            drained = _inFlight == 0;
            DisposeEncodedQueueLocked();
            // Slot flags are cleared only when nothing is in flight. This also clears slots that
            // callers reserved but have not yet enqueued. When the worker has not drained, its
            // frame keeps its slot until it is returned.
            if (drained)
                Array.Clear(_stagingInUse, 0, _stagingInUse.Length);
        }

        if (!drained)
            Log($"ResetAndWait: worker nao drenou em {timeoutMs}ms (in_flight={Volatile.Read(ref _inFlight)}); seguindo com a geracao nova.");
        return drained;
    }

    /// <summary>
    /// The outer wait sleeps until an enqueue or Dispose, and the inner loop takes frames until
    /// none are left. The loop exits only when stopping and nothing is pending. Frames still
    /// waiting at that point are taken, skipped at the stopping check and returned.
    /// </summary>
    private void WorkerLoop()
    {
        using var realtime = RealtimeThreadScope.Enter("Playback", RealtimeThreadPriority.High);
        while (true)
        {
            _wake.WaitOne();
            while (true)
            {
                RawFrame? frame;
                int generation;
                lock (_sync)
                {
                    if (_stopping && _pending == null)
                        return;

                    frame = _pending;
                    // The deferred frame becomes the next pending frame, keeping capture order.
                    // Clearing _deferredStaging frees room for one new deferred frame.
                    _pending = _deferredStaging;
                    _deferredStaging = null;
                    // The generation is captured in the same locked section as the frame, so any
                    // reset after this point marks the frame as stale.
                    generation = _generation;
                    if (frame != null)
                        _inFlight++;
                }

                if (frame == null)
                    break;
                Interlocked.Increment(ref _workerFramesStarted);
                Interlocked.Exchange(ref _lastWorkerProgressTickMs, Environment.TickCount64);

                PooledEncodedVideoFrame? output = null;
                try
                {
                    VisualFrameSignature? signature = null;
                    int encodedWidth = 0;
                    int encodedHeight = 0;
                    long now = Stopwatch.GetTimestamp();
                    bool probeVisual =
                        now <= Volatile.Read(ref _diagnosticProbeUntilTicks)
                        || _lastVisualProbeTicks == 0
                        || now - _lastVisualProbeTicks >= Stopwatch.Frequency;
                    long convertTicks = 0;
                    long codecTicks = 0;

                    // Hold the encoder lock for the whole GPU critical section.
                    long encodeStart = Stopwatch.GetTimestamp();
                    lock (_encoderLock)
                    {
                        // A stale or stopping frame is skipped here. The continue still runs the
                        // outer finally, which returns the frame and decrements _inFlight, but it
                        // skips the metrics and MaybeLogDrops.
                        if (Volatile.Read(ref _stopping) || generation != Volatile.Read(ref _generation))
                            continue;

                        var encoder = _getEncoder();
                        if (encoder == null)
                        {
                            output = null;
                        }
                        else
                        {
                            bool isPartial = false;
                            _metrics.RecordEncodedMode(isPartial);
                            if (isPartial)
                                encoder.SetDirtyRegions(frame.Regions, frame.RegionCount, frame.SourceWidth, frame.SourceHeight);
                            if (frame.ForceKeyframe)
                                encoder.ForceKeyframe(frame.VisualRefreshKeyframe);

                            // Only staging-slot frames are supported. Any other frame throws, and
                            // the outer catch logs it.
                            if (frame.StagingSlot >= 0)
                            {
                                MappedStagingFrame mapped = default;
                                long mapAndReadbackStart = Stopwatch.GetTimestamp();
                                try
                                {
                                    // A TimeoutException drops the frame without counting a
                                    // staging failure. Other exception types not named in these
                                    // catches skip both failure paths and reach the outer catch,
                                    // although the finally block still unmaps.
                                    mapped = _mapStaging!(frame.StagingSlot);
                                    // A bad pointer or pitch throws into the catch below and
                                    // counts as a staging failure. A zero pointer also skips the
                                    // unmap.
                                    if (mapped.DataPointer == IntPtr.Zero || mapped.RowPitch < checked(frame.Width * 4))
                                        throw new InvalidOperationException("D3D11 staging map returned invalid data");

                                    // This covers the map and readback only. Encode time is
                                    // measured separately through encodeTicks.
                                    frame.MapAndReadbackTicks = Stopwatch.GetTimestamp() - mapAndReadbackStart;
                                    output = encoder.EncodeMappedRaw(mapped.DataPointer, mapped.RowPitch, frame.Pts, probeVisual);
                                    Interlocked.Increment(ref _stagingFramesEncoded);
                                    // Any success restarts the failure count. For example, the
                                    // sequence fail, fail, success, fail leaves the count at 1, so
                                    // the ring stays enabled.
                                    Interlocked.Exchange(ref _consecutiveStagingReadbackFailures, 0);
                                }
                                catch (TimeoutException ex)
                                {
                                    // Fence nao sinalizou dentro do timeout: descartamos este quadro por
                                    // completo (sem RecordStagingFailure).
                                    Log($"Staging ring fence timeout slot={frame.StagingSlot}: {ex.Message}");
                                    output = null;
                                }
                                catch (Exception ex) when (ex is InvalidOperationException or SharpGen.Runtime.SharpGenException)
                                {
                                    RecordStagingFailure($"map_encode_slot_{frame.StagingSlot}_{ex.GetType().Name}");
                                    Log($"Staging ring map/encode ERR slot={frame.StagingSlot}: {ex.GetType().Name}: {ex.Message}");
                                    output = null;
                                }
                                finally
                                {
                                    // The slot is unmapped only when the map returned a real
                                    // pointer, including after a validation or encode failure. An
                                    // unmap failure counts toward disabling the ring.
                                    if (mapped.DataPointer != IntPtr.Zero)
                                    {
                                        try
                                        {
                                            _unmapStaging!(frame.StagingSlot);
                                        }
                                        catch (Exception ex) when (ex is InvalidOperationException or SharpGen.Runtime.SharpGenException)
                                        {
                                            RecordStagingFailure($"unmap_slot_{frame.StagingSlot}_{ex.GetType().Name}");
                                            Log($"Staging ring unmap ERR slot={frame.StagingSlot}: {ex.GetType().Name}");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                throw new InvalidOperationException("Zero-copy pipeline received a non-staging raw frame");
                            }
                            if (probeVisual)
                            {
                                signature = encoder.LastEncodedVisualSignature;
                                _lastVisualProbeTicks = now;
                            }
                            encodedWidth = encoder.EncodedWidth;
                            encodedHeight = encoder.EncodedHeight;
                            convertTicks = encoder.LastConvertTicks;
                            codecTicks = encoder.LastCodecTicks;
                        }
                    }
                    long encodeTicks = Stopwatch.GetTimestamp() - encodeStart;
                    long endToEndTicks = Stopwatch.GetTimestamp() - frame.CaptureTimestampTicks;
                    _metrics.RecordPipeline(frame.AcquireTicks, frame.GpuCopyTicks, frame.MapAndReadbackTicks, convertTicks, codecTicks, encodeTicks, endToEndTicks);

                    if (output != null)
                    {
                        _metrics.RecordEncodedPayload(output.Length);
                        int purged = 0;
                        bool notify = false;
                        lock (_sync)
                        {
                            // Checked again under _sync because a reset or Dispose may have
                            // happened while encoding. A stale output falls through to the
                            // disposal below.
                            if (!_stopping && generation == _generation)
                            {
                                // A visual-refresh keyframe makes every older queued frame
                                // obsolete, so the queue is emptied and the consumer jumps
                                // straight to the keyframe. The count is logged after the lock is
                                // released.
                                if (output.IsKey && frame.VisualRefreshKeyframe && _encoded.Count > 0)
                                {
                                    purged = _encoded.Count;
                                    DisposeEncodedQueueLocked();
                                }
                                else if (_encoded.Count >= MaximumEncodedQueueFrames)
                                {
                                    // Client/network muito atras: embaixo da borda, descartar
                                    // algumas H264 P intermediarias so produziria artefatos e
                                    // obrigaria mais IDRs. Preservamos uma cadeia coerente e
                                    // coalescemos o tempo perdido em um refresh limpo.
                                    int purgedFrames = _encoded.Count;
                                    DisposeEncodedQueueLocked();
                                    Interlocked.Increment(ref _encodedQueueBackpressureEvents);
                                    Interlocked.Add(ref _encodedQueuePurgedFrames, purgedFrames);
                                    // For example, if the queue holds 4 P-frames and a fifth
                                    // P-frame arrives, all five are dropped and a keyframe is
                                    // requested for the next frame. If the new output is a
                                    // keyframe instead, it is queued as the start of a fresh
                                    // chain.
                                    if (!output.IsKey)
                                    {
                                        _pendingForceKeyframe = true;
                                        _pendingVisualRefreshKeyframe |= frame.VisualRefreshKeyframe;
                                        output.Dispose();
                                        output = null;
                                    }
                                }

                                if (output != null)
                                {
                                    _encoded.Enqueue(new EncodedFrame(
                                        output,
                                        frame.CaptureTimestampTicks,
                                        signature,
                                        encodedWidth,
                                        encodedHeight));
                                    Interlocked.Increment(ref _encodedFramesQueued);
                                    Interlocked.Exchange(ref _lastEncodedQueuedTickMs, Environment.TickCount64);
                                    output = null;
                                    notify = true;
                                }
                            }
                        }

                        // Disposes output that was not queued, which happens for stale or stopping
                        // frames. The event is raised after _sync is released, so handlers do not
                        // run while the lock is held.
                        output?.Dispose();
                        output = null;
                        if (notify)
                            EncodedFrameReady?.Invoke();
                        if (purged > 0)
                        {
                            _metrics.RecordEncodedFramesPurgedBeforeVisualIdr(purged);
                            Log($"Async pipeline: purged={purged} encoded frames before visual IDR");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The frame is not retried. The finally block still returns it and frees its
                    // slot.
                    output?.Dispose();
                    Log("Async encode error: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // Always runs, including after a continue. Returning the frame frees its
                    // staging slot, and PulseAll wakes any ResetAndWait waiting for _inFlight to
                    // reach zero.
                    lock (_sync)
                    {
                        ReturnFrame(frame);
                        _inFlight--;
                        Interlocked.Increment(ref _workerFramesCompleted);
                        Interlocked.Exchange(ref _lastWorkerProgressTickMs, Environment.TickCount64);
                        Monitor.PulseAll(_sync);
                    }
                }

                // Runs after the frame is fully returned, and only on paths that do not continue
                // past a stale frame.
                MaybeLogDrops();
            }
        }
    }

    /// <summary>
    /// The caller holds _sync. Regions are copied into the frame's own array, which is grown if
    /// needed, rather than keeping the array returned by Consume. With no regions, the source size
    /// falls back to the frame size unless the accumulator recorded one. Pending keyframe flags
    /// move onto this frame and are cleared.
    /// </summary>
    private void PrepareFrameMetadata(RawFrame frame, int width, int height)
    {
        (var regions, int regionCount, int updateWidth, int updateHeight) =
            _metadata.Consume();
        if (regionCount > 0)
        {
            frame.EnsureRegionCapacity(regionCount);
            regions.AsSpan(0, regionCount).CopyTo(frame.Regions);
            frame.RegionCount = regionCount;
            frame.SourceWidth = updateWidth;
            frame.SourceHeight = updateHeight;
        }
        else
        {
            frame.RegionCount = 0;
            frame.SourceWidth = updateWidth > 0 ? updateWidth : width;
            frame.SourceHeight = updateHeight > 0 ? updateHeight : height;
        }
        frame.ForceKeyframe = _pendingForceKeyframe;
        frame.VisualRefreshKeyframe = _pendingVisualRefreshKeyframe;
        _pendingForceKeyframe = false;
        _pendingVisualRefreshKeyframe = false;
    }

    /// <summary>
    /// Reverses PrepareFrameMetadata for a frame that will not be encoded. Its regions go back to
    /// the accumulator, or a full-quality request is made when it had none. Flags are OR-ed so that
    /// a newer request already pending is kept.
    /// </summary>
    private void RequeueMetadata(RawFrame frame)
    {
        if (frame.RegionCount > 0)
            _metadata.Add(
                frame.Regions,
                frame.RegionCount,
                frame.SourceWidth,
                frame.SourceHeight);
        else
            _metadata.ForceFullQuality(frame.SourceWidth, frame.SourceHeight);

        _pendingForceKeyframe |= frame.ForceKeyframe;
        _pendingVisualRefreshKeyframe |= frame.VisualRefreshKeyframe;
    }

    /// <summary>
    /// Setting StagingSlot to -1 makes a second call a no-op, so the same frame cannot free a slot
    /// that has since been handed to someone else.
    /// </summary>
    private void ReleaseFrameStagingSlot(RawFrame frame)
    {
        if (frame.StagingSlot >= 0 && frame.StagingSlot < _stagingInUse.Length)
            _stagingInUse[frame.StagingSlot] = false;
        frame.StagingSlot = -1;
    }

    /// <summary>
    /// The caller holds _sync. The frame's metadata is reset, and it is pooled only while running
    /// and while the pool holds fewer than three frames.
    /// </summary>
    private void ReturnFrame(RawFrame frame)
    {
        ReleaseFrameStagingSlot(frame);
        frame.RegionCount = 0;
        frame.ForceKeyframe = false;
        frame.VisualRefreshKeyframe = false;
        if (!_stopping && _spares.Count < 3)
            _spares.Push(frame);
    }

    /// <summary>
    /// For example, the third consecutive failure raises the count to 3, flips the flag from 0 to 1
    /// and logs. A fourth failure finds the flag already 1 and does not log again.
    /// </summary>
    private void RecordStagingFailure(string reason)
    {
        Interlocked.Increment(ref _stagingReadbackFailures);
        int consecutive = Interlocked.Increment(ref _consecutiveStagingReadbackFailures);
        if (consecutive >= 3 && Interlocked.Exchange(ref _stagingRingDisabled, 1) == 0)
            Log($"Staging ring disabled for this process after {consecutive} failures: {reason}");
    }

    /// <summary>
    /// Logs the cumulative drop total at most once every five seconds. Because _lastDropLogTicks
    /// starts at 0, the first check with drops logs immediately.
    /// </summary>
    private void MaybeLogDrops()
    {
        long drops = DroppedRawFrames;
        if (drops == 0)
            return;
        long now = Stopwatch.GetTimestamp();
        long last = Interlocked.Read(ref _lastDropLogTicks);
        long interval = 5L * Stopwatch.Frequency;
        if (now - last < interval)
            return;
        Interlocked.Exchange(ref _lastDropLogTicks, now);
        Log($"Async pipeline: rawDropped={drops} (bounded raw queue, H264 frames never dropped)");
    }

    /// <summary>
    /// Repeat calls return early. Bumping the generation makes an in-flight frame discard its
    /// output. Join is skipped on the worker thread itself, for example from an EncodedFrameReady
    /// handler, because a thread cannot wait for itself. Since _stopping is set, the frames
    /// returned here are not pooled.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_stopping)
                return;
            _stopping = true;
            _generation++;
        }
        _wake.Set();
        if (Thread.CurrentThread != _worker)
            _worker.Join(2000);

        lock (_sync)
        {
            if (_pending != null)
            {
                ReturnFrame(_pending);
                _pending = null;
            }
            if (_deferredStaging != null)
            {
                ReturnFrame(_deferredStaging);
                _deferredStaging = null;
            }
            _spares.Clear();
            DisposeEncodedQueueLocked();
        }
        _wake.Dispose();
    }

    /// <summary>
    /// The caller must hold _sync.
    /// </summary>
    private void DisposeEncodedQueueLocked()
    {
        while (_encoded.Count > 0)
            _encoded.Dequeue().Frame.Dispose();
    }

    /// <summary>
    /// A pooled per-frame record. It starts with room for 64 regions and grows on demand.
    /// </summary>
    private sealed class RawFrame
    {
        public (int X, int Y, int Width, int Height)[] Regions = new (int X, int Y, int Width, int Height)[64];
        public int RegionCount;
        public int SourceWidth;
        public int SourceHeight;
        public bool ForceKeyframe;
        public bool VisualRefreshKeyframe;
        public int Width;
        public int Height;
        public int RowPitch;
        public long Pts;
        public long CaptureTimestampTicks;
        public long AcquireTicks;
        public long GpuCopyTicks;
        public long MapAndReadbackTicks;
        /// <summary>
        /// -1 means the frame holds no staging slot.
        /// </summary>
        public int StagingSlot = -1;

        /// <summary>
        /// The capacity grows to the larger of the required count and double the current size. For
        /// example, from 64, a request for 100 gives 128 and a request for 200 gives 200.
        /// </summary>
        public void EnsureRegionCapacity(int required)
        {
            if (Regions.Length >= required)
                return;

            int newCapacity = Math.Max(required, Regions.Length * 2);
            Array.Resize(ref Regions, newCapacity);
        }
    }

    private static void Log(string message) => LogHelper.Write(_logFile, message);
}
