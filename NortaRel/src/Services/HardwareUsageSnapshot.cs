/*
 * An immutable value holds one reading of process, GPU, garbage-collector and thread-pool usage,
 * and a shared instance stands for a reading that is not available.
 */
using System.Management;

namespace NortaRel.Services;

/// <summary>
/// SystemCpuPercent is optional and defaults to -1, the same marker Unknown uses, so callers that
/// leave it out report system CPU as unknown. As a record struct, instances compare by field
/// values.
/// </summary>
internal readonly record struct HardwareUsageSnapshot(
    double ProcessCpuPercent,
    double GpuPercent,
    double GpuDedicatedMemoryMb,
    double GpuSharedMemoryMb,
    double WorkingSetMb,
    double PrivateMemoryMb,
    double GcHeapMb,
    double GcFragmentedMb,
    double GcCommittedMb,
    double AllocatedMbPerSec,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections,
    double GcPausePercent,
    double LastGcPauseMs,
    int ProcessThreadCount,
    int HandleCount,
    int ThreadPoolThreadCount,
    long ThreadPoolPendingCount,
    double ThreadPoolCompletedPerSec,
    bool GpuCountersSupported,
    double SystemCpuPercent = -1)
{
    /// <summary>
    /// The process, GPU and system CPU percentages are -1 and GpuCountersSupported is false. Every
    /// other field is 0, so a 0 there cannot be told apart from a measured zero.
    /// </summary>
    public static HardwareUsageSnapshot Unknown { get; } = new(
        ProcessCpuPercent: -1,
        GpuPercent: -1,
        GpuDedicatedMemoryMb: 0,
        GpuSharedMemoryMb: 0,
        WorkingSetMb: 0,
        PrivateMemoryMb: 0,
        GcHeapMb: 0,
        GcFragmentedMb: 0,
        GcCommittedMb: 0,
        AllocatedMbPerSec: 0,
        Gen0Collections: 0,
        Gen1Collections: 0,
        Gen2Collections: 0,
        GcPausePercent: 0,
        LastGcPauseMs: 0,
        ProcessThreadCount: 0,
        HandleCount: 0,
        ThreadPoolThreadCount: 0,
        ThreadPoolPendingCount: 0,
        ThreadPoolCompletedPerSec: 0,
        GpuCountersSupported: false,
        SystemCpuPercent: -1);
}
