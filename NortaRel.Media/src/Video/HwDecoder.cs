/*
 * Wraps an FFmpeg H.264 decoder through FFmpeg.AutoGen, covering native context setup, an optional
 * D3D11VA device and GPU-texture conversion, fallback switching and telemetry. TryInit builds the
 * codec context, threading and reusable frame and packet in locals, then publishes them to the
 * fields only when everything succeeds. The fallback methods flip atomic flags, release the native
 * resources under _lock, then call TryInit again outside the lock. Counters are updated with
 * Interlocked and gathered into a snapshot. Dispose releases everything once.
 */
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using NortaRel.Core;

namespace NortaRel.Media.Video;

public sealed unsafe partial class HwDecoder : IDisposable
{
    /// <summary>
    /// The codec context owned by this instance; it is assigned only after avcodec_open2 succeeds.
    /// </summary>
    private AVCodecContext* _ctx;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private SwsContext* _swsCtx;
    /// <summary>
    /// This instance's own reference to the D3D11VA device. The codec context holds a separate
    /// reference taken with av_buffer_ref.
    /// </summary>
    private AVBufferRef* _hwDeviceContext;
    private AVFrame* _softwareFrame;
    /// <summary>
    /// Keeping the delegate in a field keeps it reachable for as long as the native context may
    /// call it through get_format.
    /// </summary>
    private AVCodecContext_get_format? _getFormatCallback;
    private D3D11DecodedFrameConverter? _gpuConverter;
    private AVPixelFormat _softwarePixelFormat;
    private int _width;
    private int _height;
    private bool _initialized;
    private bool _hardwareDeviceAvailable;
    private bool _forceSoftware;
    /// <summary>
    /// Flags are stored as ints so they can be used with Volatile and Interlocked operations.
    /// </summary>
    private int _hardwareSurfaceSelected;
    private int _gpuOutputDisabled;
    private int _gpuConversionFailures;
    public int DecoderThreadCount { get; private set; }
    public int DecoderActiveThreadType { get; private set; }
    private readonly byte*[] _srcData   = new byte*[4];
    private readonly int[]   _srcLinesize = new int[4];
    private readonly byte*[] _dstData   = new byte*[4];
    private readonly int[]   _dstLinesize = new int[4];
    /// <summary>
    /// Notified when the decoder is initialized and when it is flushed.
    /// </summary>
    private readonly KeyframeGate _keyframeGate = new();
    private static readonly string _logFile = LogHelper.GetPath("hwdec.log");
    /// <summary>
    /// Guards the release of native resources across TryInit failure, fallback switching, Flush and
    /// Dispose.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set to 1 by the first Dispose call through Interlocked.Exchange; later calls see the 1 and
    /// return.
    /// </summary>
    private int _disposed;
    private long _telemetryInitializations;
    private long _telemetryDecodeAttempts;
    private long _telemetryDecodeSuccesses;
    private long _telemetryAwaitingIdrSkips;
    private long _telemetryConcealedFrames;
    private long _telemetryInputBytes;
    private long _telemetryOutputBytes;
    private long _telemetryGpuFrames;
    private long _telemetryNativeFrames;
    private int _nativeBufferFailures;
    private int _nativeBuffersDisabled;
    private int _sessionVideoFallbackMask;
    private long _telemetryFlushes;
    private int _telemetryLastOutputFrameBytes;

