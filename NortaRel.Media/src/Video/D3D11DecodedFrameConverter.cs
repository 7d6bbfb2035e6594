/*
 * Converts a decoded D3D11 texture slice into a BGRA texture that can be opened by shared handle,
 * using the D3D11 video processor on the device the caller passes in. TryConvert first makes the
 * processor objects and three shared output textures match the frame size, rebuilding them all
 * when the size changes. It then blits the source into the next slot of a three-slot ring and
 * returns that slot's handle, its index and a rising generation number. Each output texture is
 * written again three conversions later.
 */
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace NortaRel.Media.Video;

internal sealed class D3D11DecodedFrameConverter : IDisposable
{
    private const int OutputSlotCount = 3;
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly OutputSlot[] _slots = new OutputSlot[OutputSlotCount];
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private int _width;
    private int _height;
    private int _nextSlot;
    private long _generation;
    private bool _disposed;

    public D3D11DecodedFrameConverter(IntPtr devicePointer, IntPtr contextPointer)
    {
        if (devicePointer == IntPtr.Zero || contextPointer == IntPtr.Zero)
            throw new ArgumentException("D3D11 device/context pointer is null.");

        // A wrapper built from a raw pointer releases one reference when disposed, so these AddRef
        // calls keep the caller's own references valid after Dispose.
        Marshal.AddRef(devicePointer);
        Marshal.AddRef(contextPointer);
        _device = new ID3D11Device(devicePointer);
        _context = new ID3D11DeviceContext(contextPointer);
        _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = _context.QueryInterface<ID3D11VideoContext>();
    }

    public bool TryConvert(
        IntPtr sourceTexturePointer,
        uint sourceArraySlice,
        int width,
        int height,
        out DecodedVideoFrame frame)
    {
        frame = default;
        // These cases return false without throwing, and frame stays default, so IsGpu on it is
        // false.
        if (_disposed || sourceTexturePointer == IntPtr.Zero || width <= 0 || height <= 0)
            return false;

        try
        {
            EnsureResources(width, height);
            if (_enumerator is null || _processor is null)
                return false;

            // The using wrapper releases the reference taken here, which leaves the caller's
            // reference to the decoder texture untouched.
            Marshal.AddRef(sourceTexturePointer);
            using var source = new ID3D11Texture2D(sourceTexturePointer);
            // ArraySlice picks which element of a texture array the processor reads; FourCC 0
            // makes the view take its format from the texture.
            var inputDescription = new VideoProcessorInputViewDescription
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView
                {
                    MipSlice = 0,
                    ArraySlice = sourceArraySlice,
                },
            };
            using var inputView = _videoDevice.CreateVideoProcessorInputView(
                source, _enumerator, inputDescription);
            // Round-robin over the slots: with _nextSlot at 4 the frame goes to slot 1 and
            // _nextSlot becomes 5. EnsureResources resets the counter to 0 on every rebuild.
            var slotIndex = _nextSlot++ % OutputSlotCount;
            var slot = _slots[slotIndex];
            if (slot.Texture is null || slot.OutputView is null || slot.SharedHandle == IntPtr.Zero)
                return false;

            // Stream 0 is set to progressive frames with automatic processing off. Source,
            // destination and target rectangles all cover the same width by height, so the blit
            // keeps the frame size and converts only the pixel format.
            _videoContext.VideoProcessorSetStreamFrameFormat(
                _processor, 0, VideoFrameFormat.Progressive);
            _videoContext.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);
            _videoContext.VideoProcessorSetStreamSourceRect(
                _processor, 0, true, new RawRect(0, 0, width, height));
            _videoContext.VideoProcessorSetStreamDestRect(
                _processor, 0, true, new RawRect(0, 0, width, height));
            _videoContext.VideoProcessorSetOutputTargetRect(
                _processor, true, new RawRect(0, 0, width, height));

            var stream = new VideoProcessorStream
            {
                Enable = true,
                OutputIndex = 0,
                InputFrameOrField = 0,
                PastFrames = 0,
                FutureFrames = 0,
                InputSurface = inputView,
            };
            // CheckError turns a failing HRESULT into an exception, and the catch below turns that
            // into a false return.
            var result = _videoContext.VideoProcessorBlt(_processor, slot.OutputView, 0, new[] { stream });
            result.CheckError();
            _context.Flush();
            // The generation is never reset, even on rebuilds, so a consumer can tell a new frame
            // in a slot from an older frame in the same slot.
            var generation = Interlocked.Increment(ref _generation);
            frame = DecodedVideoFrame.Gpu(slot.SharedHandle, width, height, slotIndex, generation);
            return true;
        }
        catch (Exception exception) when (exception is SharpGen.Runtime.SharpGenException
            or COMException
            or InvalidOperationException)
        {
            return false;
        }
    }

    private void EnsureResources(int width, int height)
    {
        // Objects are reused only while both exist and the size matches. _width and _height are
        // set only after all three slots are built, so a rebuild that threw part way is retried in
        // full on the next call.
        if (_enumerator is not null && _processor is not null && _width == width && _height == height)
            return;
        ReleaseVideoResources();
        var content = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(60, 1),
            InputWidth = checked((uint)width),
            InputHeight = checked((uint)height),
            OutputFrameRate = new Rational(60, 1),
            OutputWidth = checked((uint)width),
            OutputHeight = checked((uint)height),
            Usage = VideoUsage.OptimalSpeed,
        };
        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(content);
        if ((_enumerator.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm) &
             VideoProcessorFormatSupport.Output) == 0)
        {
            throw new InvalidOperationException("Video processor cannot output BGRA.");
        }
        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);

        for (var index = 0; index < OutputSlotCount; index++)
        {
            // Each slot is a single-mip, single-sample BGRA render target created with the Shared
            // option, which lets DXGI give out a handle for it below.
            var textureDescription = checked(new Texture2DDescription(
                Format.B8G8R8A8_UNorm,
                (uint)width,
                (uint)height,
                1,
                1,
                BindFlags.RenderTarget,
                ResourceUsage.Default,
                CpuAccessFlags.None,
                1,
                0,
                ResourceOptionFlags.Shared));
            var texture = _device.CreateTexture2D(textureDescription);
            var outputView = _videoDevice.CreateVideoProcessorOutputView(
                texture,
                _enumerator,
                new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
                });
            using var resource = texture.QueryInterface<IDXGIResource>();
            var sharedHandle = resource.SharedHandle;
            // The view and texture of this slot are freed before throwing; slots built earlier in
            // this loop stay until the next ReleaseVideoResources.
            if (sharedHandle == IntPtr.Zero)
            {
                outputView.Dispose();
                texture.Dispose();
                throw new InvalidOperationException("D3D11 shared texture has no handle.");
            }
            _slots[index] = new OutputSlot(texture, outputView, sharedHandle);
        }

        _width = width;
        _height = height;
        _nextSlot = 0;
    }

    private void ReleaseVideoResources()
    {
        for (var index = 0; index < _slots.Length; index++)
        {
            _slots[index].OutputView?.Dispose();
            _slots[index].Texture?.Dispose();
            _slots[index] = default;
        }
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
        _width = 0;
        _height = 0;
        _nextSlot = 0;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        ReleaseVideoResources();
        _videoContext.Dispose();
        _videoDevice.Dispose();
        _context.Dispose();
        _device.Dispose();
    }

    private readonly record struct OutputSlot(
        ID3D11Texture2D Texture,
        ID3D11VideoProcessorOutputView OutputView,
        IntPtr SharedHandle);
}
