/*
 * Keeps latency statistics per stage. Record feeds a 1 ms histogram plus a count, sum and max, all
 * updated lock-free. Every 3 s the first recording thread past the interval writes a line to
 * perf.log, stores a snapshot per stage and zeroes the counters. Snapshot reads the live figures
 * and falls back to the stored snapshot right after a reset. An AppContext switch or a test
 * override gates detailed collection, while the last "net.rtt_ms" value is always kept.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace NortaRel.Core;

internal static class PerfCounter
{
    private sealed class Stage
    {
        public long Count;
        public long SumMs;
        public int MaxMs;
        public PerfCounterSnapshot LastCompletedSnapshot;
        /// <summary>
        /// Bucket i holds samples from i up to i+1 ms. The last bucket collects everything at
        /// 10,000 ms or above.
        /// </summary>
        public readonly int[] Buckets = new int[MaxTrackedMilliseconds + 1];
        public readonly object SnapshotLock = new();
    }
    private static readonly ConcurrentDictionary<string, Stage> _stages = new();
    private static readonly Stopwatch _reportTimer = Stopwatch.StartNew();
    private static readonly string _logFile = LogHelper.GetPath("perf.log");
    internal const int MaxTrackedMilliseconds = 10_000;
    private const int NUM_BUCKETS = MaxTrackedMilliseconds + 1;
    private const int REPORT_INTERVAL_MS = 3000;
    private const string RttStage = "net.rtt_ms";

    /// <summary>
    /// The double is stored as long bits so that Interlocked can read and write it atomically. -1
    /// means no RTT has been recorded yet.
    /// </summary>
    private static long _lastRttBits = BitConverter.DoubleToInt64Bits(-1);

    internal static bool DetailedEnabled
    {
        get
        {
            var forced = Volatile.Read(ref _detailedOverride);
            // The test override, when set, takes priority over the AppContext switch.
            if (forced >= 0) return forced != 0;
            return AppContext.TryGetSwitch(
                "NortaRel.EnableDetailedPerfCounters", out var enabled) && enabled;
        }
    }

    internal static void SetDetailedEnabledForTests(bool? enabled)
        => Volatile.Write(ref _detailedOverride, enabled is null ? -1 : enabled.Value ? 1 : 0);

    // -1 = usar o switch; senao forca a flag (so em teste).
    private static int _detailedOverride = -1;

    public static double LastValue(string stage)
    {
        if (string.Equals(stage, RttStage, StringComparison.Ordinal))
            return BitConverter.Int64BitsToDouble(Interlocked.Read(ref _lastRttBits));
        // Returns -1.0 when detailed counters are off or the stage has no value yet.
        return DetailedEnabled && _lastValues.TryGetValue(stage, out var v) ? v : -1.0;
    }

    public static void Record(string stage, double ms)
    {
        if (ms < 0) ms = 0;
        if (string.Equals(stage, RttStage, StringComparison.Ordinal))
            Interlocked.Exchange(ref _lastRttBits, BitConverter.DoubleToInt64Bits(ms));
        if (!DetailedEnabled) return;
        _lastValues[stage] = ms;
        var s = _stages.GetOrAdd(stage, _ => new Stage());
        var bucket = BucketIndex(ms);
        Interlocked.Increment(ref s.Buckets[bucket]);
        Interlocked.Increment(ref s.Count);
        // The sum keeps only whole milliseconds, so 2.7 ms adds 2.
        Interlocked.Add(ref s.SumMs, (long)ms);
        // Values are capped before the int cast so that huge values do not overflow.
        var candidate = ms >= int.MaxValue ? int.MaxValue : (int)ms;
        int prev;
        // The compare-exchange retries only while the candidate still exceeds the stored max, so
        // concurrent recorders can only raise it.
        do { prev = s.MaxMs; } while (candidate > prev
            && Interlocked.CompareExchange(ref s.MaxMs, candidate, prev) != prev);

        // Double-checked: the cheap unlocked test skips the lock on most calls, and the recheck
        // under the lock lets only one thread report per interval, on its own recording call.
        if (_reportTimer.ElapsedMilliseconds >= REPORT_INTERVAL_MS)
        {
            lock (_reportTimer)
            {
                if (_reportTimer.ElapsedMilliseconds >= REPORT_INTERVAL_MS)
                {
                    Report();
                    _reportTimer.Restart();
                }
            }
        }
    }

    public static Timer Time(string stage) => new Timer(stage);

    public static PerfCounterSnapshot Snapshot(string stage)
    {
        if (!DetailedEnabled)
            return default;
        if (!_stages.TryGetValue(stage, out var s))
            return default;
        var total = Interlocked.Read(ref s.Count);
        if (total > 0)
        {
            var sum = Interlocked.Read(ref s.SumMs);
            return new PerfCounterSnapshot(
                total,
                sum / (double)total,
                Percentile(s.Buckets, total, 0.50),
                Percentile(s.Buckets, total, 0.95),
                Percentile(s.Buckets, total, 0.99),
                Volatile.Read(ref s.MaxMs),
                LastValue(stage));
        }
        // The count is zero right after Report resets it, so readers get the previous interval's
        // figures instead of an empty result.
        lock (s.SnapshotLock)
            return s.LastCompletedSnapshot;
    }

    /// <summary>Timer descartavel por uso: mede o tempo entre a construcao e o Dispose.</summary>
    public readonly struct Timer : IDisposable
    {
        private readonly string _stage;
        private readonly long _startTicks;

        public Timer(string stage)
        {
            _stage = stage;
            _startTicks = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency.
            var ms = (Stopwatch.GetTimestamp() - _startTicks)
                * 1000.0 / Stopwatch.Frequency;
            Record(_stage, ms);
        }
    }

    private static void Report()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("perf: ");
        foreach (var kv in _stages)
        {
            var s = kv.Value;
            var count = Interlocked.Read(ref s.Count);
            if (count == 0) continue;
            var sum = Interlocked.Read(ref s.SumMs);
            var avg = sum / (double)count;
            var p50 = Percentile(s.Buckets, count, 0.50);
            var p95 = Percentile(s.Buckets, count, 0.95);
            var p99 = Percentile(s.Buckets, count, 0.99);
            var max = s.MaxMs;
            lock (s.SnapshotLock)
                s.LastCompletedSnapshot = new PerfCounterSnapshot(
                    count, avg, p50, p95, p99, max, LastValue(kv.Key));
            // The rate divides by the nominal 3 s, not by the time that actually elapsed.
            var rate = count / (REPORT_INTERVAL_MS / 1000.0);
            if (kv.Key.EndsWith("_kb", StringComparison.Ordinal))
            {
                // For "_kb" stages the samples are kilobytes, so 300 KB over the interval gives
                // 300*8/3 = 800 kbps.
                var kbps = sum * 8.0 / (REPORT_INTERVAL_MS / 1000.0);
                sb.Append(FormattableString.Invariant($"{kv.Key}[n={count} {kbps:F0}kbps avg={avg:F1}KB p95={p95}KB max={max}KB] "));
            }
            else if (kv.Key.StartsWith("net.", StringComparison.Ordinal))
                sb.Append(FormattableString.Invariant($"{kv.Key}[n={count} avg={avg:F1} p50={p50} p95={p95} max={max}] "));
            else
                sb.Append(FormattableString.Invariant($"{kv.Key}[n={count} {rate:F0}/s avg={avg:F1} p50={p50} p95={p95} max={max}] "));
            Array.Clear(s.Buckets);
            Interlocked.Exchange(ref s.Count, 0);
            Interlocked.Exchange(ref s.SumMs, 0);
            Interlocked.Exchange(ref s.MaxMs, 0);
        }
        // Logging errors are swallowed so that a failing log write never makes Record throw.
        try { LogHelper.Write(_logFile, sb.ToString()); } catch { }
    }

    internal static int BucketIndex(double ms)
    {
        // NaN and values of zero or less go into bucket 0.
        if (double.IsNaN(ms) || ms <= 0) return 0;
        if (ms >= MaxTrackedMilliseconds) return MaxTrackedMilliseconds;
        return (int)ms;
    }

    internal static int Percentile(int[] buckets, long total, double p)
    {
        if (buckets is null || buckets.Length == 0 || total <= 0) return 0;
        // The target rank is ceil(total*p), with a minimum of 1. With 10 samples and p 0.95 the
        // target is 10, and the result is the first bucket where the running count reaches 10.
        var target = Math.Max(1L, (long)Math.Ceiling(total * Math.Clamp(p, 0, 1)));
        long cumulative = 0;
        for (int i = 0; i < buckets.Length; i++)
        {
            cumulative += buckets[i];
            if (cumulative >= target) return i;
        }
        // This line is reached only when the buckets sum to less than the total passed in.
        return buckets.Length - 1;
    }

    private static readonly ConcurrentDictionary<string, double> _lastValues = new();
}

internal readonly record struct PerfCounterSnapshot(
    long Count,
    double Average,
    int P50,
    int P95,
    int P99,
    int Maximum,
    double Last);
