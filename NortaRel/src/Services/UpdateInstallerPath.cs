/*
 * Builds tick-stamped installer paths in a temp folder and deletes earlier files that share the
 * same name prefix.
 */
using System;
using System.IO;

namespace NortaRel.Services
{
    internal static class UpdateInstallerPath
    {
        internal const string Prefix = "NortaRel-Update";

        /// <summary>
        /// Ticks 5 under folder T give T combined with NortaRel-Update-5.exe.
        /// </summary>
        internal static string BuildUnique(string tempDir, long ticks)
        {
            return Path.Combine(tempDir, $"{Prefix}-{ticks}.exe");
        }

        internal static int CleanupStale(string tempDir, Action<string>? log = null)
        {
            int removed = 0;
            try
            {
                // The pattern matches any prefixed .exe, with or without a tick suffix.
                foreach (var file in Directory.EnumerateFiles(tempDir, $"{Prefix}*.exe"))
                {
                    // Locked or denied files are skipped and not counted.
                    try { File.Delete(file); removed++; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }

            if (removed > 0)
                log?.Invoke($"Cleaned {removed} stale installer file(s) from temp.");
            return removed;
        }
    }
}
