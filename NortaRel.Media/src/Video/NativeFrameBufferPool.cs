/*
 * Hands out 64-byte-aligned native memory blocks sized in whole mebibytes, and pools freed blocks
 * by capacity so later rents of the same rounded size reuse them. Rent rounds the request up,
 * tries the matching bucket, allocates on a miss, updates the shared counters and wraps the
 * pointer in a lease. Disposing or finalizing the lease calls Return, which keeps up to three
 * blocks per bucket and frees the rest. All counters are static and updated with Interlocked, but
 * the snapshot reads each one separately, so its fields can come from slightly different moments.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace NortaRel.Media.Video;

public static class NativeFrameBufferPool
{
    /// <summary>
    /// Capacities are rounded up to a multiple of this, so requests of 1 and 1,048,576 bytes share
    /// the 1,048,576 bucket.
    /// </summary>
    private const int BucketQuantumBytes = 1024 * 1024;
    private const int MaximumBuffersPerBucket = 3;

    /// <summary>
    /// Buckets are keyed by rounded capacity, and once created they are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Bucket> s_buckets = new();
    private static long s_rents, s_reuses, s_allocations, s_returns, s_frees;
    private static long s_outstandingBuffers, s_outstandingBytes, s_peakOutstandingBuffers, s_peakOutstandingBytes;

    public static unsafe NativeFrameBufferLease Rent(int minimumSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(minimumSize);
        int capacity = RoundCapacity(minimumSize);
        Bucket bucket = s_buckets.GetOrAdd(capacity, _ => new Bucket());
        IntPtr raw;
        // PooledCount is decremented only after a successful take, so it follows the buffers
        // actually held in the bag.
        if (bucket.Buffers.TryTake(out raw)) { Interlocked.Decrement(ref bucket.PooledCount); Interlocked.Increment(ref s_reuses); }
        else
        {
            raw = (IntPtr)NativeMemory.AlignedAlloc(checked((nuint)capacity), 64);
            if (raw == IntPtr.Zero) throw new InvalidOperationException("Native aligned allocation returned null.");
            Interlocked.Increment(ref s_allocations);
        }
        Interlocked.Increment(ref s_rents);
        long outstandingCount = Interlocked.Increment(ref s_outstandingBuffers);
        long outstandingBytes = Interlocked.Add(ref s_outstandingBytes, capacity);
        UpdatePeak(ref s_peakOutstandingBuffers, outstandingCount);
        UpdatePeak(ref s_peakOutstandingBytes, outstandingBytes);
        return new NativeFrameBufferLease(raw, capacity);
    }

    internal static unsafe void Return(IntPtr pointer, int capacity)
    {
        if (pointer == IntPtr.Zero || capacity <= 0) return;
        Interlocked.Increment(ref s_returns);
        Interlocked.Decrement(ref s_outstandingBuffers);
        Interlocked.Add(ref s_outstandingBytes, -capacity);
        Bucket bucket = s_buckets.GetOrAdd(capacity, _ => new Bucket());
        // Incrementing first reserves a slot before the add; if that pushes the count past three,
        // the reservation is undone and the block is freed, e.g. a fourth return into a full
        // bucket sees 4 and frees its pointer.
        if (Interlocked.Increment(ref bucket.PooledCount) <= MaximumBuffersPerBucket) bucket.Buffers.Add(pointer);
        else
        {
            Interlocked.Decrement(ref bucket.PooledCount);
            NativeMemory.AlignedFree((void*)pointer);
            Interlocked.Increment(ref s_frees);
        }
    }

    public static NativeFrameBufferPoolTelemetrySnapshot GetTelemetrySnapshot() => new(
        Interlocked.Read(ref s_rents), Interlocked.Read(ref s_reuses), Interlocked.Read(ref s_allocations), Interlocked.Read(ref s_returns), Interlocked.Read(ref s_frees),
        Interlocked.Read(ref s_outstandingBuffers), Interlocked.Read(ref s_outstandingBytes), Interlocked.Read(ref s_peakOutstandingBuffers), Interlocked.Read(ref s_peakOutstandingBytes));

    private static int RoundCapacity(int minimumSize)
    {
        // The arithmetic is done in long so sizes near int.MaxValue cannot wrap: 1,500,000 becomes
        // 2,097,152, while int.MaxValue rounds to 2,147,483,648 and throws below.
        long rounded = ((long)minimumSize + BucketQuantumBytes - 1) / BucketQuantumBytes * BucketQuantumBytes;
        if (rounded > int.MaxValue) throw new OverflowException("Native frame buffer exceeds Int32 capacity.");
        return (int)rounded;
    }

    private static void UpdatePeak(ref long location, long candidate)
    {
        while (true)
        {
            long current = Interlocked.Read(ref location);
            // The loop retries only when another thread changed the peak between the read and the
            // swap, and a candidate not above the current peak exits at once.
            if (candidate <= current || Interlocked.CompareExchange(ref location, candidate, current) == current) return;
        }
    }

    private sealed class Bucket { public ConcurrentBag<IntPtr> Buffers { get; } = new(); public int PooledCount; }
}

public sealed class NativeFrameBufferLease : IDisposable
{
    private IntPtr _pointer;
    internal NativeFrameBufferLease(IntPtr pointer, int capacity) { _pointer = pointer; Capacity = capacity; }
    public IntPtr Address => Volatile.Read(ref _pointer);
    public int Capacity { get; }

    public void Dispose()
    {
        // Swapping to zero lets exactly one of Dispose, a repeated Dispose or the finalizer return
        // the pointer, and afterwards Address reads zero.
        IntPtr pointer = Interlocked.Exchange(ref _pointer, IntPtr.Zero);
        if (pointer != IntPtr.Zero) NativeFrameBufferPool.Return(pointer, Capacity);
        GC.SuppressFinalize(this);
    }

    ~NativeFrameBufferLease() { IntPtr pointer = Interlocked.Exchange(ref _pointer, IntPtr.Zero); if (pointer != IntPtr.Zero) NativeFrameBufferPool.Return(pointer, Capacity); }
}

public readonly record struct NativeFrameBufferPoolTelemetrySnapshot(
    long Rents, long Reuses, long Allocations, long Returns, long Frees, long OutstandingBuffers, long OutstandingBytes,
    long PeakOutstandingBuffers, long PeakOutstandingBytes);
