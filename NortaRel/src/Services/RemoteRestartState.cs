using System;
using System.Globalization;
using System.IO;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// The remote restart command in flight across the restart: the old instance writes its id before
/// it exits, and the new instance acks it as completed on its first successful announce and then
/// clears it. Kept in a file under ProgramData, which both instances (user or SYSTEM) can read.
/// </summary>
internal static class RemoteRestartState
{
    private static readonly string MarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NortaRel",
        "pending-remote-restart.txt");

    /// <summary>False when the marker could not be written.</summary>
    public static bool MarkPendingCommand(long commandId)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, commandId.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        catch (IOException ex) { Log(ex); return false; }
        catch (UnauthorizedAccessException ex) { Log(ex); return false; }
    }

    /// <summary>The pending command id, or null when there is none or the marker is unreadable.</summary>
    public static long? ReadPendingCommand()
    {
        try
        {
            if (!File.Exists(MarkerPath)) return null;
            return long.TryParse(File.ReadAllText(MarkerPath).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0
                ? id
                : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static void ClearPendingCommand()
    {
        try { File.Delete(MarkerPath); }
        catch (IOException ex) { Log(ex); }
        catch (UnauthorizedAccessException ex) { Log(ex); }
    }

    private static void Log(Exception ex)
        => LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), $"Remote restart marker: {ex.GetType().Name}: {ex.Message}");
}
