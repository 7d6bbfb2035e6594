/*
 * Measures capture-to-completion latency per RTP timestamp using a fixed ring of entries guarded
 * by one lock. Record fills slots in rotation and overwrites the oldest once the ring is full.
 * TryComplete scans from newest to oldest, consumes the first match and converts the tick
 * difference to milliseconds.
 */
using System;

namespace NortaRel.Core;

/// <summary>
/// Matches the precise desktop-capture boundary to the one receiver
/// submit/present boundary. Bounded entries age out when a superseded frame
/// never produces a completion callback.
/// </summary>
public sealed class FrameLatencyTracker
{
    private readonly Entry[] _entries;
    private readonly object _lock = new();
    private int _next;

    public FrameLatencyTracker(int capacity = 512)
    {
        // Accepted capacities run from 16 to 8192 inclusive.
        if (capacity is < 16 or > 8_192)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _entries = new Entry[capacity];
    }

    public void Record(uint rtpTimestamp, long captureStartedTicks)
    {
        // A non-positive capture time is dropped without touching the ring, so no later completion
        // can match it.
        if (captureStartedTicks <= 0)
        {
            return;
        }

        lock (_lock)
        {
            _entries[_next] = new Entry
            {
                RtpTimestamp = rtpTimestamp,
                CaptureStartedTicks = captureStartedTicks,
                Occupied = true
            };
            // After the last slot the cursor wraps to 0, so with capacity 512 the 513th record
            // overwrites the first; this is how entries whose completion never arrives age out.
            _next = (_next + 1) % _entries.Length;
        }
    }

    public bool TryComplete(uint rtpTimestamp, out double elapsedMs)
    {
        return TryComplete(
            rtpTimestamp,
            System.Diagnostics.Stopwatch.GetTimestamp(),
            System.Diagnostics.Stopwatch.Frequency,
            out elapsedMs);
    }

    internal bool TryComplete(
        uint rtpTimestamp,
        long completedTicks,
        long frequency,
        out double elapsedMs)
    {
        elapsedMs = 0d;
        if (frequency <= 0)
        {
            return false;
        }

        lock (_lock)
        {
            for (int searched = 1; searched <= _entries.Length; searched++)
            {
                // With searched = 1 this is the most recent write; adding the length keeps the
                // index non-negative, e.g. _next 0 and capacity 16 gives 15. A repeated RTP
                // timestamp therefore resolves to its newest record.
                int index =
                    (_next - searched + _entries.Length) % _entries.Length;
                ref Entry entry = ref _entries[index];
                if (!entry.Occupied ||
                    entry.RtpTimestamp != rtpTimestamp)
                {
                    continue;
                }

                long elapsed = completedTicks - entry.CaptureStartedTicks;
                // The entry is consumed before the sign check, so a completion stamped earlier
                // than the capture still removes it and reports false.
                entry.Occupied = false;
                if (elapsed < 0)
                {
                    return false;
                }

                // For example, 30,000 ticks at a frequency of 10,000,000 gives 3 ms.
                elapsedMs = elapsed * 1000d / frequency;
                return true;
            }
        }

        return false;
    }

    public void Reset()
    {
        lock (_lock)
        {
            Array.Clear(_entries);
            _next = 0;
        }
    }

    private struct Entry
    {
        public uint RtpTimestamp;
        public long CaptureStartedTicks;
        public bool Occupied;
    }
}
