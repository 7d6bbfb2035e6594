/*
 * Decides from one snapshot of counters whether to turn off the async capture worker during
 * startup. No decision is made once any frame has been delivered, before 5 seconds have passed,
 * while encoded frames are queued, or while the worker has made progress within the last 2.5
 * seconds. A negative progress age counts as no recent progress. Otherwise the worker is disabled,
 * with a reason string, if it never started a frame, finished at least three frames without
 * queuing output, or has started more frames than it finished.
 */
namespace NortaRel.Core;

/// <summary>
/// Decides only whether the async capture worker should be disabled.
/// </summary>
public static class AsyncCaptureBootstrapPolicy
{
    public const long MinimumObservationMs = 5_000;
    public const long WorkerStallMs = 2_500;
    public const long MinimumCompletedAttempts = 3;

    public static AsyncCaptureBootstrapDecision Evaluate(in AsyncCaptureBootstrapSample sample)
    {
        if (sample.DeliveredFrames > 0 || sample.ElapsedMs < MinimumObservationMs)
            return AsyncCaptureBootstrapDecision.None;

        // Once an encoded frame is queued, the worker is kept.
        if (sample.EncodedQueueDepth > 0)
            return AsyncCaptureBootstrapDecision.None;

        if (sample.HasPendingWork &&
            sample.LastWorkerProgressAgeMs >= 0 && sample.LastWorkerProgressAgeMs < WorkerStallMs)
        {
            return AsyncCaptureBootstrapDecision.None;
        }

        if (sample.LastWorkerProgressAgeMs >= 0 && sample.LastWorkerProgressAgeMs < WorkerStallMs)
            return AsyncCaptureBootstrapDecision.None;

        if (sample.WorkerFramesStarted == 0)
            return new AsyncCaptureBootstrapDecision(true, "async_worker_not_started");

        // Example: 5 started, 4 completed and 0 queued yields completed_without_output, because
        // this check comes before the stall check.
        if (sample.WorkerFramesCompleted >= MinimumCompletedAttempts &&
            sample.EncodedFramesQueued == 0)
        {
            return new AsyncCaptureBootstrapDecision(true, "async_worker_completed_without_output");
        }

        if (sample.WorkerFramesStarted > sample.WorkerFramesCompleted)
            return new AsyncCaptureBootstrapDecision(true, "async_worker_stalled");

        return AsyncCaptureBootstrapDecision.None;
    }
}

public readonly record struct AsyncCaptureBootstrapSample(
    long ElapsedMs,
    long DeliveredFrames,
    long WorkerFramesStarted,
    long WorkerFramesCompleted,
    long EncodedFramesQueued,
    int EncodedQueueDepth,
    bool HasPendingWork,
    long LastWorkerProgressAgeMs);

public readonly record struct AsyncCaptureBootstrapDecision(bool DisableAsyncCapture, string Reason)
{
    /// <summary>
    /// Disable set to false with an empty reason means the worker is kept.
    /// </summary>
    public static AsyncCaptureBootstrapDecision None => new(false, string.Empty);
}
