namespace NortaRel.Core;

/// <summary>
/// Opportunistic DXGI upgrades are an internal retry loop while a stream is already
/// active. They are useful to the installed manager, but they are not incidents for
/// the viewer or for the central health dashboard: every NO_FRAMES / freeze / recovered
/// counter must mean the viewer or server path actually needs attention.
/// </summary>
public static class CaptureRecoveryTelemetryPolicy
{
    public const string OpportunisticDxgiUpgradeReason = "dxgi_unavailable_stream_active";
    public const string RetryState = "restarting";

    /// <summary>
    /// A null reason is not equal to the constant, so it is notified.
    /// </summary>
    public static bool ShouldNotifyViewer(string? reason)
        => !string.Equals(
            reason,
            OpportunisticDxgiUpgradeReason,
            StringComparison.Ordinal);

    /// <summary>
    /// Only the opportunistic DXGI reason while in the restarting state is suppressed; the same
    /// reason in any other state is still reported.
    /// </summary>
    public static bool ShouldReportToServer(string? state, string? reason)
        => !string.Equals(
            reason,
            OpportunisticDxgiUpgradeReason,
            StringComparison.Ordinal)
           || !string.Equals(state, RetryState, StringComparison.Ordinal);
}
