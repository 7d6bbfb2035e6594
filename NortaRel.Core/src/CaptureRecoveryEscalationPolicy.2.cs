namespace NortaRel.Core;

/// <summary>
/// After a recovery action, a healthy frame does not erase the episode immediately.
/// Lock/DWM/encoder-reset retries can make one pipeline look alive for a single frame
/// while actually cycling forever. Health must be sustained long enough to prove the
/// selected capture backend produced acceptable frames before the attempt counter resets.
/// </summary>
public static class CaptureRecoveryEscalationPolicy
{
    public const int SustainedRecoveryMs = 3_000;

    /// <summary>Attempt number where recovery may escalate from the current backend to a forced backend switch.</summary>
    public const int ForceBackendSwitchFromAttempt = 2;

    /// <summary>
    /// Closes the episode only when an attempt happened and no new one followed within 3 s; zero
    /// attempts means there is nothing to close.
    /// </summary>
    public static bool ShouldCloseEpisode(int attempts, long msSinceLastRecoveryAttempt)
        => attempts > 0 && msSinceLastRecoveryAttempt >= SustainedRecoveryMs;

    /// <summary>
    /// Attempt 0 and 1 retry the current backend; attempt 2 onward forces a backend switch.
    /// </summary>
    public static CaptureRecoveryAction ActionForAttempt(int attempt)
        => attempt < ForceBackendSwitchFromAttempt
            ? CaptureRecoveryAction.RecoverCurrentBackend
            : CaptureRecoveryAction.ForceBackendSwitch;
}

/// <summary>
/// Healthy evidence is only trusted once it has remained continuous for
/// <see cref="CaptureRecoveryEscalationPolicy.SustainedRecoveryMs"/>.
/// </summary>
public sealed class CaptureRecoveryStabilityTracker
{
    private long _healthySinceTickMs;

    public void Reset() => Interlocked.Exchange(ref _healthySinceTickMs, 0);

    public bool ObserveHealthyCapture(long nowTickMs)
    {
        var start = Interlocked.Read(ref _healthySinceTickMs);
        // Zero means no healthy streak; a clock earlier than the start also restarts the streak,
        // so the first healthy frame always returns false.
        if (start <= 0 || nowTickMs < start)
        {
            Interlocked.Exchange(ref _healthySinceTickMs, nowTickMs);
            return false;
        }

        // True only after 3 s of uninterrupted health since the first healthy observation.
        return nowTickMs - start >= CaptureRecoveryEscalationPolicy.SustainedRecoveryMs;
    }
}