    public bool IsAvailable => _initialized;
    public bool HardwareDeviceAvailable => _hardwareDeviceAvailable;
    public bool UsingHardwareSurfaces =>
        Volatile.Read(ref _hardwareSurfaceSelected) != 0;
    /// <summary>
    /// In safe mode this reports all four fallback components regardless of the stored mask;
    /// otherwise it normalizes the bits set by the session fallback methods.
    /// </summary>
    public SessionVideoFallbackComponents SessionVideoFallbackMask =>
        SafeVideoFeaturePolicy.IsSafeMode
            ? SessionVideoFallbackComponents.EncoderH264 |
              SessionVideoFallbackComponents.Decoder |
              SessionVideoFallbackComponents.Blur |
              SessionVideoFallbackComponents.NativeBuffers
            : SessionVideoFallbackProfile.Normalize(
                Volatile.Read(ref _sessionVideoFallbackMask));
    public bool DecoderFallbackActive =>
        SafeVideoFeaturePolicy.IsSafeMode ||
        SessionVideoFallbackProfile.Includes(
            SessionVideoFallbackMask,
            SessionVideoFallbackComponents.Decoder);
    /// <summary>
    /// Native buffers require all three conditions: the policy allows them, no decoder fallback is
    /// active, and EnterSessionVideoFallback has not disabled them.
    /// </summary>
    public bool NativeBufferOutputEnabled =>
        SafeVideoFeaturePolicy.NativeDecoderBuffersEnabled &&
        !DecoderFallbackActive &&
        Volatile.Read(ref _nativeBuffersDisabled) == 0;
    public bool LastFrameHadDecodeErrors { get; private set; }
    public int LastDecodeErrorFlags { get; private set; }
    public string? LastFailureStage { get; private set; }
    public int LastFailureCode { get; private set; }
    public double LastDecodeMilliseconds { get; private set; }

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    /// <summary>
    /// Returns true at once if already initialized. Any failure after allocation frees what was
    /// created and returns false instead of throwing.
    /// </summary>
    public bool TryInit(string codecName)
    {
        if (_initialized) return true;

        try
        {
            try
            {
                // The FFmpeg native libraries are loaded from the application's base directory.
                ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;
                DynamicallyLoadedBindings.Initialize();
            }
            catch (Exception ex)
            {
                Log("FFmpeg init FAILED: " + ex.Message);
                return false;
            }

            var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
            if (codec == null) { Log("H264 decoder not found"); return false; }

            var ctx = ffmpeg.avcodec_alloc_context3(codec);
            if (ctx == null) return false;

            AVBufferRef* hwDeviceContext = null;
            try
            {
                // H264EncoderProfile.Profile is the constant high444, so this is false and the
                // D3D11VA branch is not taken; the decoder opens in software.
                var isNotHigh444 =
                    !string.Equals(H264EncoderProfile.Profile, "high444",
                        StringComparison.OrdinalIgnoreCase);
                if (!_forceSoftware && isNotHigh444 &&
                    SafeVideoFeaturePolicy.GpuDecodeEnabled)
                {
                    int hwCreateResult = ffmpeg.av_hwdevice_ctx_create(
                        &hwDeviceContext,
                        AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
                        null,
                        null,
                        0);
                    // On success the codec context takes its own reference and the pixel-format
                    // callback. The local reference is released in finally unless it is moved into
                    // _hwDeviceContext below.
                    if (hwCreateResult >= 0 && hwDeviceContext != null)
                    {
                        _getFormatCallback = SelectDecoderPixelFormat;
                        ctx->get_format = _getFormatCallback;
                        ctx->hw_device_ctx = ffmpeg.av_buffer_ref(hwDeviceContext);
                        _hardwareDeviceAvailable = ctx->hw_device_ctx != null;
                    }
                    else
                    {
                        Log($"D3D11VA device unavailable ret={hwCreateResult}; software fallback active");
                    }
                }
                else
                    Log("D3D11VA bypassed by safe video policy; software decoder active");

                // Slice threading keeps decoding within a single frame, and the thread count comes
                // from DecoderThreadingPolicy.
                ctx->thread_type = ffmpeg.FF_THREAD_SLICE;
                ctx->thread_count = DecoderThreadingPolicy.SliceThreadCount(
                    Environment.ProcessorCount);
                if (ffmpeg.avcodec_open2(ctx, codec, null) < 0)
                {
                    Log("avcodec_open2 failed");
                    // After a failed open, the context and the local device reference are freed
                    // here. av_buffer_unref nulls the pointer, so the finally block does not
                    // release it again.
                    ffmpeg.avcodec_free_context(&ctx);
                    if (hwDeviceContext != null)
                        ffmpeg.av_buffer_unref(&hwDeviceContext);
                    return false;
                }

                // These are read back after opening because FFmpeg may settle on a different
                // thread count or type than the one requested.
                DecoderThreadCount = ctx->thread_count;
                DecoderActiveThreadType = ctx->active_thread_type;
                // IDs FF_THREAD_FRAME(1)/FF_THREAD_SLICE(2); 0=sem threading.
                Log($"Decoder threading: threads={DecoderThreadCount} "
                    + $"active_type={DecoderActiveThreadType} (0=nenhum 1=frame 2=slice)");

                // Ownership of the device reference moves to the field, and the local is nulled so
                // the finally block leaves it alone.
                _ctx = ctx;
                _hwDeviceContext = hwDeviceContext;
                hwDeviceContext = null;
                _frame = ffmpeg.av_frame_alloc();
                _softwareFrame = ffmpeg.av_frame_alloc();
                _packet = ffmpeg.av_packet_alloc();
                // If any allocation fails, everything already assigned to fields, including the
                // context, is released.
                if (_frame == null || _softwareFrame == null || _packet == null)
                {
                    Log("TryInit ERR: reusable FFmpeg frame/packet allocation failed");
                    ReleaseNativeResourcesUnsafe();
                    return false;
                }
                _initialized = true;
                Interlocked.Increment(ref _telemetryInitializations);
                _keyframeGate.OnDecoderInitialized();
                Log(_hardwareDeviceAvailable
                    ? "H264 decoder OK (D3D11VA negotiated when supported; software fallback armed)"
                    : "H264 software decoder OK");
                return true;
            }
            finally
            {
                // Covers any early return or exception that happens before ownership moves to the
                // field.
                if (hwDeviceContext != null)
                    ffmpeg.av_buffer_unref(&hwDeviceContext);
            }
        }
        catch (Exception ex)
        {
            Log("TryInit exception: " + ex.Message);
            // Releasing under the lock keeps this cleanup from running at the same time as Flush
            // or Dispose.
            lock (_lock)
                ReleaseNativeResourcesUnsafe();
            return false;
        }
    }

