namespace NortaRel.Media.Video;

/// <summary>
/// Atomic point-in-time snapshot of <see cref="FFmpegHardwareVideoDecoder"/> diagnostic
/// counters. All values are copies of the underlying state; taking a snapshot does not
/// affect the pipeline.
/// </summary>
/// <param name="Initialized">Whether <see cref="IFrameDecoder.Initialize"/> has completed successfully.</param>
/// <param name="Disposed">Whether <see cref="IFrameDecoder.Dispose"/> has been called.</param>
/// <param name="Width">Current decoded frame width in pixels, or 0 if not initialised.</param>
/// <param name="Height">Current decoded frame height in pixels, or 0 if not initialised.</param>
/// <param name="OutputFrameBytes">Size of one decoded RGBA frame in bytes (<c>Width * Height * 4</c>).</param>
/// <param name="Initializations">Total number of successful <see cref="IFrameDecoder.Initialize"/> calls.</param>
/// <param name="DecodeAttempts">Total calls to <see cref="IFrameDecoder.TryDecode"/> while initialised and not disposed.</param>
/// <param name="DecodeSuccesses">Total frames successfully decoded and emitted.</param>
/// <param name="DecodeFailures">Total decode or conversion failures (excludes IDR skips and concealment holds).</param>
/// <param name="AwaitingIdrSkips">Total frames skipped while waiting for the first keyframe after init or flush.</param>
/// <param name="ConcealedFrames">Total frames emitted via the last-good-frame concealment path after an error.</param>
/// <param name="Flushes">Total successful <see cref="IFrameDecoder.Flush"/> calls.</param>
/// <param name="InputBytesTotal">Cumulative H.264 byte-stream bytes accepted by <see cref="IFrameDecoder.TryDecode"/>.</param>
/// <param name="OutputBytesTotal">Cumulative RGBA frame bytes emitted by successful decodes.</param>
/// <param name="HardwareDeviceAvailable">Whether a hardware d3d11va device context is attached.</param>
/// <param name="UsingHardwareSurfaces">Whether decoded frames are currently delivered as GPU <c>ID3D11Texture2D</c> surfaces.</param>
/// <param name="GpuFrames">Total frames delivered via the hardware GPU zero-copy route.</param>
/// <param name="NativeFrames">Total frames delivered via the CPU <c>sws_scale</c>/RGBA route.</param>
public readonly record struct HwDecoderTelemetrySnapshot(
    bool Initialized,
    bool Disposed,
    int Width,
    int Height,
    int OutputFrameBytes,
    long Initializations,
    long DecodeAttempts,
    long DecodeSuccesses,
    long DecodeFailures,
    long AwaitingIdrSkips,
    long ConcealedFrames,
    long Flushes,
    long InputBytesTotal,
    long OutputBytesTotal,
    bool HardwareDeviceAvailable,
    bool UsingHardwareSurfaces,
    long GpuFrames,
    long NativeFrames,
    int DecoderThreadCount = 0,
    int DecoderActiveThreadType = 0);
