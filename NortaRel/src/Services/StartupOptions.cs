using System;
using System.IO;
using System.Linq;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// How the program starts: minimized to the tray when started with "--minimized" (autostart) or
/// when the previous instance marked the next start before restarting itself (remote restart,
/// SYSTEM promotion), so a restart does not pop the window up on the remote user's screen.
/// </summary>
internal static class StartupOptions
{
    private static readonly string MarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NortaRel",
        "start-minimized.flag");

    /// <summary>Reads and clears the next-start mark, so it applies to one start only.</summary>
    public static bool ShouldStartMinimized()
    {
        bool fromArgs = Environment.GetCommandLineArgs().Skip(1).Any(a =>
            a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));
        bool marked = false;
        try
        {
            if (File.Exists(MarkerPath))
            {
                marked = true;
                File.Delete(MarkerPath);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return fromArgs || marked;
    }

    /// <summary>Marks the next start of the program to come up minimized.</summary>
    public static void MarkForNextStart()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("O"));
        }
        catch (IOException ex) { LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), "Start mark failed: " + ex.Message); }
        catch (UnauthorizedAccessException ex) { LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), "Start mark failed: " + ex.Message); }
    }
}
