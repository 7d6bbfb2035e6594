/*
 * Wraps a byte array whose first Length bytes hold an encoded frame, together with a keyframe
 * flag, and gives the array back to FrameBufferPool exactly once on Dispose.
 */
using System;
using System.Threading;

namespace NortaRel.Media.Video;

public sealed class PooledEncodedVideoFrame : IDisposable
{
    private byte[]? _buffer;

    internal PooledEncodedVideoFrame(byte[] buffer, int length, bool isKey)
    {
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        if (length <= 0 || length > buffer.Length) throw new ArgumentOutOfRangeException(nameof(length));
        Length = length;
        IsKey = isKey;
    }

    public byte[] Buffer =>
        Volatile.Read(ref _buffer) ?? throw new ObjectDisposedException(nameof(PooledEncodedVideoFrame));

    public int Length { get; }
    public bool IsKey { get; }
    public ReadOnlySpan<byte> Span => Buffer.AsSpan(0, Length);

    public void Dispose()
    {
        // Clearing the field first means a second Dispose returns nothing, and later Buffer or
        // Span reads throw ObjectDisposedException.
        byte[]? buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null) FrameBufferPool.Return(buffer);
    }
}
