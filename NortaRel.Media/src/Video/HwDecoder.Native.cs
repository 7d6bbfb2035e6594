using System.Diagnostics;
using FFmpeg.AutoGen;

namespace NortaRel.Media.Video;

/// <summary>
/// Native side of the decoder: packet decode and BGRA conversion, surface format negotiation and
/// release of every FFmpeg and D3D11 resource TryInit creates.
/// </summary>
public sealed unsafe partial class HwDecoder
{
    /// <summary>
    /// Failed D3D11 conversions tolerated before GPU output is disabled and hardware frames go
    /// through the CPU.
    /// </summary>
    private const int GpuConversionFailureLimit = 3;

    /// <summary>
    /// Decodes one Annex-B access unit. Returns a shared BGRA texture when a D3D11 surface
    /// converts, otherwise a pooled BGRA CPU buffer (a native lease when NativeBufferOutputEnabled)
    /// that the caller releases once. Returns null while the keyframe gate waits for an IDR
    /// ("awaiting_idr") or when a stage fails; LastFailureStage and LastFailureCode name it.
    /// A frame with decode errors is still returned, flagged by LastFrameHadDecodeErrors.
    /// </summary>
    public DecodedVideoFrame? Decode(byte[] data, int offset, int length)
    {
        // Held for the whole decode, so restart and dispose cannot free the native state under it.
        lock (_lock)
        {
            LastFrameHadDecodeErrors = false;
            LastDecodeErrorFlags = 0;
            LastFailureStage = null;
            LastFailureCode = 0;
            if (!_initialized || _disposed != 0 || _ctx == null)
                return Fail("not_initialized", 0);

            long started = Stopwatch.GetTimestamp();
            Interlocked.Increment(ref _telemetryDecodeAttempts);
            try
            {
                return DecodeUnsafe(data, offset, length);
            }
            finally
            {
                LastDecodeMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                // Unreferencing hands D3D11 surfaces back to the decoder's pool.
                ffmpeg.av_frame_unref(_frame);
                ffmpeg.av_frame_unref(_softwareFrame);
            }
        }
    }

    private DecodedVideoFrame? DecodeUnsafe(byte[] data, int offset, int length)
    {
        if (!_keyframeGate.ShouldFeed(data, offset, length))
        {
            Interlocked.Increment(ref _telemetryAwaitingIdrSkips);
            if (_keyframeGate.ShouldLogFirstSkip)
                Log($"Awaiting IDR: skipping bytes={length} head={DescribeHead(data, offset, length)} "
                    + $"nals={DescribeNals(data, offset, length)}");
            return Fail("awaiting_idr", 0);
        }
        if (_keyframeGate.ConsumeUnlockedSkipCount() is { } skipped)
            Log($"IDR accepted after {skipped} skipped frames");
        Interlocked.Add(ref _telemetryInputBytes, length);

        int ret;
        fixed (byte* bytes = data)
        {
            // The packet is not refcounted, so send_packet copies the bytes before the array is
            // unpinned; unref then clears the borrowed pointer.
            _packet->data = bytes + offset;
            _packet->size = length;
            ret = ffmpeg.avcodec_send_packet(_ctx, _packet);
            ffmpeg.av_packet_unref(_packet);
        }
        if (ret < 0)
        {
            Log($"send_packet ret={ret} bytes={length} head={DescribeHead(data, offset, length)} "
                + $"nals={DescribeNals(data, offset, length)}");
            return Fail("send_packet", ret);
        }
        // Slice threading only: the packet's frame is ready now, so one receive is enough.
        ret = ffmpeg.avcodec_receive_frame(_ctx, _frame);
        if (ret < 0) return Fail("receive_frame", ret);

        LastDecodeErrorFlags = _frame->decode_error_flags;
        LastFrameHadDecodeErrors = LastDecodeErrorFlags != 0 ||
            (_frame->flags & ffmpeg.AV_FRAME_FLAG_CORRUPT) != 0;
        int width = _frame->width;
        int height = _frame->height;
        if (width != _width || height != _height)
        {
            // A new size invalidates the scaler; the next software frame builds one for it.
            if (_swsCtx != null) ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
            Volatile.Write(ref _width, width);
            Volatile.Write(ref _height, height);
            Log($"Decoded size {width}x{height}");
        }

        DecodedVideoFrame? decoded;
        bool hardware = _frame->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11;
        if (hardware && TryConvertHardwareFrame(_frame, width, height, out var gpuFrame))
        {
            decoded = gpuFrame;
            Interlocked.Increment(ref _telemetryGpuFrames);
        }
        else
        {
            var source = _frame;
            if (hardware)
            {
                // Only a failed conversion counts; disabled output is the intended CPU route.
                if (Volatile.Read(ref _gpuOutputDisabled) == 0 &&
                    Interlocked.Increment(ref _gpuConversionFailures) >= GpuConversionFailureLimit)
                    DisableGpuOutput();
                ret = ffmpeg.av_hwframe_transfer_data(_softwareFrame, _frame, 0);
                if (ret < 0) return Fail("hw_transfer", ret);
                source = _softwareFrame;
            }
            decoded = ConvertSoftwareFrame(source, width, height);
            if (decoded == null) return null;
        }

        // Concealed frames count as successes too: they are output, held back by the caller.
        int frameBytes = checked(width * height * 4);
        Interlocked.Increment(ref _telemetryDecodeSuccesses);
        if (LastFrameHadDecodeErrors) Interlocked.Increment(ref _telemetryConcealedFrames);
        Volatile.Write(ref _telemetryLastOutputFrameBytes, frameBytes);
        Interlocked.Add(ref _telemetryOutputBytes, frameBytes);
        return decoded;
    }

