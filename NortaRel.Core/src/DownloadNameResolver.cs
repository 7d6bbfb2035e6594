/*
 * Picks a non-colliding path in the directory for a downloaded file, keeping only the raw name's
 * last path component and defaulting to "file" when it is null or empty.
 */
namespace NortaRel.Core;

public static class DownloadNameResolver
{
    public static string Resolve(string directory, string rawName, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(exists);
        var name = Path.GetFileName(rawName ?? "file");
        if (string.IsNullOrEmpty(name)) name = "file";
        var candidate = Path.Combine(directory, name);
        // Probes "stem (1).ext", "stem (2).ext" and so on until exists returns false; e.g. a taken
        // report.pdf becomes report (1).pdf.
        for (var n = 1; exists(candidate); n++)
        {
            var stem = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);
            candidate = Path.Combine(directory, $"{stem} ({n}){ext}");
        }
        return candidate;
    }
}
