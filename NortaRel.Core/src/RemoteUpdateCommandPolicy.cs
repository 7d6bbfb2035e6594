namespace NortaRel.Core;

/// <summary>
/// Checks a remote update command fetched with the directory status before any work starts: a
/// known type, a positive id and a target version that moves this install the way the type asks
/// (newer for an update, older for a rollback).
/// </summary>
public static class RemoteUpdateCommandPolicy
{
    public const string Update = "update";
    public const string Rollback = "rollback";

    /// <summary>A missing type is a plain update.</summary>
    public static bool ShouldExecute(
        long commandId,
        string? commandType,
        string? targetVersion,
        string currentVersion,
        out string reason)
    {
        if (commandId <= 0)
        {
            reason = "invalid_command_id";
            return false;
        }

        var type = string.IsNullOrWhiteSpace(commandType) ? Update : commandType.Trim();
        bool rollback = IsRollback(type);
        if (!rollback
            && !type.Equals(Update, StringComparison.OrdinalIgnoreCase)
            && !type.Equals(RemoteMaintenanceForcePolicy.ForceUpdate, StringComparison.OrdinalIgnoreCase))
        {
            reason = "unsupported_command_type";
            return false;
        }

        if (string.IsNullOrWhiteSpace(targetVersion) || VersionComparer.Compare(targetVersion, "0") <= 0)
        {
            reason = "invalid_target_version";
            return false;
        }

        int order = VersionComparer.Compare(targetVersion, currentVersion);
        if (order == 0)
        {
            reason = "already_on_target";
            return false;
        }
        if (rollback ? order > 0 : order < 0)
        {
            reason = rollback ? "rollback_target_not_older" : "target_not_newer";
            return false;
        }

        reason = "ok";
        return true;
    }

    public static bool IsRollback(string? commandType)
        => string.Equals(commandType?.Trim(), Rollback, StringComparison.OrdinalIgnoreCase)
            || string.Equals(commandType?.Trim(), RemoteMaintenanceForcePolicy.ForceRollback, StringComparison.OrdinalIgnoreCase);

    /// <summary>The downloaded manifest must name exactly the version the command asked for.</summary>
    public static bool ManifestMatchesTarget(string? targetVersion, string? manifestVersion)
        => !string.IsNullOrWhiteSpace(targetVersion)
            && !string.IsNullOrWhiteSpace(manifestVersion)
            && VersionComparer.Compare(targetVersion, manifestVersion) == 0;
}
