using System.Windows.Interop;
using NortaRel.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D9;
using Vortice.DXGI;
using DeviceCreationFlags = Vortice.Direct3D11.DeviceCreationFlags;
using TextureUsage = Vortice.Direct3D9.Usage;

namespace NortaRel.Services;

/// <summary>What one present did: shown, put off because the upload ring is busy, or failed.</summary>
internal enum GpuFramePresentResult
{
    Failed,
    Presented,
    Deferred,
}

/// <summary>
/// The D3D11 upload path: a small D3D11 device fills shared BGRA textures that the D3D9 device
/// opens by handle, so the D3DImage shows a frame without the CPU copy into a locked surface.
/// </summary>
internal sealed partial class GpuFramePresenter
{
    /// <summary>
    /// Creates the D3D11 device and the three upload slots (shared texture, its D3D9 view and an
    /// event query as fence) for this size. A size change releases everything first, as the other
    /// paths do. Failures throw; the callers release and count them.
    /// </summary>
    private bool EnsureD3D11UploadResources(int width, int height)
    {
        if (_device is null)
        {
            CreateDevice();
        }

        if (_device is null)
        {
            return false;
        }

        if (_uploadDevice11 is null)
        {
            // BGRA support is needed for textures that D3D9 opens as A8R8G8B8.
            D3D11.D3D11CreateDevice(
                null,
                DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0 },
                out _uploadDevice11,
                out _uploadContext11).CheckError();
        }

        if (_uploadSlots11[0].Surface9 is not null && _image is not null && _width == width && _height == height)
        {
            return true;
        }

        ReleaseSurfaces();

        for (var index = 0; index < _uploadSlots11.Length; index++)
        {
            var texture11 = _uploadDevice11!.CreateTexture2D(new Texture2DDescription(
                Vortice.DXGI.Format.B8G8R8A8_UNorm,
                checked((uint)width),
                checked((uint)height),
                1,
                1,
                BindFlags.RenderTarget | BindFlags.ShaderResource,
                ResourceUsage.Default,
                CpuAccessFlags.None,
                1,
                0,
                ResourceOptionFlags.Shared));
            // The slot is stored before the D3D9 side is opened, so a failure below leaves it for
            // ReleaseSurfaces to dispose.
            _uploadSlots11[index] = new D3D11UploadSlot(texture11, null!, null!);
            nint sharedHandle;
            using (var resource = texture11.QueryInterface<IDXGIResource>())
            {
                sharedHandle = resource.SharedHandle;
            }

            if (sharedHandle == nint.Zero)
            {
                throw new InvalidOperationException("D3D11 upload texture has no shared handle");
            }

            var texture9 = _device.CreateTexture(
                (uint)width,
                (uint)height,
                1,
                TextureUsage.RenderTarget,
                Vortice.Direct3D9.Format.A8R8G8B8,
                Pool.Default,
                ref sharedHandle);
            _uploadSlots11[index] = _uploadSlots11[index] with { Texture9 = texture9 };
            _uploadSlots11[index] = _uploadSlots11[index] with { Surface9 = texture9.GetSurfaceLevel(0) };
            _uploadFences11[index] = _uploadDevice11.CreateQuery(new QueryDescription(QueryType.Event));
            _uploadFencePending11[index] = false;
        }

        _image = new D3DImage();
        _width = width;
        _height = height;
        _backBufferBound = false;
        _nextUploadSlot11 = 0;
        return true;
    }
}
