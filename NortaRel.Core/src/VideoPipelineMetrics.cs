/*
 * Collects frame counters and stage timings for a capture-and-encode pipeline, using Interlocked
 * operations so any thread can record without a lock. The Record methods only add to running
 * totals. TakeAndReset swaps each total back to zero and turns the window's sums into averages and
 * ratios in a VideoPipelineSnapshot. Each counter is exchanged on its own, so a record call
 * running at the same time as TakeAndReset can land partly in one window and partly in the next.
 * Timings are taken as Stopwatch ticks, because they are converted with Stopwatch.Frequency.
 */
using System.Diagnostics;

namespace NortaRel.Core;

public sealed class VideoPipelineMetrics
{
    /// <summary>
    /// Each field is a running total since the last TakeAndReset and is only changed through
    /// Interlocked, so 64-bit updates from different threads stay atomic.
    /// </summary>
    private long _dirtyFrames;
    private long _visualChangeFrames;
    private long _sourcePresentations;
    private long _dirtyRectsTotal;
    private long _dirtyAreaTotal;
    private long _moveFrames;
    private long _moveRectsTotal;
    private long _pipelineFrames;
    private long _acquireTicks;
    private long _copyTicks;
    private long _mapTicks;
    private long _convertTicks;
    private long _codecTicks;
    private long _encodeTicks;
    private long _totalTicks;
    private long _acquireTimeouts;
    private long _unchangedFramesSkipped;
    private long _encodedFrames;
    private long _encodedBytes;
    private long _dxgiAcquiredFrames;
    private long _metadataEmptyFrames;
    private long _metadataReadFailures;
    private long _presentationWithoutMetadataFrames;
    private long _fpsGateDrops;
    private long _asyncRawReplacements;
    private long _encodedFramesPurgedBeforeVisualIdr;
    private long _roiEncodedFrames;
    private long _fullFrameEncodedFrames;
    private long _staticHeartbeatFrames;

    /// <summary>
    /// A frame counts as dirty or moved only when it carries at least one rect of that kind. That
    /// keeps the per-frame averages in TakeAndReset divided by frames that really had rects.
    /// dirtyArea is summed as given.
    /// </summary>
    public void RecordMetadata(int dirtyCount, long dirtyArea, int moveCount)
    {
        if (dirtyCount > 0)
        {
            Interlocked.Increment(ref _dirtyFrames);
            Interlocked.Add(ref _dirtyRectsTotal, dirtyCount);
            Interlocked.Add(ref _dirtyAreaTotal, dirtyArea);
        }
        if (moveCount > 0)
        {
            Interlocked.Increment(ref _moveFrames);
            Interlocked.Add(ref _moveRectsTotal, moveCount);
        }
    }

    /// <summary>
    /// Counts one visual change and adds how many source presentations it stands for. The amount is
    /// clamped to at least 1, so a value of 0 or a negative one still adds a single presentation.
    /// </summary>
    public void RecordVisualChange(int accumulatedFrames = 1)
    {
        Interlocked.Increment(ref _visualChangeFrames);
        Interlocked.Add(ref _sourcePresentations, Math.Max(1, accumulatedFrames));
    }
    public void RecordAcquireTimeout() => Interlocked.Increment(ref _acquireTimeouts);
    public void RecordUnchangedFrameSkipped() => Interlocked.Increment(ref _unchangedFramesSkipped);
    public void RecordDxgiAcquired() => Interlocked.Increment(ref _dxgiAcquiredFrames);
    public void RecordMetadataEmpty() => Interlocked.Increment(ref _metadataEmptyFrames);
    public void RecordMetadataReadFailure() => Interlocked.Increment(ref _metadataReadFailures);
    public void RecordPresentationWithoutMetadata() => Interlocked.Increment(ref _presentationWithoutMetadataFrames);
    public void RecordFpsGateDrop() => Interlocked.Increment(ref _fpsGateDrops);
    public void RecordAsyncRawReplacement() => Interlocked.Increment(ref _asyncRawReplacements);
    /// <summary>
    /// Zero or negative counts are ignored, so this total can only grow until the next reset.
    /// </summary>
    public void RecordEncodedFramesPurgedBeforeVisualIdr(int count)
    {
        if (count > 0)
            Interlocked.Add(ref _encodedFramesPurgedBeforeVisualIdr, count);
    }
    /// <summary>
    /// Each call adds to exactly one of the two mode counters, so ROI plus full-frame equals the
    /// number of calls.
    /// </summary>
    public void RecordEncodedMode(bool roi)
    {
        if (roi) Interlocked.Increment(ref _roiEncodedFrames);
        else Interlocked.Increment(ref _fullFrameEncodedFrames);
    }
    public void RecordStaticHeartbeat() => Interlocked.Increment(ref _staticHeartbeatFrames);

    /// <summary>
    /// Payloads of zero or fewer bytes are not counted as encoded frames, which keeps frame count
    /// and byte total in step.
    /// </summary>
    public void RecordEncodedPayload(int payloadBytes)
    {
        if (payloadBytes <= 0) return;
        Interlocked.Increment(ref _encodedFrames);
        Interlocked.Add(ref _encodedBytes, payloadBytes);
    }

