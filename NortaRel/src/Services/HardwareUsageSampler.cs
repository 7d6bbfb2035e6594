using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Samples this process's load on demand: CPU against the previous sample, memory, GC and thread
/// pool figures, the whole machine's CPU (GetSystemTimes), and the process's GPU engine use and
/// GPU memory from the Windows GPU performance counters through WMI. A GPU or system reading that
/// is not available stays -1 and the GPU counters are not queried again once WMI refuses them.
/// Rates and percentages need two samples, so the first sample reports them as -1 or 0.
/// </summary>
internal sealed class HardwareUsageSampler : IDisposable
{
    private const double Mb = 1024.0 * 1024.0;

    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    private readonly object _lock = new();
    private readonly Process _process = Process.GetCurrentProcess();
    private readonly string _gpuInstancePrefix;
    private bool _gpuCountersSupported = OperatingSystem.IsWindows();
    private bool _disposed;

    private HardwareUsageSnapshot _latest = HardwareUsageSnapshot.Unknown;
    private bool _hasPrevious;
    private long _previousTimestamp;
    private TimeSpan _previousProcessCpu;
    private long _previousAllocatedBytes;
    private long _previousCompletedWorkItems;
    private ulong _previousSystemIdle;
    private ulong _previousSystemTotal;

    public HardwareUsageSampler()
    {
        _gpuInstancePrefix = $"pid_{Environment.ProcessId}_";
    }

    /// <summary>The last sample taken; <see cref="HardwareUsageSnapshot.Unknown"/> before any.</summary>
    public HardwareUsageSnapshot Latest
    {
        get { lock (_lock) return _latest; }
    }

    /// <summary>
    /// Takes a sample and keeps it as <see cref="Latest"/>. Throws
    /// <see cref="ObjectDisposedException"/> after <see cref="Dispose"/>.
    /// </summary>
    public HardwareUsageSnapshot Sample()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            long now = Stopwatch.GetTimestamp();
            _process.Refresh();
            TimeSpan processCpu = _process.TotalProcessorTime;
            long allocated = GC.GetTotalAllocatedBytes(false);
            long completed = ThreadPool.CompletedWorkItemCount;
            bool systemTimesRead = TryReadSystemTimes(out ulong systemIdle, out ulong systemTotal);

            double processCpuPercent = -1;
            double systemCpuPercent = -1;
            double allocatedMbPerSec = 0;
            double completedPerSec = 0;
            if (_hasPrevious)
            {
                TimeSpan wall = Stopwatch.GetElapsedTime(_previousTimestamp, now);
                processCpuPercent = ProcessUsageMath.CalculateCpuPercent(
                    processCpu - _previousProcessCpu, wall, Environment.ProcessorCount);
                double seconds = wall.TotalSeconds;
                if (seconds > 0)
                {
                    allocatedMbPerSec = Math.Max(0, allocated - _previousAllocatedBytes) / Mb / seconds;
                    completedPerSec = Math.Max(0, completed - _previousCompletedWorkItems) / seconds;
                }
                // Kernel time includes idle time, so busy = total - idle over the interval.
                if (systemTimesRead && _previousSystemTotal > 0 && systemTotal > _previousSystemTotal)
                {
                    double totalDelta = systemTotal - _previousSystemTotal;
                    double idleDelta = systemIdle >= _previousSystemIdle ? systemIdle - _previousSystemIdle : 0;
                    systemCpuPercent = Math.Clamp((1.0 - idleDelta / totalDelta) * 100.0, 0, 100);
                }
            }

            var (gpuPercent, gpuDedicatedMb, gpuSharedMb) = SampleGpu();
            GCMemoryInfo gc = GC.GetGCMemoryInfo(GCKind.Any);
            ReadOnlySpan<TimeSpan> pauses = gc.PauseDurations;

