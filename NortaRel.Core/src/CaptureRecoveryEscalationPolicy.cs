namespace NortaRel.Core;

/// <summary>
/// Decides when a capture-recovery episode has to be closed and how an
/// individual recovery attempt should escalate.
/// </summary>
public static class CaptureRecoveryEscalationPolicy
{
    /// <summary>
    /// Continuous real-frame time after which a recovery episode is considered
    /// complete.
    /// </summary>
    public const int SustainedRecoveryMs = 3000;

    /// <summary>
    /// A restart that did not stick escalates from a plain reinitialize to a
    /// full backend switch from this attempt on.
    /// </summary>
    public const int ForceBackendSwitchFromAttempt = 2;

    public static bool ShouldCloseEpisode(int attempts, long sustainedFrameMs)
    {
        // An episode with no attempts never closes, however long frames have been flowing.
        return attempts > 0 && sustainedFrameMs >= SustainedRecoveryMs;
    }

    public static CaptureRecoveryAction ActionForAttempt(int attempt)
    {
        // Attempts 0 and 1 reinitialize the current backend; attempt 2 and later force a backend
        // switch.
        return attempt < ForceBackendSwitchFromAttempt
            ? CaptureRecoveryAction.RecoverCurrentBackend
            : CaptureRecoveryAction.ForceBackendSwitch;
    }
}
