/*
 * Shows BGRA32 frames in WPF through a D3DImage backed by a Direct3D9Ex device, taking pixels
 * either from a caller buffer or from a shared D3D9 texture handle. TryPresent first tries a
 * three-slot Direct3D11 upload ring guarded by event queries; only if that returns Failed does it
 * copy rows into a system-memory surface and UpdateSurface them into a render target bound as the
 * back buffer. Each path locks the image, rebinds only when the bound surface pointer changes,
 * marks the whole frame dirty and counts the frame. Most failures record LastFailure and release
 * every size-dependent surface so the next call rebuilds them. A separate static helper flags
 * hardware identifier strings that are blank, placeholder text, or made only of zeros and Fs.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using NortaRel.Core;
using Vortice.Direct3D11;
using Vortice.Direct3D9;
using SharpGen.Runtime;
using Vortice.Mathematics;
using DeviceCreationFlags = Vortice.Direct3D11.DeviceCreationFlags;
using TextureUsage = Vortice.Direct3D9.Usage;

namespace NortaRel.Services;

/// <summary>
/// Exibe BGRA32 via Direct3D9 ex + D3DImage.
/// </summary>
internal sealed partial class GpuFramePresenter : IDisposable
{
    /// <summary>
    /// Used as both the focus window and the device window when the D3D9Ex device is created.
    /// </summary>
    private readonly nint _windowHandle;
    private IDirect3D9Ex _direct3D;
    private IDirect3DDevice9Ex _device;
    /// <summary>
    /// System-memory staging surface the CPU writes; _renderSurface is the default-pool target that
    /// UpdateSurface fills and the D3DImage shows on the CPU path.
    /// </summary>
    private IDirect3DSurface9 _uploadSurface;
    private IDirect3DSurface9 _renderSurface;
    private D3DImage _image;
    /// <summary>
    /// Size of the current surfaces; ReleaseSurfaces sets both to zero, so the next EnsureResources
    /// call always rebuilds.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// Cleared whenever surfaces are released or the front buffer is lost, which forces
    /// SetBackBuffer on the next present.
    /// </summary>
    private bool _backBufferBound;
    private bool _disposed;
    /// <summary>
    /// Keyed by shared handle, so each handle is opened once and reused until ReleaseSurfaces
    /// disposes the whole cache.
    /// </summary>
    private readonly Dictionary<nint, SharedTextureSlot> _sharedTextures = new();
    private ID3D11Device _uploadDevice11;
    private ID3D11DeviceContext _uploadContext11;
    /// <summary>
    /// One ring slot: the D3D11 texture receives the upload, and the level-0 D3D9 surface is what
    /// gets handed to the D3DImage.
    /// </summary>
    private readonly record struct D3D11UploadSlot(
        ID3D11Texture2D Texture11,
        IDirect3DTexture9 Texture9,
        IDirect3DSurface9 Surface9)
    {
        public ID3D11Texture2D Texture11 { get; init; } = Texture11;
        public IDirect3DTexture9 Texture9 { get; init; } = Texture9;
        public IDirect3DSurface9 Surface9 { get; init; } = Surface9;
    }
    /// <summary>
    /// Three slots; _uploadFences11 and _uploadFencePending11 are indexed in parallel with this
    /// array.
    /// </summary>
    private readonly D3D11UploadSlot[] _uploadSlots11 = new D3D11UploadSlot[3];
    private readonly ID3D11Query[] _uploadFences11 = new ID3D11Query[3];
    /// <summary>
    /// Set after End(fence) and cleared once GetData reports Ok; FindAvailableD3D11UploadSlot skips
    /// a slot while this is set and its fence is still incomplete.
    /// </summary>
    private readonly bool[] _uploadFencePending11 = new bool[3];
    /// <summary>
    /// Where the slot search starts; moved past each presented slot so the slots rotate.
    /// </summary>
    private int _nextUploadSlot11;
    /// <summary>
    /// Consecutive exceptions in the D3D11 path, reset on success; at three, _d3d11UploadDisabled
    /// is set and nothing in this class clears it again.
    /// </summary>
    private int _d3d11UploadFailures;
    private bool _d3d11UploadDisabled;
    /// <summary>
    /// Native pointer last passed to SetBackBuffer, compared so that presenting the same surface
    /// again skips rebinding.
    /// </summary>
    private nint _boundSurfacePointer;
    public string LastFailure { get; private set; } = string.Empty;

    public GpuFramePresenter(nint windowHandle)
    {
        _windowHandle = windowHandle;
    }

    /// <summary>
    /// ReleaseSurfaces drops the D3DImage and a later rebuild creates a new one, so a previously
    /// read value may not be the instance being updated.
    /// </summary>
    public ImageSource ImageSource => _image;

    public long PresentedFrames { get; private set; }
    public bool UsingD3D11Upload { get; private set; }
    public bool D3D11UploadDisabled => _d3d11UploadDisabled;
    public int D3D11UploadFailures => _d3d11UploadFailures;
    private readonly record struct SharedTextureSlot(IDirect3DTexture9 Texture, IDirect3DSurface9 Surface)
    {
        public IDirect3DTexture9 Texture { get; init; } = Texture;
        public IDirect3DSurface9 Surface { get; init; } = Surface;
    }

    /// <summary>
    /// Tries the D3D11 ring first when the policy allows it and it is not disabled; if that setup
    /// returns false, it falls through to building the D3D9 surfaces and reports whether all four
    /// objects exist. Exceptions get a prewarm_ prefix in LastFailure and release all surfaces.
    /// </summary>
    public bool TryPrewarm(int width, int height)
    {
        if (_disposed || width <= 0 || height <= 0)
        {
            return false;
        }

        try
        {
            if (SafeVideoFeaturePolicy.D3D11UploadEnabled
                && !_d3d11UploadDisabled
                && EnsureD3D11UploadResources(width, height))
            {
                LastFailure = string.Empty;
                return true;
            }

            EnsureResources(width, height);
            LastFailure = string.Empty;
            return _device != null
                && _uploadSurface != null
                && _renderSurface != null
                && _image != null;
        }
        catch (Exception ex) when (ex is SharpGenException or InvalidOperationException or COMException)
        {
            LastFailure = "prewarm_" + ex.GetType().Name;
            ReleaseSurfaces();
            return false;
        }
    }

    /// <summary>
    /// Pins the array so its address stays fixed while the pointer overload copies from it; the
    /// array length bounds the source size check.
    /// </summary>
    public unsafe GpuFramePresentResult TryPresent(byte[] pixels, int sourceStride, int width, int height)
    {
        if (pixels is null)
        {
            return GpuFramePresentResult.Failed;
        }

        fixed (byte* sourcePtr = pixels)
        {
            return TryPresent((nint)sourcePtr, pixels.Length, sourceStride, width, height);
        }
    }

    public unsafe GpuFramePresentResult TryPresent(nint sourceAddress, int sourceLength, int sourceStride, int width, int height)
    {
        // A stride must cover width*4 bytes; the checked multiplication throws OverflowException
        // instead of wrapping for huge widths.
        if (_disposed || sourceAddress == nint.Zero || width <= 0 || height <= 0 || sourceStride < checked(width * 4))
        {
            return GpuFramePresentResult.Failed;
        }

        // Requires a full stride for every row, including the last: 1920x1080 with stride 7680
        // needs 8,294,400 bytes.
        var copyRequired = checked(sourceStride * height);
        if (sourceLength < copyRequired)
        {
            LastFailure = "source_buffer_too_small";
            return GpuFramePresentResult.Failed;
        }

        // Presented and Deferred from the D3D11 path are returned unchanged; only Failed falls
        // back to the CPU copy within the same call.
        if (SafeVideoFeaturePolicy.D3D11UploadEnabled && !_d3d11UploadDisabled)
        {
            var uploadResult = TryPresentD3D11Upload(sourceAddress, sourceStride, width, height);
            if (uploadResult != GpuFramePresentResult.Failed)
            {
                return uploadResult;
            }
        }

        try
        {
            EnsureResources(width, height);
            if (_image is null || _device is null || _uploadSurface is null || _renderSurface is null)
            {
                _backBufferBound = false;
                LastFailure = "front_buffer_unavailable";
                return GpuFramePresentResult.Failed;
            }

            // While WPF reports the front buffer unavailable nothing is copied, and the bound flag
            // is cleared so the surface is bound again once it returns.
            if (!_image.IsFrontBufferAvailable)
            {
                _backBufferBound = false;
                LastFailure = "front_buffer_unavailable";
                return GpuFramePresentResult.Failed;
            }

            _image.Lock();
            try
            {
                // LockRect gives a CPU pointer whose Pitch can exceed width*4 because of row
                // padding, hence the separate pitch check and the two copy paths.
                LockedRectangle locked = _uploadSurface.LockRect(LockFlags.None);
                try
                {
                    var rowBytes = checked(width * 4);
                    if (locked.Pitch < rowBytes)
                    {
                        throw new InvalidOperationException("D3D9 upload pitch menor que a largura BGRA");
                    }

                    var sourcePtr = (byte*)sourceAddress;
                    var destinationPtr = (byte*)locked.DataPointer;
                    // A single bulk copy is used only when both sides are tightly packed.
                    // Otherwise rows are copied one by one: with width 1000, rowBytes is 4000, and
                    // with stride 4096 and pitch 4032 row y is read at y*4096 and written at
                    // y*4032.
                    if (sourceStride == rowBytes && locked.Pitch == rowBytes)
                    {
                        checked
                        {
                            Buffer.MemoryCopy(sourcePtr, destinationPtr, (long)rowBytes * height, (long)rowBytes * height);
                        }
                    }
                    else
                    {
                        for (var y = 0; y < height; y++)
                        {
                            Buffer.MemoryCopy(
                                sourcePtr + ((nint)y * sourceStride),
                                destinationPtr + ((nint)y * locked.Pitch),
                                rowBytes,
                                rowBytes);
                        }
                    }
                }
                finally
                {
                    // Unlocking in finally keeps the surface from staying locked if a copy throws.
                    _uploadSurface.UnlockRect();
                }

                // GPU copy from the system-memory surface into the default-pool render target,
                // covering the full frame at the origin.
                _device.UpdateSurface(
                    _uploadSurface,
                    new Vortice.Direct3D9.Rect(0, 0, width, height),
                    _renderSurface,
                    new Int2(0, 0));

                // The CPU path always reuses one render target, so binding happens once per set of
                // surfaces and later frames only add a dirty rect.
                if (!_backBufferBound)
                {
                    _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _renderSurface.NativePointer, enableSoftwareFallback: true);
                    _boundSurfacePointer = _renderSurface.NativePointer;
                    _backBufferBound = true;
                }

                _image.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                _image.Unlock();
            }

            UsingD3D11Upload = false;
            LastFailure = string.Empty;
            PresentedFrames++;
            return GpuFramePresentResult.Presented;
        }
        catch (Exception ex) when (ex is SharpGenException or InvalidOperationException or COMException)
        {
            // A failure tears down everything, including the D3D11 ring and shared textures, and
            // EnsureResources rebuilds on the next call.
            LastFailure = ex.GetType().Name;
            ReleaseSurfaces();
            return GpuFramePresentResult.Failed;
        }
    }

    /// <summary>
    /// Returns Deferred when every ring slot is busy or the fence has not signalled within 4 ms,
    /// and Failed when resources are missing or a handled exception occurs.
    /// </summary>
    private GpuFramePresentResult TryPresentD3D11Upload(nint sourceAddress, int sourceStride, int width, int height)
    {
        try
        {
            if (!EnsureD3D11UploadResources(width, height)
                || _uploadContext11 is null
                || _image is null
                || !_image.IsFrontBufferAvailable)
            {
                return GpuFramePresentResult.Failed;
            }

            var slotIndex = FindAvailableD3D11UploadSlot();
            if (slotIndex < 0)
            {
                // Somente "anel ocupado": o chamador decide o adiamento.
                LastFailure = "d3d11_upload_ring_busy";
                return GpuFramePresentResult.Deferred;
            }

            var slot = _uploadSlots11[slotIndex];
            if (slot.Texture11 is null || slot.Surface9 is null)
            {
                return GpuFramePresentResult.Failed;
            }

            _image.Lock();
            try
            {
                // The null box updates the whole subresource, so the texture's size decides how
                // many rows are read, using sourceStride as the row pitch; the depth pitch is 0
                // for a 2D texture.
                _uploadContext11.UpdateSubresource(slot.Texture11, 0, null, sourceAddress, checked((uint)sourceStride), 0);
                // The query is ended after the copy, so its completion means the upload for this
                // slot has finished.
                var fence = _uploadFences11[slotIndex];
                if (fence is not null)
                {
                    _uploadContext11.End(fence);
                    _uploadFencePending11[slotIndex] = true;
                }

                // Flush submits the commands so the query can complete, because polling uses
                // DoNotFlush.
                _uploadContext11.Flush();
                // On timeout the slot stays pending and _nextUploadSlot11 is not advanced; the
                // next search re-polls this slot first and moves to another one if it is still
                // busy.
                if (!WaitForD3D11UploadCompletion(slotIndex, maxWaitMs: 4))
                {
                    // Usa outro slot ou adia; nao esperar a GPU de modo prolongado.
                    LastFailure = "d3d11_upload_fence_timeout";
                    return GpuFramePresentResult.Deferred;
                }
                // Slots rotate, so consecutive frames normally land on different surfaces and
                // rebind each time.
                if (!_backBufferBound || _boundSurfacePointer != slot.Surface9.NativePointer)
                {
                    _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, slot.Surface9.NativePointer, enableSoftwareFallback: true);
                    _boundSurfacePointer = slot.Surface9.NativePointer;
                    _backBufferBound = true;
                }

                _image.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                _image.Unlock();
            }

            // With three slots and slot 2 presented, the next search starts at 0.
            _nextUploadSlot11 = (slotIndex + 1) % _uploadSlots11.Length;
            _d3d11UploadFailures = 0;
            UsingD3D11Upload = true;
            LastFailure = string.Empty;
            PresentedFrames++;
            return GpuFramePresentResult.Presented;
        }
        catch (Exception ex) when (ex is SharpGenException or InvalidOperationException or COMException)
        {
            // Each exception counts toward the three-strike limit, and ReleaseSurfaces also
            // discards the CPU-path surfaces and the D3DImage.
            UsingD3D11Upload = false;
            LastFailure = "d3d11_upload_" + ex.GetType().Name;
            _d3d11UploadFailures++;
            ReleaseSurfaces();
            if (_d3d11UploadFailures >= 3)
            {
                _d3d11UploadDisabled = true;
            }

            return GpuFramePresentResult.Failed;
        }
    }

    /// <summary>
    /// Polls the slot's event query until GetData returns Ok or maxWaitMs has passed, spinning
    /// briefly and yielding between polls; a slot without a fence counts as complete.
    /// </summary>
    private bool WaitForD3D11UploadCompletion(int slotIndex, int maxWaitMs)
    {
        if (_uploadContext11 is null)
        {
            return false;
        }

        var fence = _uploadFences11[slotIndex];
        if (fence is null)
        {
            _uploadFencePending11[slotIndex] = false;
            return true;
        }

        var started = Stopwatch.GetTimestamp();
        while (true)
        {
            // DoNotFlush, because the caller has already flushed after ending the query.
            var result = _uploadContext11.GetData(fence, nint.Zero, 0u, AsyncGetDataFlags.DoNotFlush);
            if (result.Code == Result.Ok.Code)
            {
                _uploadFencePending11[slotIndex] = false;
                return true;
            }

            var elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (elapsedMs >= maxWaitMs)
            {
                return false;
            }

            Thread.SpinWait(32);
            Thread.Yield();
        }
    }

    /// <summary>
    /// Checks slots in ring order from _nextUploadSlot11 (for example 2, 0, 1 when it is 2). A slot
    /// is free if it is not pending, has no fence, or its fence has signalled. Returns -1 when
    /// there is no context or all three are still busy.
    /// </summary>
    private int FindAvailableD3D11UploadSlot()
    {
        if (_uploadContext11 is null)
        {
            return -1;
        }

        for (var offset = 0; offset < _uploadSlots11.Length; offset++)
        {
            var candidate = (_nextUploadSlot11 + offset) % _uploadSlots11.Length;
            if (!_uploadFencePending11[candidate])
            {
                return candidate;
            }

            var fence = _uploadFences11[candidate];
            if (fence is null)
            {
                _uploadFencePending11[candidate] = false;
                return candidate;
            }

            var result = _uploadContext11.GetData(fence, nint.Zero, 0u, AsyncGetDataFlags.DoNotFlush);
            if (result.Code == Result.Ok.Code)
            {
                _uploadFencePending11[candidate] = false;
                return candidate;
            }
        }

        return -1;
    }

    /// <summary>
    /// Detaches the D3DImage only when its bound surface belongs to the ring, then disposes each
    /// slot's fence, D3D9 surface, D3D9 texture and D3D11 texture, and resets the slot to default.
    /// </summary>
    private void ReleaseD3D11UploadSurfaces()
    {
        if (_boundSurfacePointer != nint.Zero
            && _uploadSlots11.Any(slot => slot.Surface9 is not null && slot.Surface9.NativePointer == _boundSurfacePointer)
            && _image is not null)
        {
            try
            {
                _image.Lock();
                try
                {
                    // A zero pointer detaches the back buffer; InvalidOperationException is
                    // swallowed so the teardown below still runs.
                    _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, nint.Zero);
                }
                finally
                {
                    _image.Unlock();
                }
            }
            catch (InvalidOperationException)
            {
            }

            _backBufferBound = false;
            _boundSurfacePointer = nint.Zero;
        }

        for (var index = 0; index < _uploadSlots11.Length; index++)
        {
            _uploadFences11[index]?.Dispose();
            _uploadFences11[index] = null;
            _uploadFencePending11[index] = false;
            _uploadSlots11[index].Surface9?.Dispose();
            _uploadSlots11[index].Texture9?.Dispose();
            _uploadSlots11[index].Texture11?.Dispose();

            _uploadSlots11[index] = default;
        }

        _nextUploadSlot11 = 0;
        UsingD3D11Upload = false;
    }

    /// <summary>
    /// Presents a texture written elsewhere without copying. The handle is opened once as a D3D9
    /// texture, cached, and its level-0 surface is bound. A size change releases every surface,
    /// including the cache.
    /// </summary>
    public bool TryPresentSharedTexture(nint sharedHandle, int width, int height)
    {
        if (_disposed || sharedHandle == nint.Zero || width <= 0 || height <= 0)
        {
            return false;
        }

        try
        {
            if (_device is null)
            {
                CreateDevice();
            }

            if (_device is null)
            {
                throw new InvalidOperationException("Dispositivo D3D9 indisponivel");
            }

            // A resize clears the shared-texture cache too, so each handle is reopened at the new
            // size.
            if (_width != width || _height != height)
            {
                ReleaseSurfaces();
            }

            _image ??= new D3DImage();
            _width = width;
            _height = height;

            if (!_image.IsFrontBufferAvailable)
            {
                _backBufferBound = false;
                _boundSurfacePointer = nint.Zero;
                LastFailure = "front_buffer_unavailable";
                return false;
            }

            if (!_sharedTextures.TryGetValue(sharedHandle, out var slot))
            {
                // Passing a nonzero shared handle by reference with Pool.Default makes D3D9Ex open
                // the existing shared resource rather than create a new one.
                var texturePtr = sharedHandle;
                var texture = _device.CreateTexture(
                    (uint)width,
                    (uint)height,
                    1,
                    TextureUsage.RenderTarget,
                    Format.A8R8G8B8,
                    Pool.Default,
                    ref texturePtr);
                var surface = texture.GetSurfaceLevel(0);
                slot = new SharedTextureSlot(texture, surface);
                _sharedTextures.Add(sharedHandle, slot);
            }

            _image.Lock();
            try
            {
                if (!_backBufferBound || _boundSurfacePointer != slot.Surface.NativePointer)
                {
                    _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, slot.Surface.NativePointer, enableSoftwareFallback: true);
                    _boundSurfacePointer = slot.Surface.NativePointer;
                    _backBufferBound = true;
                }

                _image.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                _image.Unlock();
            }

            LastFailure = string.Empty;
            PresentedFrames++;
            return true;
        }
        catch (Exception ex) when (ex is SharpGenException or InvalidOperationException or COMException)
        {
            // Unlike the other paths, a failure here keeps the surfaces and only clears the
            // binding state so the next call rebinds.
            LastFailure = "shared_" + ex.GetType().Name;
            _backBufferBound = false;
            _boundSurfacePointer = nint.Zero;
            return false;
        }
    }

    /// <summary>
    /// Creates the device lazily and rebuilds the CPU-path surfaces only when one is missing or the
    /// size changed; the fresh D3DImage means the back buffer must be bound again.
    /// </summary>
    private void EnsureResources(int width, int height)
    {
        if (_device is null)
        {
            CreateDevice();
        }

        if (_uploadSurface is not null && _renderSurface is not null && _width == width && _height == height)
        {
            return;
        }

        ReleaseSurfaces();

        if (_device is null)
        {
            throw new InvalidOperationException("Dispositivo D3D9 indisponivel");
        }

        // A8R8G8B8 stores bytes as B, G, R, A in memory on little-endian, matching the BGRA32
        // input, so rows are copied without conversion.
        _uploadSurface = _device.CreateOffscreenPlainSurface(
            (uint)width,
            (uint)height,
            Format.A8R8G8B8,
            Pool.SystemMemory);

        // Non-lockable render target: CPU data reaches it only through UpdateSurface from the
        // staging surface.
        _renderSurface = _device.CreateRenderTarget(
            (uint)width,
            (uint)height,
            Format.A8R8G8B8,
            MultisampleType.None,
            0,
            false);

        _image = new D3DImage();
        _width = width;
        _height = height;
        _backBufferBound = false;
    }

    /// <summary>
    /// Output goes through D3DImage rather than Present, so a 1x1 windowed back buffer is enough.
    /// The device is created with Multithreaded and FpuPreserve, trying hardware vertex processing
    /// first and retrying with software vertex processing if that throws.
    /// </summary>
    private void CreateDevice()
    {
        _direct3D = D3D9.Direct3DCreate9Ex();
        var presentParams = new PresentParameters
        {
            BackBufferWidth = 1,
            BackBufferHeight = 1,
            BackBufferFormat = Format.Unknown,
            BackBufferCount = 1,
            MultiSampleType = MultisampleType.None,
            SwapEffect = SwapEffect.Discard,
            DeviceWindowHandle = _windowHandle,
            Windowed = true,
            EnableAutoDepthStencil = false,
            PresentationInterval = PresentInterval.Immediate
        };

        var flags = CreateFlags.Multithreaded | CreateFlags.FpuPreserve;
        try
        {
            _device = _direct3D.CreateDeviceEx(
                0,
                DeviceType.Hardware,
                _windowHandle,
                flags | CreateFlags.HardwareVertexProcessing,
                presentParams);
        }
        catch (SharpGenException)
        {
            _device = _direct3D.CreateDeviceEx(
                0,
                DeviceType.Hardware,
                _windowHandle,
                flags | CreateFlags.SoftwareVertexProcessing,
                presentParams);
        }
    }

    /// <summary>
    /// Detaches the back buffer, releases the D3D11 ring, drops the D3DImage, disposes cached
    /// shared textures and both CPU-path surfaces, and zeroes the size. The D3D9 device and the
    /// D3D11 device and context are kept.
    /// </summary>
    private void ReleaseSurfaces()
    {
        if (_image is not null)
        {
            try
            {
                _image.Lock();
                try
                {
                    _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, nint.Zero);
                }
                finally
                {
                    _image.Unlock();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        _backBufferBound = false;
        _boundSurfacePointer = nint.Zero;
        ReleaseD3D11UploadSurfaces();
        _image = null;

        foreach (var slot in _sharedTextures.Values)
        {
            slot.Surface.Dispose();
            slot.Texture.Dispose();
        }

        _sharedTextures.Clear();
        _renderSurface?.Dispose();
        _renderSurface = null;
        _uploadSurface?.Dispose();
        _uploadSurface = null;
        _width = 0;
        _height = 0;
    }

    /// <summary>
    /// Safe to call repeatedly; after the first call _disposed makes every Try method return
    /// failure before touching any resource.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ReleaseSurfaces();
        _uploadContext11?.Dispose();
        _uploadContext11 = null;
        _uploadDevice11?.Dispose();
        _uploadDevice11 = null;
        _device?.Dispose();
        _device = null;
        _direct3D?.Dispose();
        _direct3D = null;
    }
}

internal static class HardwareIdValidation
{
    /// <summary>
    /// Placeholder and sentinel values matched after trimming and ignoring case.
    /// </summary>
    private static readonly HashSet<string> JunkValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "",
        "none",
        "n/a",
        "na",
        "null",
        "Default string",
        "To be filled by O.E.M.",
        "System Serial Number",
        "Not Specified",
        "Not Applicable",
        "unknown",
        "000000000000",
        "0123456789",
        "1234567890",
        "00000000-0000-0000-0000-000000000000",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"
    };

    /// <summary>
    /// Blank or whitespace input is junk. Otherwise the trimmed text is looked up in the set, then
    /// checked again with dashes and spaces removed.
    /// </summary>
    public static bool IsJunk(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var trimmed = value.Trim();
        if (JunkValues.Contains(trimmed))
        {
            return true;
        }

        // "FFFF FFFF" becomes "FFFFFFFF", and "- -" becomes empty, which the next check also
        // treats as junk.
        var normalized = trimmed.Replace("-", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal);
        if (normalized.Length == 0)
        {
            return true;
        }

        // Only '0', 'F' and 'f' count, so "0000-0000" is junk but "00A0" is not.
        if (normalized.All(c => c == '0' || c == 'F' || c == 'f'))
        {
            return true;
        }

        return false;
    }
}