    /// <summary>
    /// On first use, builds the converter lazily from the D3D11VA device and immediate context. For
    /// D3D11VA frames, data[0] holds the texture and data[1] the array slice index. Returns false
    /// when GPU output is disabled, when the frame or device is missing, or when conversion throws
    /// InvalidOperationException or COMException; a throw also discards the converter so the next
    /// call rebuilds it.
    /// </summary>
    private bool TryConvertHardwareFrame(
        AVFrame* frame,
        int width,
        int height,
        out DecodedVideoFrame decoded)
    {
        decoded = default;
        if (Volatile.Read(ref _gpuOutputDisabled) != 0 ||
            frame == null ||
            frame->data[0] == null ||
            _hwDeviceContext == null)
            return false;

        try
        {
            if (_gpuConverter == null)
            {
                var deviceContext =
                    (AVHWDeviceContext*)_hwDeviceContext->data;
                var d3dContext = deviceContext == null
                    ? null
                    : (AVD3D11VADeviceContext*)deviceContext->hwctx;
                if (d3dContext == null ||
                    d3dContext->device == null ||
                    d3dContext->device_context == null)
                    return false;

                _gpuConverter = new D3D11DecodedFrameConverter(
                    (nint)d3dContext->device,
                    (nint)d3dContext->device_context);
                Log("D3D11VA shared-texture presentation path initialized");
            }

            uint textureIndex = (uint)(nuint)frame->data[1];
            return _gpuConverter.TryConvert(
                (nint)frame->data[0],
                textureIndex,
                width,
                height,
                out decoded);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or COMException)
        {
            Log("D3D11VA shared conversion fallback: " + ex.GetType().Name);
            _gpuConverter?.Dispose();
            _gpuConverter = null;
            return false;
        }
    }

