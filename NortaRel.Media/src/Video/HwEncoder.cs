/*
 * Wraps FFmpeg's libx264rgb encoder so that a caller's mapped BGRA/BGR0 surface becomes one H.264
 * packet per frame without copying the pixels first. TryInit loads FFmpeg once per process, opens
 * the codec on a fixed canvas and rejects any layout that is not a direct copy. EncodeMappedRaw
 * then borrows the caller's buffer through a reference-counted wrapper, sends it, and copies the
 * single emitted packet into a pooled array. Keyframe requests from ForceKeyframe are flags that
 * the next encode reads. A visual refresh raises the bitrate and VBV budget, and
 * RestoreNormalVbvAfterVisualRefresh lowers them once the IDR is out. SetRateControl recomputes
 * the nominal budget while keeping whichever temporary budget is armed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;

using NortaRel.Core;

namespace NortaRel.Media.Video;

public sealed class HwEncoder : IDisposable
{
    /// <summary>
    /// Static, so every encoder instance in the process writes to the same log file.
    /// </summary>
    private static readonly string _logFile = NortaRel.Core.LogHelper.GetPath("hwenc.log");
    /// <summary>
    /// The codec context, the reusable input frame and the reusable output packet are created
    /// together in TryInit and freed together in Cleanup; between encodes the frame holds no
    /// reference to caller memory.
    /// </summary>
    private unsafe AVCodecContext* _ctx;
    private unsafe AVFrame* _rgbFrame;
    private unsafe AVPacket* _pkt;
    private int _width, _height;
    private int _srcWidth, _srcHeight;
    private int _contentWidth, _contentHeight, _contentOffsetX, _contentOffsetY;
    private AVPixelFormat _srcPixFmt;
    private VideoScalerMode _scalerMode;
    private bool _initialized;
    private bool _extraPacketWarned;
    /// <summary>
    /// Counts emitted packets, not submitted frames: while it is zero the next encode is treated as
    /// the first frame and forced to an IDR, so a send that yields no packet keeps that forcing in
    /// place.
    /// </summary>
    private long _frameCount;
    /// <summary>
    /// Set by ForceKeyframe, possibly from another thread, hence the Volatile reads and writes; it
    /// is cleared only when a requested frame actually comes out as a keyframe.
    /// </summary>
    private bool _forceKeyframePending;
    private int _threadCount = H264EncoderProfile.DefaultThreadCount;
    /// <summary>
    /// The link target in bits per second; _nominalRateControlBps is the derived bitrate the
    /// encoder uses between visual refreshes.
    /// </summary>
    private int _networkTargetBps = H264EncoderProfile.DefaultBitrateBps;
    private int _nominalRateControlBps;
    private int _nominalFps = H264EncoderProfile.DefaultNominalFps;
    /// <summary>
    /// A pending visual-refresh request, separate from the armed flag below, which records that the
    /// context currently carries the raised refresh budget; startup refinement is a variant of that
    /// armed state.
    /// </summary>
    private bool _visualRefreshKeyframePending;
    private bool _visualRefreshBudgetArmed;
    private bool _startupRefinementBudgetArmed;
    /// <summary>
    /// Holds QPs taken from packet side data; it is reset on init, on cleanup and whenever the
    /// network target changes.
    /// </summary>
    private readonly H264QpWindow _qpWindow = new();
    private readonly RoiAccumulator _roiAcc = new();
    private readonly MacroblockRegionMap _encodedRoiMap = new(256);

    /// <summary>
    /// Volatile because SetCompactTcpIdr may run on another thread; it selects the smaller of the
    /// two visual-refresh VBV sizes when a refresh budget is armed or at init.
    /// </summary>
    private volatile bool _compactTcpIdr = true;

    /// <summary>
    /// Becomes true only after a successful load, so a failed load leaves it false and the next
    /// TryInit tries again.
    /// </summary>
    private static bool _ffmpegLoaded;
    private int _disposed; // 0=alive, 1=disposed, atomic

    /// <summary>
    /// Kept in static fields so the managed delegate stays reachable for as long as native code may
    /// call the function pointer made from it; the second field is the form av_buffer_create takes.
    /// </summary>
    private static unsafe readonly av_buffer_create_free ExternalMappedFrameReleaseDelegate =
        OnExternalMappedFrameReleased;

    private static readonly av_buffer_create_free_func ExternalMappedFrameRelease =
        ExternalMappedFrameReleaseDelegate;

    /// <summary>
    /// Runs when the wrapper buffer's last reference is dropped, at the latest by av_frame_unref in
    /// EncodeMappedRaw's finally block; it frees nothing.
    /// </summary>
    private static unsafe void OnExternalMappedFrameReleased(void* opaque, byte* data)
    {
        // The mapped surface remains owned by the capture side. The caller
        // must keep it mapped until avcodec_send_frame returns.
    }

    /// <summary>
    /// True only between a successful TryInit and the next Cleanup.
    /// </summary>
    public bool IsAvailable => _initialized;
    public string ActiveCodec => _initialized ? "libx264rgb" : "none";
    public int ThreadCount => _threadCount;

    // Source-texture geometry and the fixed-canvas geometry are different
    // contracts. _width/_height are always the advertised H.264 encode canvas.
    public int SourceWidth => _srcWidth;
    public int SourceHeight => _srcHeight;
    public int EncodedWidth => _width;
    public int EncodedHeight => _height;
    public int ContentWidth => _contentWidth;
    public int ContentHeight => _contentHeight;
    public int ContentOffsetX => _contentOffsetX;
    public int ContentOffsetY => _contentOffsetY;
    /// <summary>
    /// Constant, because DirectCopy is the only mode TryInit accepts.
    /// </summary>
    public VideoScalerMode ScalerMode => VideoScalerMode.DirectCopy;
    public string ScalerName => "zero-copy";
    public long LastConvertTicks { get; private set; }
    public long LastCodecTicks { get; private set; }
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks per second,
    /// 25,000 ticks gives 2.5 ms.
    /// </summary>
    public double LastConvertMilliseconds => LastConvertTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    public double LastCodecMilliseconds => LastCodecTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    public VisualFrameSignature? LastEncodedVisualSignature { get; private set; }
    /// <summary>
    /// Each property takes its own snapshot, so reading both may mix two different window states.
    /// </summary>
    public double AverageEncodedQp => _qpWindow.Snapshot().AverageQp;
    public int EncodedQpSamples => _qpWindow.Snapshot().Samples;

    private static void Log(string msg)
    {
        NortaRel.Core.LogHelper.Write(_logFile, msg);
    }

    /// <summary>
    /// Returns true at once if already initialized. Otherwise all native objects are built in
    /// locals and assigned to fields only after every step has succeeded, so a false return leaves
    /// the instance uninitialized. width and height are the native source size, not the encode
    /// canvas.
    /// </summary>
    public unsafe bool TryInit(
        int width,
        int height,
        AVPixelFormat srcPixFmt = AVPixelFormat.AV_PIX_FMT_BGRA,
        int threadCount = H264EncoderProfile.DefaultThreadCount,
        VideoScalerMode? scalerMode = null,
        int nominalFps = H264EncoderProfile.DefaultNominalFps)
    {
        if (_initialized) return true;

        // Out-of-range counts are clamped; for example, 0 becomes 1.
        _threadCount = Math.Clamp(threadCount, 1, H264EncoderProfile.MaximumThreadCount);
        _nominalFps = nominalFps > 0 ? nominalFps : H264EncoderProfile.DefaultNominalFps;
        int nativeWidth = width;
        int nativeHeight = height;

        // Native geometry is mapped onto a fixed encode canvas.
        var layout = FixedVideoCanvas.Calculate(nativeWidth, nativeHeight);
        int encWidth = layout.CanvasWidth;
        int encHeight = layout.CanvasHeight;
        int contentWidth = layout.ContentWidth;
        int contentHeight = layout.ContentHeight;
        int contentOffsetX = layout.OffsetX;
        int contentOffsetY = layout.OffsetY;

        Log($"TryInit native={nativeWidth}x{nativeHeight} " +
            $"stream={encWidth}x{encHeight} " +
            $"content={contentWidth}x{contentHeight}+{contentOffsetX}+{contentOffsetY} " +
            $"pixFmt={srcPixFmt}");

        try
        {
            if (!_ffmpegLoaded)
            {
                try
                {
                    // The native FFmpeg libraries are looked for in the application's base
                    // directory.
                    ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;
                    DynamicallyLoadedBindings.Initialize();
                    _ffmpegLoaded = true;
                    Log("FFmpeg loaded");
                }
                catch (Exception ex)
                {
                    Log("FFmpeg init FAILED: " + ex.Message);
                    return false;
                }
            }

            const string targetCodec = "libx264rgb";

            AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(targetCodec);
            if (codec == null)
            {
                Log($"{targetCodec} not found - no codec fallback is permitted");
                return false;
            }

            AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(codec);
            if (ctx == null)
            {
                Log("alloc_context3 null");
                return false;
            }

            // A 1/1000 time base means the pts passed to EncodeMappedRaw is in milliseconds.
            ctx->width        = encWidth;
            ctx->height       = encHeight;
            // BGR0 ignores the fourth byte, which is why BGRA sources can be fed without
            // conversion.
            ctx->pix_fmt      = AVPixelFormat.AV_PIX_FMT_BGR0;
            ctx->time_base    = ffmpeg.av_make_q(1, 1000);
            ctx->framerate    = ffmpeg.av_make_q(_nominalFps, 1);
            ctx->gop_size     = H264EncoderProfile.GopSize;
            // Each init starts from the default target; only SetRateControl changes it afterwards.
            _networkTargetBps = H264EncoderProfile.DefaultBitrateBps;
            int rateControlFps = _nominalFps;
            _nominalRateControlBps = H264EncoderProfile.EncoderRateControlBitrateBps(
                _networkTargetBps, rateControlFps);
            // The context opens with the visual-refresh budget, matching the armed flag set below
            // for the first IDR; setting rc_max_rate equal to bit_rate caps the peak at the same
            // rate.
            ctx->bit_rate     = H264EncoderProfile.VisualRefreshRateControlBitrateBps(
                _networkTargetBps);
            ctx->rc_max_rate  = ctx->bit_rate;
            ctx->rc_buffer_size = _compactTcpIdr
                ? H264EncoderProfile.TcpCompactVisualRefreshVbvBufferBits(_networkTargetBps)
                : H264EncoderProfile.VisualRefreshVbvBufferBits(_networkTargetBps);
            ctx->refs         = H264EncoderProfile.Refs;
            ctx->max_b_frames = H264EncoderProfile.MaxBFrames;
            // Full range with an RGB colorspace, since libx264rgb encodes RGB planes directly
            // rather than YUV.
            ctx->color_range  = AVColorRange.AVCOL_RANGE_JPEG;
            ctx->color_primaries = AVColorPrimaries.AVCOL_PRI_BT709;
            ctx->color_trc    = AVColorTransferCharacteristic.AVCOL_TRC_BT709;
            ctx->colorspace   = AVColorSpace.AVCOL_SPC_RGB;

            ffmpeg.av_opt_set(ctx->priv_data, "profile", "high444", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "preset", "veryfast", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "tune", "zerolatency", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "forced-idr", "1", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "x264-params",
                H264EncoderProfile.BuildX264Params(_threadCount), 0);

            // A failed open frees the context through its address, which also nulls the local.
            int ret = ffmpeg.avcodec_open2(ctx, codec, null);
            if (ret < 0)
            {
                Log("avcodec_open2 failed");
                ffmpeg.avcodec_free_context(&ctx);
                return false;
            }

            // Zero-copy means no scaler exists. The producer must therefore
            // deliver the encoder's native 4-byte surface layout continuously.
            bool nativeSurfaceLayout =
                layout.IsDirectCopy &&
                (srcPixFmt == AVPixelFormat.AV_PIX_FMT_BGRA || srcPixFmt == AVPixelFormat.AV_PIX_FMT_BGR0);
            if (!nativeSurfaceLayout)
            {
                Log($"TryInit rejected: zero-copy requires native BGRA/BGR0 " +
                    $"src={nativeWidth}x{nativeHeight} stream={encWidth}x{encHeight} pixFmt={srcPixFmt}");
                ffmpeg.avcodec_free_context(&ctx);
                return false;
            }

            // Each later failure frees what was allocated before it, in reverse order.
            AVFrame*  frame  = ffmpeg.av_frame_alloc();
            if (frame == null)
            {
                Log("TryInit ERR: av_frame_alloc returned NULL (OOM?)");
                ffmpeg.avcodec_free_context(&ctx);
                return false;
            }

            AVPacket* packet = ffmpeg.av_packet_alloc();
            if (packet == null)
            {
                Log("TryInit ERR: av_packet_alloc returned NULL (OOM?)");
                ffmpeg.av_frame_free(&frame);
                ffmpeg.avcodec_free_context(&ctx);
                return false;
            }

            VideoScalerMode mode = VideoScalerMode.DirectCopy;

            // Releases any native objects still referenced by the fields before the new ones are
            // adopted; because _initialized is false here, it performs no flush send.
            Cleanup();
            _ctx = ctx;
            _rgbFrame = frame;
            _pkt = packet;
            _width = encWidth;
            _height = encHeight;
            _srcWidth = nativeWidth;
            _srcHeight = nativeHeight;
            _contentWidth = contentWidth;
            _contentHeight = contentHeight;
            _contentOffsetX = contentOffsetX;
            _contentOffsetY = contentOffsetY;
            _srcPixFmt = srcPixFmt;
            _scalerMode = mode;
            _initialized = true;
            // A zero count makes the next encode the first-frame IDR.
            _frameCount = 0;
            _qpWindow.Reset();
            // The first frame is a visual-refresh IDR, so its budget starts armed.
            _visualRefreshBudgetArmed = true;
            _startupRefinementBudgetArmed = false;
            Volatile.Write(ref _visualRefreshKeyframePending, false);
            Log($"OK: {targetCodec} native={nativeWidth}x{nativeHeight} " +
                $"stream={encWidth}x{encHeight} " +
                $"content={contentWidth}x{contentHeight}+{contentOffsetX}+{contentOffsetY} " +
                $"scaler={ScalerName} " +
                $"input={srcPixFmt} output={"bgr0"} " +
                $"(high444+zerolatency, preset={"veryfast"}, " +
                $"threads={_threadCount}, " +
                $"network={_networkTargetBps/1000}k nominal={ctx->bit_rate / 1000}k, GOP={ctx->gop_size})");
            return true;
        }
        catch (Exception ex)
        {
            Log("TryInit exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// True zero-copy path: wraps an external BGRA/BGR0 buffer (e.g. a
    /// Desktop Duplication mapped surface) without any intermediate copy
    /// and submits it to x264. The caller must keep the mapping alive until
    /// avcodec_send_frame returns; this method accepts no ownership.
    /// </summary>
    public unsafe PooledEncodedVideoFrame? EncodeMappedRaw(
        IntPtr srcPtr,
        int rowPitch,
        long pts,
        bool computeVisualSignature = false)
    {
        // Returns null on every failure; the caller cannot tell a rejection from an encoder error.
        if (!_initialized) return null;

        long total   = Stopwatch.GetTimestamp();
        long codecStart = 0;
        LastConvertTicks = 0;
        LastCodecTicks = 0;
        PooledEncodedVideoFrame result = null;
        try
        {
            // Re-checks the zero-copy contract per call. For a width of 1920 the pitch must be at
            // least 7680; a padded pitch such as 7936 is accepted because linesize carries it. The
            // checked multiplication throws on overflow, and the catch turns that into null.
            if (srcPtr == IntPtr.Zero || rowPitch < checked(_width * 4) ||
                _srcWidth != _width || _srcHeight != _height ||
                _contentOffsetX != 0 || _contentOffsetY != 0 ||
                (_srcPixFmt != AVPixelFormat.AV_PIX_FMT_BGRA && _srcPixFmt != AVPixelFormat.AV_PIX_FMT_BGR0))
            {
                Log($"EncodeMappedRaw rejected: zero-copy contract mismatch " +
                    $"ptr={(srcPtr != IntPtr.Zero ? 1 : 0)} pitch={rowPitch} " +
                    $"src={_srcWidth}x{_srcHeight} stream={_width}x{_height} fmt={_srcPixFmt}");
                return null;
            }

            // av_frame_unref resets the frame's fields to defaults, so format and size must be set
            // again after it on every call.
            ffmpeg.av_frame_unref(_rgbFrame);
            _rgbFrame->format = (int)AVPixelFormat.AV_PIX_FMT_BGR0;
            _rgbFrame->width = _width;
            _rgbFrame->height = _height;

            // Covers every row including its padding; for example, 7680 × 1080 = 8,294,400 bytes.
            ulong frameBytes = checked((ulong)rowPitch * (ulong)_height);
            // Wraps the caller's memory with a release callback that does nothing, so dropping the
            // reference never frees the mapped surface.
            AVBufferRef* wrapper = ffmpeg.av_buffer_create(
                (byte*)srcPtr,
                frameBytes,
                ExternalMappedFrameRelease,
                null,
                0);
            if (wrapper == null)
            {
                Log("EncodeMappedRaw rejected: av_buffer_create returned NULL");
                return null;
            }
            _rgbFrame->buf[0] = wrapper;
            _rgbFrame->data[0] = (byte*)srcPtr;
            _rgbFrame->linesize[0] = rowPitch;
            LastConvertTicks = 0;

            // Reads the whole mapped span, padding included, before the frame is sent.
            if (computeVisualSignature)
            {
                long signatureStart = Stopwatch.GetTimestamp();
                int mappedBytes = checked(rowPitch * _height);
                LastEncodedVisualSignature = VisualFrameDiagnostics.Compute(
                    new ReadOnlySpan<byte>((void*)srcPtr, mappedBytes),
                    rowPitch,
                    _width,
                    _height);
                PerfCounter.Record("visual_signature_encoded",
                    Stopwatch.GetElapsedTime(signatureStart).TotalMilliseconds);
            }
            else
            {
                LastEncodedVisualSignature = null;
            }

            codecStart = Stopwatch.GetTimestamp();
            // Two kinds of keyframe request: continuity recovery forces an IDR, and visual refresh
            // also chooses the budget. The first frame counts as both, and ForceKeyframe always
            // sets the force flag along with a visual request.
            bool forceKf = Volatile.Read(ref _forceKeyframePending);
            bool firstFrame = _frameCount == 0;
            bool continuityRecoveryKeyframe = firstFrame || forceKf;
            bool visualRefreshKeyframe = firstFrame ||
                Volatile.Read(ref _visualRefreshKeyframePending);
            // A visual refresh whose budget was already consumed re-arms it here.
            if (visualRefreshKeyframe && !_visualRefreshBudgetArmed)
            {
                PrepareVisualRefreshBudget();
                Log("WARN: visual refresh budget armed at encode boundary");
            }
            // Accumulated dirty regions are discarded for every emitted frame.
            _roiAcc.Reset();
            if (continuityRecoveryKeyframe)
            {
                _rgbFrame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
                _rgbFrame->flags |= ffmpeg.AV_FRAME_FLAG_KEY;
            }
            else
            {
                _rgbFrame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
                _rgbFrame->flags &= ~ffmpeg.AV_FRAME_FLAG_KEY;
            }
            _rgbFrame->pts = pts;

            // A failed send returns before any flag is cleared, so pending keyframe requests carry
            // over to the next frame.
            int ret = ffmpeg.avcodec_send_frame(_ctx, _rgbFrame);
            if (ret < 0) return null;

            // Drains until EAGAIN, which means the encoder wants more input; that is the normal
            // end for each frame.
            while (true)
            {
                ret = ffmpeg.avcodec_receive_packet(_ctx, _pkt);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                    break;
                if (ret < 0)
                {
                    ffmpeg.av_packet_unref(_pkt);
                    break;
                }

                // Packets with no payload are dropped without counting as the frame's result.
                if (_pkt->data == null || _pkt->size <= 0)
                {
                    ffmpeg.av_packet_unref(_pkt);
                    continue;
                }
                // Only the first non-empty packet becomes the result; any later one is dropped and
                // logged once per instance.
                if (result != null)
                {
                    ffmpeg.av_packet_unref(_pkt);
                    if (!_extraPacketWarned)
                    {
                        _extraPacketWarned = true;
                        Log($"WARN: encoder emitiu pacote EXTRA no mesmo frame " +
                            $"(frame #{_frameCount}) - pacote descartado. Isso nao " +
                            $"deveria acontecer com zerolatency.");
                    }
                    continue;
                }

                bool isKeyframe = (_pkt->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0;
                int  size       = _pkt->size;

                // x264 reports the frame QP scaled by 118 (little-endian uint32).
                ulong qpSideDataSize = 0;
                // The first four bytes of the quality stats hold lambda. For example, 2950 / 118
                // rounds to QP 25. A zero lambda is skipped.
                byte* qpSideData = ffmpeg.av_packet_get_side_data(
                    _pkt, AVPacketSideDataType.AV_PKT_DATA_QUALITY_STATS, &qpSideDataSize);
                if (qpSideData != null && qpSideDataSize >= sizeof(uint))
                {
                    const int FF_QP2LAMBDA = 118;
                    uint lambda = qpSideData[0] | (uint)qpSideData[1] << 8 |
                        (uint)qpSideData[2] << 16 | (uint)qpSideData[3] << 24;
                    if (lambda > 0)
                    {
                        int qp = (int)Math.Round(lambda / (double)FF_QP2LAMBDA);
                        _qpWindow.Add(qp);
                    }
                }

                // Copy into a pooled array before dropping the packet
                // reference, then transfer that array to the frame pool.
                // The rare allocation-failure path returns it immediately.
                byte[] owned = FrameBufferPool.Rent(size);
                try
                {
                    Marshal.Copy((IntPtr)_pkt->data, owned, 0, size);
                }
                catch
                {
                    FrameBufferPool.Return(owned);
                    throw;
                }
                finally
                {
                    // The packet reference is dropped on both the success and the throw path,
                    // leaving _pkt ready for the next receive.
                    ffmpeg.av_packet_unref(_pkt);
                }
                PerfCounter.Record("encode_kb", size / 1024.0);
                if (isKeyframe)
                {
                    PerfCounter.Record("idr_kb", size / 1024.0);
                    // Estimated send time at the network target; for example, 60,000 bytes at
                    // 4,000,000 bps gives 120 ms. Math.Max avoids a division by zero.
                    double estimatedWireMs = size * 8000.0 / Math.Max(1, _networkTargetBps);
                    PerfCounter.Record("idr_wire_ms", estimatedWireMs);
                    if (visualRefreshKeyframe) PerfCounter.Record("idr_visual_kb", size / 1024.0);
                }
                // The pooled array now belongs to the returned frame and to the caller.
                result = new PooledEncodedVideoFrame(owned, size, isKeyframe);
                _frameCount++;

                // The requested IDR was emitted; a visual refresh also hands
                // rate control back to the nominal budget.
                if (continuityRecoveryKeyframe && isKeyframe)
                {
                    Volatile.Write(ref _forceKeyframePending, false);
                    Volatile.Write(ref _visualRefreshKeyframePending, false);
                    if (visualRefreshKeyframe) RestoreNormalVbvAfterVisualRefresh(size);
                }

                if (_frameCount <= 3)
                    Log($"FrameRaw #{_frameCount}: {size}B {(isKeyframe ? "KEY" : "delta")}");
            }
            return result;
        }
        catch (Exception ex)
        {
            // A frame built before the failure is disposed rather than returned.
            result?.Dispose();
            if (_frameCount <= 3) Log("EncodeRaw error: " + ex.Message);
            return null;
        }
        finally
        {
            // Drops the wrapper so that no FFmpeg frame points at the caller's memory after
            // return, on every exit path.
            if (_rgbFrame != null) ffmpeg.av_frame_unref(_rgbFrame);
            if (codecStart > 0)
            {
                LastCodecTicks = Stopwatch.GetTimestamp() - codecStart;
                PerfCounter.Record("x264", LastCodecMilliseconds);
            }
            // Always 0, since zero-copy has no conversion step.
            PerfCounter.Record("convert", 0);
            PerfCounter.Record("encode", Stopwatch.GetElapsedTime(total).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Always refuses, because DirectCopy is the only supported mode.
    /// </summary>
    public bool TrySetScalerMode(VideoScalerMode mode) => false;

    /// <summary>
    /// Selects the compact VBV budget for visual-refresh IDRs.
    /// </summary>
    public void SetCompactTcpIdr(bool compact) => _compactTcpIdr = compact;

    // Startup refinement uses its own rate-control and VBV budget instead of
    // the ordinary visual-refresh one.
    public unsafe void PrepareVisualRefreshBudget(bool startupRefinement = false)
    {
        if (!_initialized || _ctx == null) return;
        if (_visualRefreshBudgetArmed &&
            (!startupRefinement || _startupRefinementBudgetArmed)) return;

        _startupRefinementBudgetArmed = startupRefinement;
        _ctx->bit_rate = startupRefinement
            ? H264EncoderProfile.StartupRefinementRateControlBitrateBps(_networkTargetBps)
            : H264EncoderProfile.VisualRefreshRateControlBitrateBps(_networkTargetBps);
        _ctx->rc_max_rate = _ctx->bit_rate;
        _ctx->rc_buffer_size = startupRefinement
            ? H264EncoderProfile.StartupRefinementVbvBufferBits(_networkTargetBps)
            : _compactTcpIdr
            ? H264EncoderProfile.TcpCompactVisualRefreshVbvBufferBits(_networkTargetBps)
            : H264EncoderProfile.VisualRefreshVbvBufferBits(_networkTargetBps);
        _visualRefreshBudgetArmed = true;
        Log($"Visual refresh budget ARMED: network={_networkTargetBps/1000}k " +
            $"nominal={_ctx->bit_rate / 1000}k buf={_ctx->rc_buffer_size / 1000}kbit " +
            $"startup_refinement={(startupRefinement ? 1 : 0)}");
    }

    /// <summary>
    /// Called from EncodeMappedRaw after a requested visual-refresh IDR is emitted; it returns the
    /// context to the nominal budget and disarms both flags.
    /// </summary>
    private unsafe void RestoreNormalVbvAfterVisualRefresh(int encodedBytes)
    {
        if (_ctx == null) return;
        _ctx->bit_rate = _nominalRateControlBps;
        _ctx->rc_max_rate = _nominalRateControlBps;
        _ctx->rc_buffer_size =
            H264EncoderProfile.VbvBufferBits(_networkTargetBps);
        bool wasStartupRefinement = _startupRefinementBudgetArmed;
        _visualRefreshBudgetArmed = false;
        _startupRefinementBudgetArmed = false;
        double estimatedWireMs = encodedBytes * 8000.0 / Math.Max(1, _networkTargetBps);
        Log($"Visual refresh IDR emitted: frame={_frameCount + 1} bytes={encodedBytes} " +
            $"network={_networkTargetBps/1000}k estimated_wire={estimatedWireMs:F1}ms; " +
            $"rate restored={_nominalRateControlBps/1000}k " +
            $"VBV restored={_ctx->rc_buffer_size/1000}kbit " +
            $"startup_refinement={(wasStartupRefinement ? 1 : 0)}");
    }

    /// <summary>
    /// The flags are written with Volatile so they can be set from another thread; a non-visual
    /// request only sets the force flag.
    /// </summary>
    public void ForceKeyframe(bool visualRefresh = false)
    {
        // Visual refresh is a distinct escalation, not ordinary continuity
        // recovery: arm its temporary budget before flagging the request.
        if (visualRefresh)
        {
            PrepareVisualRefreshBudget();
            Volatile.Write(ref _visualRefreshKeyframePending, true);
        }
        Volatile.Write(ref _forceKeyframePending, true);
        Log(visualRefresh
            ? "Visual refresh keyframe requested (next frame will be quality IDR)"
            : "ForceKeyframe requested (next frame will be IDR)");
    }

    /// <summary>
    /// Reflects only the force flag, which every request sets, visual or not.
    /// </summary>
    public bool HasPendingKeyframe => Volatile.Read(ref _forceKeyframePending);

    // A null or empty region set requests full quality for the whole source.
    public void SetDirtyRegions(
        ReadOnlySpan<(int X, int Y, int Width, int Height)> regions,
        int count, int sourceWidth, int sourceHeight)
    {
        if (regions.IsEmpty || count <= 0)
        {
            _roiAcc.ForceFullQuality(sourceWidth, sourceHeight);
            return;
        }

        _roiAcc.Add(regions, count, sourceWidth, sourceHeight);
    }

    public void SetDirtyRegions(
        (int X, int Y, int Width, int Height)[]? regions, int count,
        int sourceWidth, int sourceHeight)
    {
        // A null array means full quality, like an empty span.
        if (regions == null)
        {
            _roiAcc.ForceFullQuality(sourceWidth, sourceHeight);
            return;
        }

        SetDirtyRegions(regions.AsSpan(), count, sourceWidth, sourceHeight);
    }

    /// <summary>
    /// Uses the array's full length as the count; a null array yields 0 and takes the full-quality
    /// branch.
    /// </summary>
    public void SetDirtyRegions(
        (int X, int Y, int Width, int Height)[]? regions,
        int sourceWidth, int sourceHeight)
        => SetDirtyRegions(regions, regions?.Length ?? 0, sourceWidth, sourceHeight);

    private unsafe void ApplyRoiSideData()
    {
        var (regions, regionCount, sourceWidth, sourceHeight) = _roiAcc.Consume();

        if (regions == null || regionCount == 0) return;
        if (sourceWidth <= 0 || sourceHeight <= 0) return;

        try
        {
            MacroblockRegionMapResult result = _encodedRoiMap.Build(
                regions.AsSpan(0, regionCount),
                regionCount,
                sourceWidth,
                sourceHeight,
                _width,
                _height);
            PerfCounter.Record("roi_accum_rects", regionCount);
            PerfCounter.Record("roi_encoded_rects", result.RegionCount);
            if (result.TooFragmented || result.RegionCount == 0) return;

            ReadOnlySpan<(int X, int Y, int Width, int Height)> encodedRects =
                _encodedRoiMap.Regions.Span;
            int count = result.RegionCount + 1;
            int structSize = sizeof(AVRegionOfInterest);
            ulong totalSize = (ulong)(count * structSize);

            AVFrameSideData* sd = ffmpeg.av_frame_new_side_data(
                _rgbFrame,
                AVFrameSideDataType.AV_FRAME_DATA_REGIONS_OF_INTEREST,
                totalSize);
            if (sd == null) return;

            AVRegionOfInterest* roi = (AVRegionOfInterest*)sd->data;

            roi[0].self_size = (uint)structSize;
            roi[0].top = 0;
            roi[0].bottom = _height;
            roi[0].left = 0;
            roi[0].right = _width;
            roi[0].qoffset = ffmpeg.av_make_q(H264EncoderProfile.RoiBackgroundQOffsetNumerator, H264EncoderProfile.RoiBackgroundQOffsetDenominator);

            for (int i = 0; i < result.RegionCount; i++)
            {
                var r = encodedRects[i];
                int margin = H264EncoderProfile.RoiQualityPaddingPixels;

                roi[i + 1].self_size = (uint)structSize;
                roi[i + 1].top = Math.Max(0, r.Y - margin);
                roi[i + 1].bottom = Math.Min(_height, r.Y + r.Height + margin);
                roi[i + 1].left = Math.Max(0, r.X - margin);
                roi[i + 1].right = Math.Min(_width, r.X + r.Width + margin);
                roi[i + 1].qoffset = ffmpeg.av_make_q(0, 1);
            }
        }
        catch (Exception ex)
        {
            if (_frameCount <= 3) Log("ApplyRoiSideData: " + ex.Message);
        }
    }

    /// <summary>
    /// The target is normalized first, and the new values are written to the open context. Any
    /// exception is logged and ignored, which can leave only part of the update applied.
    /// </summary>
    public unsafe void SetRateControl(int networkTargetBps, int targetFps)
    {
        if (!_initialized || _ctx == null) return;
        try
        {
            int target = H264EncoderProfile.EffectiveBitrateBps(networkTargetBps, false);
            bool targetChanged = target != _networkTargetBps;
            _networkTargetBps = target;
            _nominalRateControlBps = H264EncoderProfile.EncoderRateControlBitrateBps(
                _networkTargetBps, targetFps);
            // Priority runs from the startup refinement budget, to the visual-refresh budget, to
            // the nominal budget, so a rate change during a refresh keeps the refresh budget
            // scaled to the new target.
            int appliedRateControlBps = _startupRefinementBudgetArmed
                ? H264EncoderProfile.StartupRefinementRateControlBitrateBps(
                    _networkTargetBps)
                : _visualRefreshBudgetArmed
                    ? H264EncoderProfile.VisualRefreshRateControlBitrateBps(
                        _networkTargetBps)
                    : _nominalRateControlBps;
            _ctx->bit_rate = appliedRateControlBps;
            _ctx->rc_max_rate = appliedRateControlBps;
            _ctx->rc_buffer_size = _startupRefinementBudgetArmed
                ? H264EncoderProfile.StartupRefinementVbvBufferBits(
                    _networkTargetBps)
                : _visualRefreshBudgetArmed
                    ? H264EncoderProfile.VisualRefreshVbvBufferBits(
                        _networkTargetBps)
                    : H264EncoderProfile.VbvBufferBits(_networkTargetBps);
            // Different target means a different complexity baseline. Restart
            // the QP window so old-target QPs do not echo forever.
            if (targetChanged) _qpWindow.Reset();
            Log($"SetRateControl -> network={_networkTargetBps/1000}k " +
                $"targetFps={targetFps} nominal={_nominalRateControlBps / 1000}k " +
                $"applied={_ctx->bit_rate / 1000}k buf={_ctx->rc_buffer_size / 1000}kbit " +
                $"qp_window_reset={(targetChanged ? 1 : 0)} " +
                $"visual={_visualRefreshBudgetArmed} " +
                $"startup_refinement={_startupRefinementBudgetArmed} CFR=on");
        }
        catch (Exception ex)
        {
            Log("SetRateControl ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// The atomic exchange makes every call after the first a no-op, including concurrent ones.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Cleanup();
    }

    /// <summary>
    /// Sending a null frame puts the encoder into draining mode; the drained packets are not
    /// collected. The packet, frame and context are then freed and the pointers nulled, so a
    /// repeated call frees nothing twice.
    /// </summary>
    private unsafe void Cleanup()
    {
        if (_ctx != null && _initialized)
        {
            try
            {
                ffmpeg.avcodec_send_frame(_ctx, null);
            }
            catch (AccessViolationException) { }
            catch (DllNotFoundException) { }
        }

        if (_pkt != null)
        {
            AVPacket* p = _pkt;
            ffmpeg.av_packet_free(&p);
            _pkt = null;
        }

        if (_rgbFrame != null)
        {
            AVFrame* f = _rgbFrame;
            ffmpeg.av_frame_free(&f);
            _rgbFrame = null;
        }

        if (_ctx != null)
        {
            AVCodecContext* c = _ctx;
            ffmpeg.avcodec_free_context(&c);
            _ctx = null;
        }

        // Resets the budget state and content geometry so that a later TryInit starts from a clean
        // state.
        _visualRefreshBudgetArmed = false;
        _startupRefinementBudgetArmed = false;
        _qpWindow.Reset();
        LastEncodedVisualSignature = null;
        _contentWidth = 0;
        _contentHeight = 0;
        _contentOffsetX = 0;
        _contentOffsetY = 0;
        _initialized = false;
    }
}
