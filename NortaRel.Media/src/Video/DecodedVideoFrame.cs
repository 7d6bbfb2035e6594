/*
 * Describes one decoded frame in one of three forms: a managed pixel array, a native buffer lease,
 * or a shared GPU texture handle. Each factory fills only the fields its form uses.
 */
namespace NortaRel.Media.Video;

public readonly record struct DecodedVideoFrame(
    byte[]? Pixels,
    NativeFrameBufferLease? NativeBuffer,
    int BufferLength,
    int Stride,
    int Width,
    int Height,
    IntPtr SharedTextureHandle,
    int GpuSlot,
    long GpuGeneration)
{
    public bool IsGpu => SharedTextureHandle != IntPtr.Zero;
    public bool IsCpu => Pixels is not null || NativeBuffer is not null;
    public bool IsNativeCpu => NativeBuffer?.Address is { } address && address != IntPtr.Zero;
    public IntPtr NativeAddress => NativeBuffer?.Address ?? IntPtr.Zero;
    /// <summary>
    /// The recorded length wins when set, because a pooled array can be longer than the frame. Cpu
    /// stores stride times height, so a stride of 7680 over 1080 rows gives 8,294,400.
    /// </summary>
    public int CpuBufferLength => BufferLength > 0 ? BufferLength : Pixels?.Length ?? 0;

    public static DecodedVideoFrame Cpu(byte[] pixels, int stride, int width, int height)
    {
        return new DecodedVideoFrame(pixels, null, checked(stride * height), stride, width, height, IntPtr.Zero, -1, 0);
    }

    public static DecodedVideoFrame CpuNative(
        NativeFrameBufferLease buffer,
        int bufferLength,
        int stride,
        int width,
        int height)
    {
        return new DecodedVideoFrame(null, buffer, bufferLength, stride, width, height, IntPtr.Zero, -1, 0);
    }

    public static DecodedVideoFrame Gpu(IntPtr sharedTextureHandle, int width, int height, int slot, long generation)
    {
        return new DecodedVideoFrame(null, null, 0, 0, width, height, sharedTextureHandle, slot, generation);
    }

    /// <summary>
    /// Copies of this struct share the same array and lease, so release only once per frame.
    /// </summary>
    public void ReleaseCpuBuffer()
    {
        if (Pixels is not null)
            FrameBufferPool.Return(Pixels);
        NativeBuffer?.Dispose();
    }
}
