namespace NortaRel.Core;

/// <summary>
/// Maps an update failure reason (UpdateService.LastCheckFailureReason / LastFailureReason) to the
/// status and detail of the remote update command's ack.
/// </summary>
public static class UpdateFailurePolicy
{
    /// <summary>Reason given when the machine became busy while the update was downloading.</summary>
    public const string BecameBusyDuringDownload = "became_busy_during_download";

    /// <summary>
    /// A machine that became busy postpones the command, so the server sends it again later;
    /// every other reason, and none, fails it.
    /// </summary>
    public static string AckStatus(string? reason)
        => string.Equals(reason?.Trim(), BecameBusyDuringDownload, StringComparison.Ordinal)
            ? "postponed"
            : "failed";

    /// <summary>The reason itself, or "unknown" when none was recorded.</summary>
    public static string AckDetail(string? reason)
        => string.IsNullOrWhiteSpace(reason) ? "unknown" : reason.Trim();
}