    /// <summary>
    /// Sets the disable flag first, so TryConvertHardwareFrame stops using the converter before it
    /// is disposed, and resets the failure counter.
    /// </summary>
    public void DisableGpuOutput()
    {
        lock (_lock)
        {
            Volatile.Write(ref _gpuOutputDisabled, 1);
            Interlocked.Exchange(ref _gpuConversionFailures, 0);
            _gpuConverter?.Dispose();
            _gpuConverter = null;
            Log("D3D11 shared output disabled; hardware frames transfer to CPU fallback");
        }
    }

    /// <summary>
    /// If the requested components do not include Decoder, nothing changes and the current
    /// availability is returned. Otherwise the decoder bit is set, native buffers and GPU output
    /// are turned off, and the decoder is rebuilt in software.
    /// </summary>
    public bool EnterSessionVideoFallback(
        SessionVideoFallbackComponents components,
        string reason)
    {
        components = SessionVideoFallbackProfile.Normalize((int)components);
        if (!SessionVideoFallbackProfile.Includes(
                components,
                SessionVideoFallbackComponents.Decoder))
            return IsAvailable;

        Interlocked.Or(
            ref _sessionVideoFallbackMask,
            (int)SessionVideoFallbackComponents.Decoder);
        Volatile.Write(ref _nativeBuffersDisabled, 1);
        DisableGpuOutput();
        bool restarted = RestartInSoftware(reason);
        Log(
            $"Decoder session fallback component=decoder reason={reason} "
            + $"native_buffers=0 success={(restarted ? 1 : 0)}");
        return restarted;
    }

    /// <summary>
    /// Requests all four components, but only the Decoder part is acted on by this class.
    /// </summary>
    public bool EnterSafeVideoMode(string reason) =>
        EnterSessionVideoFallback(
            SessionVideoFallbackComponents.EncoderH264 |
            SessionVideoFallbackComponents.Decoder |
            SessionVideoFallbackComponents.Blur |
            SessionVideoFallbackComponents.NativeBuffers,
            reason);

    /// <summary>
    /// Mirrors EnterSessionVideoFallback. It clears the decoder bit, re-enables native buffers and
    /// GPU output, drops the forced-software flag, and re-initializes so TryInit may consider
    /// D3D11VA again.
    /// </summary>
    public bool LeaveSessionVideoFallback(
        SessionVideoFallbackComponents components,
        string reason)
    {
        components = SessionVideoFallbackProfile.Normalize((int)components);
        if (!SessionVideoFallbackProfile.Includes(
                components,
                SessionVideoFallbackComponents.Decoder))
            return IsAvailable;

        Interlocked.And(
            ref _sessionVideoFallbackMask,
            unchecked((int)~SessionVideoFallbackComponents.Decoder));
        Volatile.Write(ref _nativeBuffersDisabled, 0);
        lock (_lock)
        {
            _forceSoftware = false;
            Volatile.Write(ref _gpuOutputDisabled, 0);
            ReleaseNativeResourcesUnsafe();
        }

        bool restarted = TryInit("h264");
        Log(
            $"Decoder session fallback left component=decoder reason={reason} "
            + $"success={(restarted ? 1 : 0)}");
        return restarted;
    }

    /// <summary>
    /// _forceSoftware is set before release so that the following TryInit skips the D3D11VA branch.
    /// TryInit runs outside the lock.
    /// </summary>
    public bool RestartInSoftware(string reason)
    {
        lock (_lock)
        {
            _forceSoftware = true;
            ReleaseNativeResourcesUnsafe();
        }

        bool restarted = TryInit("h264");
        Log($"Decoder software restart reason={reason} success={(restarted ? 1 : 0)}");
        return restarted;
    }