    /// <summary>
    /// sws_scale of a CPU frame into BGRA rows of AlignedStride(width) bytes, in a native lease
    /// when enabled and it can be rented, else in a FrameBufferPool array.
    /// </summary>
    private DecodedVideoFrame? ConvertSoftwareFrame(AVFrame* source, int width, int height)
    {
        var format = (AVPixelFormat)source->format;
        if (_swsCtx == null || format != _softwarePixelFormat)
        {
            if (_swsCtx != null) ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = ffmpeg.sws_getContext(width, height, format, width, height,
                AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_POINT, null, null, null);
            _softwarePixelFormat = format;
            if (_swsCtx == null) return Fail("sws_context", 0);
            Log($"Scaler {format} -> BGRA {width}x{height}");
        }

        int stride = AlignedStride(width);
        int bufferLength = checked(stride * height);
        int ret;
        if (NativeBufferOutputEnabled)
        {
            NativeFrameBufferLease? lease = null;
            try
            {
                lease = NativeFrameBufferPool.Rent(bufferLength);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OutOfMemoryException)
            {
                int failures = Interlocked.Increment(ref _nativeBufferFailures);
                Log($"Native frame buffer failed ({failures}): {ex.GetType().Name}; managed buffer used");
            }
            if (lease != null)
            {
                ret = Scale(source, (byte*)lease.Address, stride, height);
                if (ret <= 0) { lease.Dispose(); return Fail("sws_scale", ret); }
                Interlocked.Increment(ref _telemetryNativeFrames);
                return DecodedVideoFrame.CpuNative(lease, bufferLength, stride, width, height);
            }
        }

        var pixels = FrameBufferPool.Rent(bufferLength);
        fixed (byte* destination = pixels)
            ret = Scale(source, destination, stride, height);
        if (ret <= 0) { FrameBufferPool.Return(pixels); return Fail("sws_scale", ret); }
        return DecodedVideoFrame.Cpu(pixels, stride, width, height);
    }

    private int Scale(AVFrame* source, byte* destination, int stride, int height)
    {
        for (uint plane = 0; plane < 4; plane++)
        {
            _srcData[plane] = source->data[plane];
            _srcLinesize[plane] = source->linesize[plane];
        }
        _dstData[0] = destination;
        _dstLinesize[0] = stride;
        return ffmpeg.sws_scale(_swsCtx, _srcData, _srcLinesize, 0, height, _dstData, _dstLinesize);
    }

    private DecodedVideoFrame? Fail(string stage, int code)
    {
        LastFailureStage = stage;
        LastFailureCode = code;
        return null;
    }

    /// <summary>
    /// FFmpeg get_format callback. Picks D3D11 surfaces when offered and software is not forced;
    /// otherwise the first software format in FFmpeg's list. UsingHardwareSurfaces follows the
    /// choice.
    /// </summary>
    private AVPixelFormat SelectDecoderPixelFormat(AVCodecContext* context, AVPixelFormat* formats)
    {
        var software = AVPixelFormat.AV_PIX_FMT_NONE;
        for (var format = formats; *format != AVPixelFormat.AV_PIX_FMT_NONE; format++)
        {
            if (*format == AVPixelFormat.AV_PIX_FMT_D3D11 && !_forceSoftware)
            {
                Volatile.Write(ref _hardwareSurfaceSelected, 1);
                return *format;
            }

            var descriptor = ffmpeg.av_pix_fmt_desc_get(*format);
            if (software == AVPixelFormat.AV_PIX_FMT_NONE &&
                descriptor != null &&
                (descriptor->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) == 0)
                software = *format;
        }

        Volatile.Write(ref _hardwareSurfaceSelected, 0);
        Log($"D3D11 surfaces not offered; software format={software}");
        return software;
    }

    /// <summary>
    /// Frees the codec context, frames, packet, scaler, device reference and GPU converter, and
    /// marks the decoder uninitialized. Callers hold _lock, except TryInit before it publishes.
    /// </summary>
    private void ReleaseNativeResourcesUnsafe()
    {
        _initialized = false;
        _gpuConverter?.Dispose();
        _gpuConverter = null;

        var ctx = _ctx;
        _ctx = null;
        if (ctx != null) ffmpeg.avcodec_free_context(&ctx);
        var frame = _frame;
        _frame = null;
        if (frame != null) ffmpeg.av_frame_free(&frame);
        var softwareFrame = _softwareFrame;
        _softwareFrame = null;
        if (softwareFrame != null) ffmpeg.av_frame_free(&softwareFrame);
        var packet = _packet;
        _packet = null;
        if (packet != null) ffmpeg.av_packet_free(&packet);
        if (_swsCtx != null) ffmpeg.sws_freeContext(_swsCtx);
        _swsCtx = null;
        var device = _hwDeviceContext;
        _hwDeviceContext = null;
        if (device != null) ffmpeg.av_buffer_unref(&device);

        // The callback is dropped only after the context that could call it is gone.
        _getFormatCallback = null;
        _hardwareDeviceAvailable = false;
        Volatile.Write(ref _hardwareSurfaceSelected, 0);
    }
}
