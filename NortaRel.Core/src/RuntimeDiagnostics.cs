/*
 * Detailed telemetry reads as enabled only while a test override of 1 is in place; outside tests
 * it stays false, since AuthorizeDetailedTelemetry changes nothing. Cleanup deletes fixed log
 * names and offset JSON files from the per-user and machine-wide NortaRel folders, then matching
 * zip files in the temp folder. IO and access errors are swallowed at each level, so one locked
 * file does not stop the rest. Tests push an override and dispose the returned object to restore
 * the previous value.
 */
using System;
using System.IO;
using System.Threading;

namespace NortaRel.Core;

/// <summary>
/// Verifica o opt-in antes de criar qualquer persistência completa e apaga
/// telemetria legada em uso normal. Como estes logs podem conter dados de
/// uso e dados sensíveis da sessão, o padrão é desativado até que o usuário
/// ative telemetria detalhada no helper.
/// </summary>
public static class RuntimeDiagnostics
{
    /// <summary>
    /// -1 means no override; only 1 enables telemetry, so both 0 and -1 read as disabled.
    /// </summary>
    private static int _testOverride = -1;

    public static bool DetailedTelemetryEnabled
        => Volatile.Read(ref _testOverride) == 1;

    public static void AuthorizeDetailedTelemetry()
    {
        // O caminho padrão continua retornando DetailedTelemetryEnabled=false.
    }

    public static void RemoveLegacyTelemetryArtifacts()
    {
        string local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NortaRel");
        string common = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NortaRel");

        CleanupDirectory(local);
        // Skips a second pass when both folders resolve to the same path, compared
        // case-insensitively.
        if (!string.Equals(local, common, StringComparison.OrdinalIgnoreCase))
            CleanupDirectory(common);

        try
        {
            // Only the temp folder's top level is searched, not its subfolders.
            foreach (string file in Directory.EnumerateFiles(
                Path.GetTempPath(),
                "nortarel-telemetry-*.zip",
                SearchOption.TopDirectoryOnly))
            {
                TryDelete(file);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void CleanupDirectory(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            string[] names =
            [
                "session-quality.log",
                "session-quality.log.old",
                "anomaly-context.log",
                "anomaly-context.log.old",
                "telemetry.log",
                "telemetry.log.old"
            ];
            foreach (string name in names)
                TryDelete(Path.Combine(directory, name));

            foreach (string file in Directory.EnumerateFiles(
                directory,
                "telemetry-offsets-*.json",
                SearchOption.TopDirectoryOnly))
            {
                TryDelete(file);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Exchange hands back the prior value, so nested pushes undo correctly when disposed in
    /// reverse order.
    /// </summary>
    internal static IDisposable PushDetailedTelemetryForTests(bool enabled)
        => new RestoreOverride(Interlocked.Exchange(ref _testOverride, enabled ? 1 : 0));

    private sealed class RestoreOverride : IDisposable
    {
        private int _previous;

        public RestoreOverride(int previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Swapping in int.MinValue makes Dispose run once: a repeated call sees the sentinel
            // and leaves the override alone.
            int previous = Interlocked.Exchange(ref _previous, int.MinValue);
            if (previous != int.MinValue)
                Interlocked.Exchange(ref _testOverride, previous);
        }
    }
}
