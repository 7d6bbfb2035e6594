/*
 * Keeps a fixed-size ring of recent non-negative samples with Stopwatch timestamps, a running
 * window sum, a lifetime count and a maximum, all guarded by one lock. Snapshot prunes samples
 * past the optional age limit and copies the window into a pooled array under the lock, then sorts
 * it outside the lock and reads nearest-rank percentiles. While detailed telemetry is off, Add
 * ignores input and Snapshot returns default.
 */
using System;
using System.Buffers;

namespace NortaRel.Core;

internal sealed class TelemetryDistribution
{
    private readonly double[] _values;
    private readonly long[] _timestamps;
    private readonly long _maxAgeTicks;
    private int _next;
    private int _count;
    private long _totalCount;
    private double _sum;
    private double _maximum;
    private readonly object _gate = new();

    public TelemetryDistribution(int capacity = 512, TimeSpan? maxAge = null)
    {
        // Capacity must be 16 to 8192; a null maxAge leaves _maxAgeTicks at 0, which turns age
        // pruning off.
        if (capacity is < 16 or > 8192) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (maxAge is { } configuredMaxAge && configuredMaxAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maxAge));
        _values = new double[capacity];
        _timestamps = new long[capacity];
        if (maxAge is { } retained)
        {
            // Converts the age to Stopwatch ticks, rounding up and keeping at least one tick.
            var ticks = retained.TotalSeconds * System.Diagnostics.Stopwatch.Frequency;
            if (!double.IsFinite(ticks) || ticks > long.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(maxAge));
            _maxAgeTicks = Math.Max(1, (long)Math.Ceiling(ticks));
        }
    }

    public void Add(double value) => Add(value, System.Diagnostics.Stopwatch.GetTimestamp());

    internal void Add(double value, long timestampTicks)
    {
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || timestampTicks <= 0)
            return;
        lock (_gate)
        {
            // When full, the slot at _next holds the oldest sample, so its value leaves the sum
            // before being overwritten; e.g. with capacity 16 the 17th sample replaces slot 0.
            if (_count == _values.Length) _sum -= _values[_next];
            else _count++;
            _values[_next] = value;
            _timestamps[_next] = timestampTicks;
            _next = (_next + 1) % _values.Length;
            _sum += value;
            _totalCount++;
            // _maximum is not lowered by pruning or wraparound, only by Reset or a resetting
            // snapshot.
            if (value > _maximum) _maximum = value;
        }
    }

    public TelemetryDistributionSnapshot Snapshot(bool reset = false) => Snapshot(reset, System.Diagnostics.Stopwatch.GetTimestamp());

    internal TelemetryDistributionSnapshot Snapshot(bool reset, long nowTicks)
    {
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return default;
        double[] copy;
        int count;
        long total;
        double sum;
        double maximum;
        lock (_gate)
        {
            PruneExpired(nowTicks);
            count = _count;
            total = _totalCount;
            sum = _sum;
            maximum = _maximum;
            if (count == 0)
            {
                if (reset) ResetWindowPreservingTotal();
                return new TelemetryDistributionSnapshot(0, total, 0, 0, 0, 0, 0, maximum);
            }
            copy = ArrayPool<double>.Shared.Rent(count);
            // Oldest live slot: e.g. length 16, _next 3 and count 16 give start 3, so the copy is
            // in insertion order.
            var start = (_next - count + _values.Length) % _values.Length;
            for (var index = 0; index < count; index++)
                copy[index] = _values[(start + index) % _values.Length];
            if (reset) ResetWindowPreservingTotal();
        }
        try
        {
            // The rented array may be longer than count, so only the first count entries are
            // sorted; the last of them is the window maximum.
            Array.Sort(copy, 0, count);
            return new TelemetryDistributionSnapshot(count, total, sum / count, Percentile(copy, count, 0.5), Percentile(copy, count, 0.95), Percentile(copy, count, 0.99), copy[count - 1], maximum);
        }
        finally
        {
            ArrayPool<double>.Shared.Return(copy);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            Array.Clear(_values);
            Array.Clear(_timestamps);
            _next = 0;
            _count = 0;
            _totalCount = 0;
            _sum = 0;
            _maximum = 0;
        }
    }

    private void PruneExpired(long nowTicks)
    {
        if (_maxAgeTicks <= 0 || _count == 0 || nowTicks <= 0) return;
        // Samples stamped before now minus the age limit expire; the threshold floors at 0 when
        // now is smaller than the limit.
        var threshold = nowTicks > _maxAgeTicks ? nowTicks - _maxAgeTicks : 0;
        while (_count > 0)
        {
            var oldest = (_next - _count + _values.Length) % _values.Length;
            if (_timestamps[oldest] >= threshold) break;
            _sum -= _values[oldest];
            _values[oldest] = 0;
            _timestamps[oldest] = 0;
            _count--;
        }
        if (_count == 0) _sum = 0;
    }

    private void ResetWindowPreservingTotal()
    {
        Array.Clear(_values);
        Array.Clear(_timestamps);
        _next = 0;
        _count = 0;
        _sum = 0;
        _maximum = 0;
    }

    private static double Percentile(double[] sorted, int count, double percentile)
    {
        if (count <= 0) return 0;
        // Nearest rank: with 10 samples, P50 is ceil(5)-1 = index 4 and P95 is ceil(9.5)-1 = index
        // 9, the largest.
        var rank = (int)Math.Ceiling(count * percentile) - 1;
        return sorted[Math.Clamp(rank, 0, count - 1)];
    }
}

internal readonly record struct TelemetryDistributionSnapshot(
    int WindowCount, long TotalCount, double Average, double P50, double P95, double P99,
    double WindowMaximum, double LifetimeMaximum);