            _latest = new HardwareUsageSnapshot(
                ProcessCpuPercent: processCpuPercent,
                GpuPercent: gpuPercent,
                GpuDedicatedMemoryMb: gpuDedicatedMb,
                GpuSharedMemoryMb: gpuSharedMb,
                WorkingSetMb: _process.WorkingSet64 / Mb,
                PrivateMemoryMb: _process.PrivateMemorySize64 / Mb,
                GcHeapMb: gc.HeapSizeBytes / Mb,
                GcFragmentedMb: gc.FragmentedBytes / Mb,
                GcCommittedMb: gc.TotalCommittedBytes / Mb,
                AllocatedMbPerSec: allocatedMbPerSec,
                Gen0Collections: GC.CollectionCount(0),
                Gen1Collections: GC.CollectionCount(1),
                Gen2Collections: GC.CollectionCount(2),
                GcPausePercent: gc.PauseTimePercentage,
                LastGcPauseMs: pauses.Length > 0 ? pauses[0].TotalMilliseconds : 0,
                ProcessThreadCount: _process.Threads.Count,
                HandleCount: _process.HandleCount,
                ThreadPoolThreadCount: ThreadPool.ThreadCount,
                ThreadPoolPendingCount: ThreadPool.PendingWorkItemCount,
                ThreadPoolCompletedPerSec: completedPerSec,
                GpuCountersSupported: _gpuCountersSupported,
                SystemCpuPercent: systemCpuPercent);

            _hasPrevious = true;
            _previousTimestamp = now;
            _previousProcessCpu = processCpu;
            _previousAllocatedBytes = allocated;
            _previousCompletedWorkItems = completed;
            if (systemTimesRead)
            {
                _previousSystemIdle = systemIdle;
                _previousSystemTotal = systemTotal;
            }
            return _latest;
        }
    }

    /// <summary>
    /// GPU use is taken per engine type (3D, copy, video encode …) as the sum over this process's
    /// engines of that type, and the busiest type is reported, as Task Manager does.
    /// </summary>
    private (double Percent, double DedicatedMb, double SharedMb) SampleGpu()
    {
        if (!_gpuCountersSupported) return (-1, 0, 0);
        try
        {
            var byEngineType = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            ForEachOwnGpuRow(
                "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine",
                (engine, name) =>
                {
                    int typeAt = name.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase);
                    string engineType = typeAt >= 0 ? name[typeAt..] : name;
                    double utilization = Convert.ToDouble(engine["UtilizationPercentage"] ?? 0UL);
                    byEngineType[engineType] = byEngineType.GetValueOrDefault(engineType) + utilization;
                });

            double dedicated = 0, shared = 0;
            ForEachOwnGpuRow(
                "SELECT Name, DedicatedUsage, SharedUsage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUProcessMemory",
                (adapter, _) =>
                {
                    dedicated += Convert.ToDouble(adapter["DedicatedUsage"] ?? 0UL);
                    shared += Convert.ToDouble(adapter["SharedUsage"] ?? 0UL);
                });

            double busiest = 0;
            foreach (double value in byEngineType.Values) busiest = Math.Max(busiest, value);
            return (Math.Clamp(busiest, 0, 100), dedicated / Mb, shared / Mb);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or PlatformNotSupportedException
                                       or UnauthorizedAccessException or TypeInitializationException)
        {
            _gpuCountersSupported = false;
            LogHelper.Write(_logFile, "HardwareUsageSampler: GPU counters unavailable: " + ex.Message);
            return (-1, 0, 0);
        }
    }

    /// <summary>
    /// Runs <paramref name="read"/> on each row of the GPU counter query whose instance name
    /// (passed along) belongs to this process; each row is disposed after it is read.
    /// </summary>
    private void ForEachOwnGpuRow(string query, Action<ManagementBaseObject, string> read)
    {
        using var searcher = new ManagementObjectSearcher("root\\CIMV2", query);
        using var results = searcher.Get();
        foreach (ManagementBaseObject row in results)
        {
            using (row)
            {
                string name = row["Name"] as string ?? string.Empty;
                if (!name.StartsWith(_gpuInstancePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                read(row, name);
            }
        }
    }

    private static bool TryReadSystemTimes(out ulong idle, out ulong total)
    {
        idle = total = 0;
        if (!OperatingSystem.IsWindows()) return false;
        if (!GetSystemTimes(out long idleTime, out long kernelTime, out long userTime)) return false;
        idle = (ulong)idleTime;
        total = (ulong)kernelTime + (ulong)userTime;
        return true;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _process.Dispose();
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}
