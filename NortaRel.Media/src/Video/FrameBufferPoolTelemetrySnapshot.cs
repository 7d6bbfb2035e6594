/*
 * Immutable value record that carries a frame-buffer pool's counters: rent and return totals,
 * outstanding and peak usage, cumulative rented bytes and the largest buffer size.
 */
namespace NortaRel.Media.Video;

public readonly record struct FrameBufferPoolTelemetrySnapshot(
    long Rents,
    long Returns,
    long OutstandingBuffers,
    long OutstandingBytes,
    long PeakOutstandingBuffers,
    long PeakOutstandingBytes,
    long TotalRentedBytes,
    long LargestBufferBytes);
