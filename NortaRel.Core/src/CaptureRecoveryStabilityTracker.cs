using System.Threading;

namespace NortaRel.Core;

/// <summary>
/// Tracks whether a restarted capture session remains healthy long enough to
/// close a recovery episode. Captured frames are not enough by themselves:
/// DXGI can yield one desktop image and then fail before the stream remains
/// stable. Callers use the same monotonic clock for recovery and health
/// observations, so this is unaffected by host clock steps.
/// </summary>
public sealed class CaptureRecoveryStabilityTracker
{
    /// <summary>
    /// Zero means no healthy window is running.
    /// </summary>
    private long _healthySinceTickMs;

    public void Reset()
    {
        Interlocked.Exchange(ref _healthySinceTickMs, 0);
    }

    /// <summary>
    /// Records one healthy observation and returns true only after healthy
    /// operation has been continuous for at least
    /// <see cref="CaptureRecoveryEscalationPolicy.SustainedRecoveryMs"/>.
    /// </summary>
    public bool ObserveHealthyCapture(long nowTickMs)
    {
        long startedAt = Interlocked.Read(ref _healthySinceTickMs);
        // A window started at tick 0 or below reads as unstarted, so it restarts on every call.
        if (startedAt <= 0 || nowTickMs < startedAt)
        {
            // First healthy observation after reset/start, or monotonic-clock
            // anomaly: restart the healthy window at now.
            Interlocked.Exchange(ref _healthySinceTickMs, nowTickMs);
            return false;
        }

        // For example, a first healthy observation at 10,000 returns true from 13,000 on. Only
        // Reset clears the window.
        return nowTickMs - startedAt >= CaptureRecoveryEscalationPolicy.SustainedRecoveryMs;
    }
}
