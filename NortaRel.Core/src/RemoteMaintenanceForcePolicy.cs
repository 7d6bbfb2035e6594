namespace NortaRel.Core;

/// <summary>
/// Whether a remote update or restart command may run while this PC has remote activity. A normal
/// update waits for an idle machine; a forced one ends the sessions first. A restart always runs
/// and ends the sessions when there are any.
/// </summary>
public static class RemoteMaintenanceForcePolicy
{
    public const string ForceUpdate = "force_update";
    public const string ForceRollback = "force_rollback";

    public static bool IsForced(string? commandType)
        => string.Equals(commandType, ForceUpdate, StringComparison.OrdinalIgnoreCase)
            || string.Equals(commandType, ForceRollback, StringComparison.OrdinalIgnoreCase);

    public static bool MayInstallNow(string? commandType, bool safe) => safe || IsForced(commandType);

    public static bool RequiresSessionTeardown(string? commandType, bool safe) => !safe && IsForced(commandType);

    public static bool RequiresRestartSessionTeardown(bool safe) => !safe;
}