    public HwDecoderTelemetrySnapshot GetTelemetrySnapshot()
    {
        long decodeAttempts = Interlocked.Read(ref _telemetryDecodeAttempts);
        long successes = Interlocked.Read(ref _telemetryDecodeSuccesses);
        long awaitingIdrSkips = Interlocked.Read(
            ref _telemetryAwaitingIdrSkips);
        // Failures are derived rather than counted. Example: 100 attempts, 90 successes and 4
        // IDR-wait skips give 6. The counters are read one at a time, so the floor at 0 keeps a
        // racing read from going negative.
        long decodeFailures = Math.Max(
            0,
            decodeAttempts - successes - awaitingIdrSkips);

        return new HwDecoderTelemetrySnapshot(
            Volatile.Read(ref _initialized),
            Volatile.Read(ref _disposed) != 0,
            Volatile.Read(ref _width),
            Volatile.Read(ref _height),
            Volatile.Read(ref _telemetryLastOutputFrameBytes),
            Interlocked.Read(ref _telemetryInitializations),
            decodeAttempts,
            successes,
            decodeFailures,
            awaitingIdrSkips,
            Interlocked.Read(ref _telemetryConcealedFrames),
            Interlocked.Read(ref _telemetryFlushes),
            Interlocked.Read(ref _telemetryInputBytes),
            Interlocked.Read(ref _telemetryOutputBytes),
            _hardwareDeviceAvailable,
            UsingHardwareSurfaces,
            Interlocked.Read(ref _telemetryGpuFrames),
            Interlocked.Read(ref _telemetryNativeFrames),
            DecoderThreadCount,
            DecoderActiveThreadType);
    }

    /// <summary>
    /// Does nothing if the decoder is not initialized or already disposed. Otherwise it clears
    /// FFmpeg's buffered state and tells the keyframe gate.
    /// </summary>
    public void Flush()
    {
        lock (_lock)
        {
            if (!_initialized || _disposed != 0 || _ctx == null) return;
            ffmpeg.avcodec_flush_buffers(_ctx);
            Interlocked.Increment(ref _telemetryFlushes);
            _keyframeGate.OnFlushed();
            Log("Flush: avcodec_flush_buffers (watchdog) - estado do decoder resetado");
        }
    }

    /// <summary>
    /// Four bytes per pixel, rounded up to a multiple of 32. Example: width 1366 gives 5464, which
    /// rounds up to 5472.
    /// </summary>
    private static int AlignedStride(int width) => (width * 4 + 31) & ~31;

    /// <summary>
    /// Hex of up to the first 8 bytes; a zero length gives an empty string.
    /// </summary>
    private static string DescribeHead(byte[] data, int offset, int length)
    {
        int n = Math.Min(8, length);
        var sb = new StringBuilder(n * 2);
        for (int i = 0; i < n; i++)
            sb.Append(data[offset + i].ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // Varre os NALs Annex B: tipo@offset e marca (F!) quando o bit
    // mais alto do cabeçalho do NAL (forbidden_zero_bit) está setado.
    private static string DescribeNals(byte[] data, int offset, int length)
    {
        // Lists at most 8 NALs, with offsets relative to offset, for example "7@4 8@12 5@20". It
        // returns "none" when no start code is followed by a header byte.
        var sb = new StringBuilder();
        int count = 0;
        int i = offset, end = offset + length;
        while (i + 3 < end && count < 8)
        {
            if (data[i] == 0 && data[i + 1] == 0)
            {
                int nalStart;
                if (data[i + 2] == 1) nalStart = i + 3;
                else if (data[i + 2] == 0 && i + 4 < end && data[i + 3] == 1) nalStart = i + 4;
                else { i++; continue; }
                if (nalStart >= end) break;
                byte h = data[nalStart];
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(h & 0x1F).Append('@').Append(nalStart - offset);
                if ((h & 0x80) != 0) sb.Append("(F!)");
                count++;
                // Scanning resumes just past the header byte, so that byte is never mistaken for
                // the start of another start code.
                i = nalStart + 1;
            }
            else i++;
        }
        return count == 0 ? "none" : sb.ToString();
    }

    public void Dispose()
    {
        // Only the first call gets past the exchange, so native resources are released once even
        // if Dispose is called concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        lock (_lock)
        {
            ReleaseNativeResourcesUnsafe();
        }
    }
}
