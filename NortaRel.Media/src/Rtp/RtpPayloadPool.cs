/*
 * Keeps stacks of byte arrays grouped by exact length, so retransmit payloads can be rented and
 * handed back without a new allocation each time. Lengths up to 2048 get their own bucket, and
 * each bucket holds at most 16 arrays. Larger arrays, or extras past that cap, are dropped and
 * counted as discarded. Rent gives out a pooled array of the same length if one is there, and
 * otherwise allocates a new one.
 */
using System.Collections.Concurrent;

namespace NortaRel.Media.Rtp;

/// <summary>
/// Pool compartilhado de payloads RTP usados pelo buffer de retransmissao.
/// Mantem o buffer RTX como dono dos slices antigos, mas reaproveita os arrays
/// assim que o seq fica fora da janela de 8192 entradas.
/// </summary>
internal sealed class RtpPayloadPool
{
    public static RtpPayloadPool Shared { get; } = new();

    private const int MaxCachedPayloadLength = 2048;
    private const int MaxBuffersPerBucket = 16;

    /// <summary>
    /// The index is the array length itself. Index 0 stays empty because Rent throws on zero and
    /// Return ignores empty arrays.
    /// </summary>
    private readonly Bucket?[] _buckets = new Bucket?[MaxCachedPayloadLength + 1];
    private long _created;
    private long _reused;
    private long _returned;
    private long _discarded;
    private int _prewarmed;

    /// <summary>
    /// Inicializa os buckets mais quentes para o separador ser estavel imediatamente
    /// no primeiro segundo. Executa uma unica vez por instancia.
    /// </summary>
    public void Prewarm(int buffersPerSize = MaxBuffersPerBucket)
    {
        // The flag is set before the argument is checked, so only the first call on an instance
        // does anything, whatever its argument.
        if (Interlocked.Exchange(ref _prewarmed, 1) != 0) return;
        if (buffersPerSize <= 0) return;

        int[] hotSizes = { 1188, 900, 600, 400, 300, 150, 64, 32 };
        // With the default of 16, the eight sizes below put 128 arrays in the pool.
        int count = Math.Min(buffersPerSize, MaxBuffersPerBucket);
        foreach (int size in hotSizes)
        {
            for (int i = 0; i < count; i++)
                Return(new byte[size]);
        }
    }

    public byte[] Rent(int exactLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(exactLength);

        Bucket? bucket = TryGetBucket(exactLength);
        // A pooled array comes back with the bytes it held before, so the caller must overwrite
        // all of it.
        if (bucket is not null && bucket.Buffers.TryPop(out byte[]? buffer))
        {
            Interlocked.Decrement(ref bucket.Count);
            Interlocked.Increment(ref _reused);
            return buffer;
        }

        Interlocked.Increment(ref _created);
        return new byte[exactLength];
    }

    public void Return(byte[] buffer)
    {
        if (buffer is null || buffer.Length == 0)
            return;

        Bucket? bucket = GetOrCreateBucket(buffer.Length);
        if (bucket is null)
        {
            Interlocked.Increment(ref _discarded);
            return;
        }

        while (true)
        {
            // A slot in Count is reserved by compare-exchange before the push. Racing returns
            // therefore cannot push more than 16 arrays, and a lost race simply retries.
            int current = Volatile.Read(ref bucket.Count);
            if (current >= MaxBuffersPerBucket)
            {
                Interlocked.Increment(ref _discarded);
                return;
            }

            if (Interlocked.CompareExchange(ref bucket.Count, current + 1, current) == current)
            {
                bucket.Buffers.Push(buffer);
                Interlocked.Increment(ref _returned);
                return;
            }
        }
    }

    public (long Created, long Reused, long Returned, long Discarded) Stats =>
        (
            Interlocked.Read(ref _created),
            Interlocked.Read(ref _reused),
            Interlocked.Read(ref _returned),
            Interlocked.Read(ref _discarded)
        );

    private Bucket? TryGetBucket(int length)
        => length <= MaxCachedPayloadLength ? _buckets[length] : null;

    private Bucket? GetOrCreateBucket(int length)
    {
        if (length > MaxCachedPayloadLength)
            return null;

        return _buckets[length] ??= new Bucket();
    }

    private sealed class Bucket
    {
        public int Count;
        public readonly ConcurrentStack<byte[]> Buffers = new();
    }
}
