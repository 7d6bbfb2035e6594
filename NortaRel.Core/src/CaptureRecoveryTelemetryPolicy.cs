namespace NortaRel.Core;

/// <summary>
/// Decides which capture-recovery events deserve User attention. Opportunistic
/// adapter-switch noise is diagnostic-only; real recovery still uses the full
/// state machine and telemetry.
/// </summary>
public static class CaptureRecoveryTelemetryPolicy
{
    /// <summary>
    /// Retry reason emitted by the host monitor while a stream is already
    /// running just to upgrade back to DXGI when an adapter appears. This is
    /// not failed-frame recovery.
    /// </summary>
    public const string OpportunisticDxgiUpgradeReason = "dxgi_unavailable_stream_active";

    /// <summary>Local viewer status label for active recovery attempts.</summary>
    public const string RetryState = "restarting";

    /// <summary>
    /// False for opportunistic upgrades that never recovered video. Frame
    /// failures and retry attempts still notify the viewer.
    /// </summary>
    public static bool ShouldNotifyViewer(string reason)
    {
        // The match is ordinal and case-sensitive. Null or any other reason notifies the viewer.
        return !string.Equals(
            reason,
            OpportunisticDxgiUpgradeReason,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// False only for the opportunistic retry row, which would otherwise make
    /// the session look like a recovery in progress. Every other state still
    /// reports.
    /// </summary>
    public static bool ShouldReportToServer(string state, string reason)
    {
        // Every reason other than the opportunistic upgrade always reports.
        if (!string.Equals(
                reason,
                OpportunisticDxgiUpgradeReason,
                StringComparison.Ordinal))
            return true;

        // For the opportunistic reason only the "restarting" state is dropped. Its other states
        // still report.
        return !string.Equals(state, RetryState, StringComparison.Ordinal);
    }
}
