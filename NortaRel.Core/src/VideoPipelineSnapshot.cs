/*
 * Holds one immutable snapshot of video capture and encode counters for a measurement window, and
 * derives rates and capacities from its stored averages and window length.
 */
namespace NortaRel.Core;

public readonly record struct VideoPipelineSnapshot(
    long DirtyFrames,
    long VisualChangeFrames,
    long SourcePresentations,
    double AverageDirtyRects,
    double AverageDirtyAreaPixels,
    double AverageDirtyPercent,
    long MoveFrames,
    double AverageMoveRects,
    long PipelineFrames,
    long EncodedFrames,
    long EncodedBytes,
    double WindowSeconds,
    long AcquireTimeouts,
    long UnchangedFramesSkipped,
    long DxgiAcquiredFrames,
    long MetadataEmptyFrames,
    long MetadataReadFailures,
    long PresentationWithoutMetadataFrames,
    long FpsGateDrops,
    long AsyncRawReplacements,
    long EncodedFramesPurgedBeforeVisualIdr,
    long RoiEncodedFrames,
    long FullFrameEncodedFrames,
    long StaticHeartbeatFrames,
    double AverageAcquireMs,
    double AverageCopyMs,
    double AverageMapMs,
    double AverageConvertMs,
    double AverageCodecMs,
    double AverageEncodeMs,
    double AverageTotalMs)
{
    /// <summary>
    /// Acquire wait is taken out of the total, and the result is clamped at zero so it is never
    /// negative.
    /// </summary>
    public double AverageProcessingMs => Math.Max(0d, AverageTotalMs - AverageAcquireMs);
    /// <summary>
    /// Turns per-frame milliseconds into frames per second, so 25 ms gives 40 fps; the result is
    /// zero when there is no timing.
    /// </summary>
    public double EffectiveCapacityFps => AverageTotalMs > 0d ? 1000d / AverageTotalMs : 0d;
    public double ProcessingCapacityFps => AverageProcessingMs > 0d ? 1000d / AverageProcessingMs : 0d;
    public double AverageWorkerServiceMs => Math.Max(0d, AverageMapMs + AverageConvertMs + AverageCodecMs);
    public double WorkerCapacityFps => AverageWorkerServiceMs > 0d ? 1000d / AverageWorkerServiceMs : 0d;
    /// <summary>
    /// The window is floored at 1 ms so a zero window never divides by zero; 30 changes over 2 s
    /// gives 15 fps.
    /// </summary>
    public double VisualChangeFps => VisualChangeFrames / Math.Max(0.001d, WindowSeconds);
    public double SourceChangeFps => SourcePresentations / Math.Max(0.001d, WindowSeconds);
    public double EncodedFps => EncodedFrames / Math.Max(0.001d, WindowSeconds);
    /// <summary>
    /// Bytes times eight gives bits per second.
    /// </summary>
    public double OutputBitrateBps => EncodedBytes * 8d / Math.Max(0.001d, WindowSeconds);
}
