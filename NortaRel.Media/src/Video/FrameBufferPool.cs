/*
 * Rents and returns byte arrays through the shared ArrayPool while counting rents, returns,
 * outstanding buffers and bytes, their peaks, total rented bytes and the largest array. All
 * counters change through Interlocked operations, so any thread may rent or return. A snapshot
 * reads each counter on its own, not as one consistent set.
 */
using System.Buffers;

namespace NortaRel.Media.Video;

public static class FrameBufferPool
{
    private static long _rents;
    private static long _returns;
    private static long _outstandingBuffers;
    private static long _outstandingBytes;
    private static long _peakOutstandingBuffers;
    private static long _peakOutstandingBytes;
    private static long _totalRentedBytes;
    private static long _largestBufferBytes;

    public static byte[] Rent(int minimumSize)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(minimumSize);
        // The array's real length is counted because it can exceed minimumSize; Return subtracts
        // that same length.
        var bytes = buffer.Length;
        var buffers = Interlocked.Increment(ref _outstandingBuffers);
        var outstanding = Interlocked.Add(ref _outstandingBytes, bytes);
        Interlocked.Increment(ref _rents);
        Interlocked.Add(ref _totalRentedBytes, bytes);
        UpdatePeak(ref _peakOutstandingBuffers, buffers);
        UpdatePeak(ref _peakOutstandingBytes, outstanding);
        UpdatePeak(ref _largestBufferBytes, bytes);
        return buffer;
    }

    public static void Return(byte[]? buffer)
    {
        if (buffer is null)
            return;
        // Arrays not obtained from Rent would still count as returns and drive the outstanding
        // counters below the true figures.
        var bytes = buffer.Length;
        ArrayPool<byte>.Shared.Return(buffer);
        Interlocked.Increment(ref _returns);
        Interlocked.Decrement(ref _outstandingBuffers);
        Interlocked.Add(ref _outstandingBytes, -bytes);
    }

    public static FrameBufferPoolTelemetrySnapshot GetTelemetrySnapshot()
    {
        return new FrameBufferPoolTelemetrySnapshot(
            Interlocked.Read(ref _rents),
            Interlocked.Read(ref _returns),
            Interlocked.Read(ref _outstandingBuffers),
            Interlocked.Read(ref _outstandingBytes),
            Interlocked.Read(ref _peakOutstandingBuffers),
            Interlocked.Read(ref _peakOutstandingBytes),
            Interlocked.Read(ref _totalRentedBytes),
            Interlocked.Read(ref _largestBufferBytes));
    }

    /// <summary>
    /// Raises location to candidate only when candidate is larger, and retries if another thread
    /// changed the value between the read and the compare-exchange. With 5 stored and a candidate
    /// of 8, a race that stores 9 makes the exchange fail; the retry reads 9 and returns.
    /// </summary>
    private static void UpdatePeak(ref long location, long candidate)
    {
        while (true)
        {
            var current = Interlocked.Read(ref location);
            if (candidate <= current)
                return;
#pragma warning disable CA1508
            var original = Interlocked.CompareExchange(ref location, candidate, current);
#pragma warning restore CA1508
            if (original == current)
                return;
        }
    }
}
