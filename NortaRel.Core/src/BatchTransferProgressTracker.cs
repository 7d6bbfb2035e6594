/*
 * Tracks byte and file progress of a multi-file transfer and derives a smoothed speed and ETA from
 * millisecond timestamps the caller supplies. Start resets a batch; then each file goes through
 * StartFile, any number of UpdateCurrent calls, and CompleteCurrent or AbandonCurrent, with every
 * call returning a snapshot built under one lock. Transferred bytes are completed sizes plus the
 * in-flight file's bytes, and calls that jump that sum re-anchor the speed sample instead of
 * counting the jump.
 */
namespace NortaRel.Core;

public readonly record struct BatchTransferSnapshot(
    long TotalBytes,
    long TransferredBytes,
    long RemainingBytes,
    double SpeedBytesPerSecond,
    TimeSpan? Eta,
    int CurrentFileIndex,
    int TotalFiles,
    int CompletedFiles,
    string CurrentFileName)
{
    /// <summary>
    /// With a zero byte total this falls back to the completed-file ratio, and with no files either
    /// it reports 100.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? Math.Clamp(TransferredBytes * 100d / TotalBytes, 0, 100)
        : TotalFiles > 0 ? Math.Clamp(CompletedFiles * 100d / TotalFiles, 0, 100) : 100;
}

public sealed class BatchTransferProgressTracker
{
    private readonly object _sync = new();
    private long _totalBytes;
    private long _completedBytes;
    private long _currentBytes;
    private long _lastAbsoluteBytes;
    private long _lastSampleMs;
    private double _speedBytesPerSecond;
    private int _totalFiles;
    private int _completedFiles;
    private int _currentFileIndex;
    private string _currentFileName = "";

    public BatchTransferSnapshot Start(long totalBytes, int totalFiles, long nowMs)
    {
        lock (_sync)
        {
            _totalBytes = Math.Max(0, totalBytes);
            _completedBytes = 0;
            _currentBytes = 0;
            _lastAbsoluteBytes = 0;
            _lastSampleMs = nowMs;
            _speedBytesPerSecond = 0;
            _totalFiles = Math.Max(0, totalFiles);
            _completedFiles = 0;
            _currentFileIndex = 0;
            _currentFileName = "";
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot StartFile(int fileIndex, string fileName, long alreadyTransferred, long nowMs)
    {
        lock (_sync)
        {
            // The upper bound is the file count, or 1 when the batch has no files.
            _currentFileIndex = Math.Clamp(fileIndex, 0, Math.Max(1, _totalFiles));
            _currentFileName = fileName ?? "";
            _currentBytes = Math.Max(0, alreadyTransferred);
            // Re-anchoring here keeps bytes resumed via alreadyTransferred out of the next speed
            // sample.
            _lastAbsoluteBytes = AbsoluteUnsafe();
            _lastSampleMs = nowMs;
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot UpdateCurrent(long currentFileBytes, long nowMs)
    {
        lock (_sync)
        {
            _currentBytes = Math.Max(0, currentFileBytes);
            var absolute = AbsoluteUnsafe();
            // Samples under 100 ms apart leave the anchor in place, so their bytes add into the
            // next sample.
            var elapsedMs = Math.Max(0, nowMs - _lastSampleMs);
            var deltaBytes = absolute - _lastAbsoluteBytes;
            // A backwards jump only re-anchors the sample; it never feeds the
            // smoothed speed.
            if (elapsedMs >= 100 && deltaBytes >= 0)
            {
                var instant = deltaBytes * 1000d / elapsedMs;
                // The first sample is taken as is. Example: at 1000 B/s, 500 bytes in 250 ms gives
                // an instant 2000, and 1000*0.72 + 2000*0.28 = 1280 B/s.
                _speedBytesPerSecond = _speedBytesPerSecond <= 0
                    ? instant
                    : _speedBytesPerSecond * 0.72 + instant * 0.28;
                _lastAbsoluteBytes = absolute;
                _lastSampleMs = nowMs;
            }
            else if (deltaBytes < 0)
            {
                _lastAbsoluteBytes = absolute;
                _lastSampleMs = nowMs;
            }
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot CompleteCurrent(long verifiedFileSize, long nowMs)
    {
        lock (_sync)
        {
            // The verified size, not the last in-flight count, is what gets added; completed files
            // never exceed the total.
            _completedBytes = SaturatingAdd(_completedBytes, Math.Max(0, verifiedFileSize));
            _completedFiles = Math.Min(_totalFiles, _completedFiles + 1);
            _currentBytes = 0;
            // Re-anchoring absorbs any gap between the verified size and the last in-flight bytes
            // so it does not show as speed.
            _lastAbsoluteBytes = AbsoluteUnsafe();
            _lastSampleMs = nowMs;
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot AbandonCurrent(long nowMs)
    {
        lock (_sync)
        {
            _currentBytes = 0;
            _lastAbsoluteBytes = AbsoluteUnsafe();
            _lastSampleMs = nowMs;
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot Snapshot()
    {
        lock (_sync) return SnapshotUnsafe();
    }

    /// <summary>
    /// Caller must hold _sync.
    /// </summary>
    private BatchTransferSnapshot SnapshotUnsafe()
    {
        var absolute = AbsoluteUnsafe();
        // Capping at a known total keeps remaining from going negative.
        if (_totalBytes > 0)
            absolute = Math.Min(absolute, _totalBytes);
        var remaining = Math.Max(0, _totalBytes - absolute);
        // Example: 5,000,000 bytes remaining at 1,000,000 B/s gives 5 s. The ETA is zero once a
        // known total is reached, and null while speed is unknown or the total is zero.
        TimeSpan? eta = _speedBytesPerSecond > 0 && remaining > 0
            ? TimeSpan.FromSeconds(Math.Min(remaining / _speedBytesPerSecond, TimeSpan.MaxValue.TotalSeconds))
            : remaining == 0 && _totalBytes > 0 ? TimeSpan.Zero : null;
        return new BatchTransferSnapshot(
            _totalBytes, absolute, remaining, _speedBytesPerSecond,
            eta, _currentFileIndex, _totalFiles, _completedFiles,
            _currentFileName);
    }

    private long AbsoluteUnsafe() => SaturatingAdd(_completedBytes, _currentBytes);

    /// <summary>
    /// Callers pass only non-negative right operands, so long.MaxValue - right cannot overflow;
    /// larger sums stick at long.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long left, long right) =>
        left > long.MaxValue - right ? long.MaxValue : left + right;
}
