using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using NortaRel.Core;
using NortaRel.Media.Video;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Puts one decoded frame on screen: through the GPU presenter while it is enabled, and through
    /// the WriteableBitmap when it is disabled, fails, or the frame is a CPU frame the presenter
    /// could not take. A GPU frame has no CPU pixels to fall back on. <paramref name="stale"/> is
    /// true when the presenter put the frame off because its upload ring was busy; that frame is
    /// dropped like a coalesced one, not counted as a failure.
    /// </summary>
    private unsafe bool TryPresentDecodedFrame(
        DecodedVideoFrame frame,
        uint rtpTimestamp,
        out int targetStride,
        out VisualFrameSignature? renderedVisual,
        out double visualSignatureRenderMs,
        out bool stale)
    {
        targetStride = 0;
        renderedVisual = null;
        visualSignatureRenderMs = 0;
        stale = false;

        if (Volatile.Read(ref _gpuPresenterDisabled) == 0)
        {
            try
            {
                _gpuPresenter ??= new GpuFramePresenter(new WindowInteropHelper(this).EnsureHandle());
                var presenter = _gpuPresenter;
                GpuFramePresentResult result;
                if (frame.IsGpu)
                {
                    result = presenter.TryPresentSharedTexture(frame.SharedTextureHandle, frame.Width, frame.Height)
                        ? GpuFramePresentResult.Presented
                        : GpuFramePresentResult.Failed;
                }
                else if (frame.IsNativeCpu)
                {
                    result = presenter.TryPresent(frame.NativeAddress, frame.CpuBufferLength, frame.Stride, frame.Width, frame.Height);
                }
                else
                {
                    result = presenter.TryPresent(frame.Pixels!, frame.Stride, frame.Width, frame.Height);
                }

                if (result == GpuFramePresentResult.Presented)
                {
                    if (ScreenImage.Source != presenter.ImageSource)
                        ScreenImage.Source = presenter.ImageSource;
                    targetStride = frame.Stride;
                    Volatile.Write(ref _lastPresentationMode,
                        frame.IsGpu ? 1 : presenter.UsingD3D11Upload ? 4 : 2);
                    return true;
                }
                if (result == GpuFramePresentResult.Deferred)
                {
                    stale = true;
                    return false;
                }
                Interlocked.Increment(ref _gpuPresenterFailures);
                if (_dataPktCount <= 5 || Volatile.Read(ref _gpuPresenterFailures) % 100 == 1)
                    Log($"#{_dataPktCount} GPU present failed: {presenter.LastFailure}");
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException or DllNotFoundException or EntryPointNotFoundException)
            {
                Interlocked.Increment(ref _gpuPresenterFailures);
                Log($"#{_dataPktCount} GPU present ERR: {ex.GetType().Name}: {ex.Message}");
            }
        }

        if (!frame.IsCpu)
            return false;

        bool presented;
        if (frame.IsNativeCpu)
        {
            presented = TryPresentWriteableBitmap(frame.NativeAddress, frame.CpuBufferLength, frame.Stride,
                frame.Width, frame.Height, rtpTimestamp, out targetStride, out renderedVisual, out visualSignatureRenderMs);
        }
        else
        {
            fixed (byte* pixels = frame.Pixels)
            {
                presented = TryPresentWriteableBitmap((nint)pixels, frame.CpuBufferLength, frame.Stride,
                    frame.Width, frame.Height, rtpTimestamp, out targetStride, out renderedVisual, out visualSignatureRenderMs);
            }
        }
        if (presented)
            Volatile.Write(ref _lastPresentationMode, 3);
        return presented;
    }
}