    /// <summary>
    /// One call counts as one pipeline frame, and that frame count is the divisor for every
    /// per-stage average in TakeAndReset.
    /// </summary>
    public void RecordPipeline(long acquireTicks, long copyTicks, long mapTicks, long convertTicks, long codecTicks, long encodeTicks, long totalTicks)
    {
        Interlocked.Increment(ref _pipelineFrames);
        Interlocked.Add(ref _acquireTicks, acquireTicks);
        Interlocked.Add(ref _copyTicks, copyTicks);
        Interlocked.Add(ref _mapTicks, mapTicks);
        Interlocked.Add(ref _convertTicks, convertTicks);
        Interlocked.Add(ref _codecTicks, codecTicks);
        Interlocked.Add(ref _encodeTicks, encodeTicks);
        Interlocked.Add(ref _totalTicks, totalTicks);
    }

    /// <summary>
    /// width and height are only used to express the average dirty area as a percentage of the
    /// screen. windowSeconds is passed through after a lower clamp.
    /// </summary>
    public VideoPipelineSnapshot TakeAndReset(int width, int height, double windowSeconds = 3.0)
    {
        var dirty = Interlocked.Exchange(ref _dirtyFrames, 0);
        var visualChanges = Interlocked.Exchange(ref _visualChangeFrames, 0);
        var sourcePresentations = Interlocked.Exchange(ref _sourcePresentations, 0);
        var rects = Interlocked.Exchange(ref _dirtyRectsTotal, 0);
        var area = Interlocked.Exchange(ref _dirtyAreaTotal, 0);
        var moveFrames = Interlocked.Exchange(ref _moveFrames, 0);
        var moveRects = Interlocked.Exchange(ref _moveRectsTotal, 0);
        var pipeline = Interlocked.Exchange(ref _pipelineFrames, 0);
        var acquire = Interlocked.Exchange(ref _acquireTicks, 0);
        var copy = Interlocked.Exchange(ref _copyTicks, 0);
        var map = Interlocked.Exchange(ref _mapTicks, 0);
        var convert = Interlocked.Exchange(ref _convertTicks, 0);
        var codec = Interlocked.Exchange(ref _codecTicks, 0);
        var encode = Interlocked.Exchange(ref _encodeTicks, 0);
        var total = Interlocked.Exchange(ref _totalTicks, 0);
        var acquireTimeouts = Interlocked.Exchange(ref _acquireTimeouts, 0);
        var unchanged = Interlocked.Exchange(ref _unchangedFramesSkipped, 0);
        var encodedFrames = Interlocked.Exchange(ref _encodedFrames, 0);
        var encodedBytes = Interlocked.Exchange(ref _encodedBytes, 0);
        var dxgiAcquired = Interlocked.Exchange(ref _dxgiAcquiredFrames, 0);
        var metadataEmpty = Interlocked.Exchange(ref _metadataEmptyFrames, 0);
        var metadataFailed = Interlocked.Exchange(ref _metadataReadFailures, 0);
        var presentationWithoutMetadata = Interlocked.Exchange(ref _presentationWithoutMetadataFrames, 0);
        var fpsGateDrops = Interlocked.Exchange(ref _fpsGateDrops, 0);
        var asyncRawReplacements = Interlocked.Exchange(ref _asyncRawReplacements, 0);
        var purgedBeforeVisualIdr = Interlocked.Exchange(ref _encodedFramesPurgedBeforeVisualIdr, 0);
        var roiFrames = Interlocked.Exchange(ref _roiEncodedFrames, 0);
        var fullFrames = Interlocked.Exchange(ref _fullFrameEncodedFrames, 0);
        var heartbeats = Interlocked.Exchange(ref _staticHeartbeatFrames, 0);
        // Casting to long before multiplying keeps large resolutions from overflowing int. A
        // negative product becomes 0, so dirtyRatio falls back to 0.
        var screenArea = Math.Max(0, (long)width * height);
        var avgDirtyArea = dirty > 0 ? area / (double)dirty : 0;
        // The result is a percentage, not a fraction. For example, 1920x1080 is 2,073,600 pixels,
        // and an average dirty area of 207,360 gives 10.
        var dirtyRatio = screenArea > 0 ? avgDirtyArea * 100 / screenArea : 0;
        var moveRectsPerFrame = moveFrames > 0 ? moveRects / (double)moveFrames : 0;
        // tickMs converts ticks to milliseconds, and n holds the frame count as a double so the
        // divisions are floating point. With a 10,000,000 Hz Stopwatch, 2,500,000 acquire ticks
        // over 100 frames averages 0.25 ms.
        double tickMs = 1000.0 / Stopwatch.Frequency, n = pipeline;
        // Arguments are positional, so their order must match the snapshot constructor exactly.
        // The window is clamped to at least 0.001 seconds, so it is never zero or negative. Each
        // average becomes 0 when its divisor count is zero.
        return new VideoPipelineSnapshot(dirty, visualChanges, sourcePresentations, dirty > 0 ? rects / (double)dirty : 0,
            avgDirtyArea, dirtyRatio, moveFrames, moveRectsPerFrame, pipeline, encodedFrames, encodedBytes,
            Math.Max(0.001, windowSeconds), acquireTimeouts, unchanged, dxgiAcquired, metadataEmpty, metadataFailed,
            presentationWithoutMetadata, fpsGateDrops, asyncRawReplacements,
            purgedBeforeVisualIdr, roiFrames, fullFrames, heartbeats,
            n > 0 ? acquire / n * tickMs : 0, n > 0 ? copy / n * tickMs : 0, n > 0 ? map / n * tickMs : 0,
            n > 0 ? convert / n * tickMs : 0, n > 0 ? codec / n * tickMs : 0, n > 0 ? encode / n * tickMs : 0, n > 0 ? total / n * tickMs : 0);
    }
}
