using System;
using System.IO;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Records that this version started and showed its main window, in a file next to the program's
/// data, for whoever checks that an installed update came up (the installer, support).
/// </summary>
internal static class StartupHealth
{
    private static readonly string HealthPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NortaRel",
        "startup-health.txt");

    public static void MarkHealthy()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HealthPath)!);
            File.WriteAllText(HealthPath, $"{BuildInfo.Version} {DateTime.UtcNow:O}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
