/*
 * Tracks byte progress across a multi-file transfer and turns it into snapshots with a percentage,
 * smoothed speed and ETA. Start resets the batch, then each file goes through StartFile, any
 * number of UpdateCurrent calls, and ends with CompleteCurrent or AbandonCurrent. Transferred
 * bytes are the verified sizes of completed files plus the live count for the current file, so
 * abandoned partial bytes drop out of the total. Every public method takes the same lock and
 * returns a fresh snapshot, and the Unsafe helpers expect that lock to be held.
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
    /// With no known byte total, the percentage falls back to file counts: TotalFiles 4 with
    /// CompletedFiles 1 gives 25, and with no files either it reports 100. Otherwise it is the byte
    /// ratio clamped to 0–100.
    /// </summary>
    public double Percent => TotalBytes <= 0
        ? TotalFiles > 0
            ? Math.Clamp(CompletedFiles * 100.0 / TotalFiles, 0.0, 100.0)
            : 100.0
        : Math.Clamp(TransferredBytes * 100.0 / TotalBytes, 0.0, 100.0);
}

/// <summary>
/// Aggregates backend-native per-file progress into one monotonic batch bar.
/// Completed bytes are added only after an item's size is verified externally.
/// </summary>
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
    private string _currentFileName = string.Empty;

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
            _currentFileName = string.Empty;
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot StartFile(int fileIndex, string fileName, long alreadyTransferred, long nowMs)
    {
        lock (_sync)
        {
            // The upper bound is at least 1, so Math.Clamp keeps a valid range when the batch has
            // zero files.
            _currentFileIndex = Math.Clamp(fileIndex, 0, Math.Max(1, _totalFiles));
            _currentFileName = fileName ?? string.Empty;
            _currentBytes = Math.Max(0, alreadyTransferred);
            // Moving the baseline here means bytes already present in a resumed file are not
            // counted as speed in the next UpdateCurrent.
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
            long absoluteBytes = AbsoluteUnsafe();
            long elapsedMs = nowMs - _lastSampleMs;
            long deltaBytes = absoluteBytes - _lastAbsoluteBytes;
            // Samples less than 100 ms apart leave the baseline untouched, so the next sample
            // measures over the longer interval. Speed is an exponential average: at 1000 B/s with
            // a 2000 B/s sample it becomes 1000×0.72 + 2000×0.28 = 1280.
            if (elapsedMs >= 100 && deltaBytes >= 0)
            {
                double instantBytesPerSecond = deltaBytes * 1000.0 / elapsedMs;
                _speedBytesPerSecond = _speedBytesPerSecond <= 0
                    ? instantBytesPerSecond
                    : _speedBytesPerSecond * 0.72 + instantBytesPerSecond * 0.28;
                _lastAbsoluteBytes = absoluteBytes;
                _lastSampleMs = nowMs;
            }
            else if (deltaBytes < 0)
            {
                // When the byte count went backwards, only the baseline moves and the speed keeps
                // its old value.
                _lastAbsoluteBytes = absoluteBytes;
                _lastSampleMs = nowMs;
            }
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot CompleteCurrent(long verifiedFileSize, long nowMs)
    {
        lock (_sync)
        {
            // Only the verified size counts, not the last live count, so the transferred total can
            // step up or down when a file completes.
            _completedBytes = SaturatingAdd(_completedBytes, Math.Max(0, verifiedFileSize));
            _completedFiles = Math.Min(_totalFiles, _completedFiles + 1);
            _currentBytes = 0;
            _lastAbsoluteBytes = AbsoluteUnsafe();
            _lastSampleMs = nowMs;
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot AbandonCurrent(long nowMs)
    {
        lock (_sync)
        {
            // A failed/cancelled in-file transfer is intentionally not counted;
            // the backend partial remains resumable outside the aggregate bytes.
            _currentBytes = 0;
            _lastAbsoluteBytes = AbsoluteUnsafe();
            _lastSampleMs = nowMs;
            return SnapshotUnsafe();
        }
    }

    public BatchTransferSnapshot Snapshot()
    {
        lock (_sync)
            return SnapshotUnsafe();
    }

    private BatchTransferSnapshot SnapshotUnsafe()
    {
        // Transferred is capped at the total only when a total is known, so remaining never goes
        // negative. ETA is null when there is no speed yet or no byte total, and zero once a known
        // total is reached.
        long transferred = AbsoluteUnsafe();
        if (_totalBytes > 0)
            transferred = Math.Min(transferred, _totalBytes);
        long remaining = Math.Max(0, _totalBytes - transferred);
        TimeSpan? eta =
            _speedBytesPerSecond > 0 && remaining > 0
                ? TimeSpan.FromSeconds(Math.Min(remaining / _speedBytesPerSecond, TimeSpan.MaxValue.TotalSeconds))
                : remaining == 0 && _totalBytes > 0
                    ? TimeSpan.Zero
                    : null;

        return new BatchTransferSnapshot(
            _totalBytes,
            transferred,
            remaining,
            _speedBytesPerSecond,
            eta,
            _currentFileIndex,
            _totalFiles,
            _completedFiles,
            _currentFileName);
    }

    private long AbsoluteUnsafe()
        => SaturatingAdd(_completedBytes, _currentBytes);

    /// <summary>
    /// Callers pass only non-negative right operands; for example, long.MaxValue − 5 plus 10
    /// returns long.MaxValue instead of wrapping.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
        => left <= long.MaxValue - right ? left + right : long.MaxValue;
}
