using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NortaRel.Services;

/// <summary>
/// Remembers per remote ID which connect transport won recently and how
/// long it took, so the next attempt starts where the last one worked.
/// Each remote ID has its own budget — a working peer no longer waits on
/// a budget calibrated for a peer that never answers.
///
/// Persisted to disk so the calibration survives an app restart; entries
/// older than 30 days are ignored on load.
/// </summary>
internal static class PeerConnectHistory
{
    private static readonly object Gate = new();
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NortaRel",
        "connect-budget-history.json");
    private static Dictionary<string, Entry>? _entries;

    /// <summary>
    /// Returns 0 for a blank ID, an unknown ID, an entry older than 30 days or a stored
    /// non-positive value. Callers can treat 0 as "no calibration" without extra checks.
    /// </summary>
    public static long Get(string remoteId)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return 0;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                return 0;
            // Expiry is checked on every read because loading keeps stale rows as they are.
            if (DateTime.UtcNow - entry.UpdatedUtc > TimeSpan.FromDays(30))
                return 0;
            return Math.Max(0, entry.ConnectMs);
        }
    }

    public static void Record(string remoteId, long connectMs)
    {
        // A zero or negative time is dropped so a failed attempt cannot overwrite a real budget.
        if (string.IsNullOrWhiteSpace(remoteId) || connectMs <= 0)
            return;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                _entries[remoteId] = entry = new Entry();
            entry.ConnectMs = connectMs;
            entry.UpdatedUtc = DateTime.UtcNow;
            // Staff rotates peer IDs; keep the newest ids instead of letting every
            // customer computer leave a permanent connect-budget row on this PC.
            if (_entries.Count > 100)
            {
                // The row just written has the newest stamp, so it sorts last and survives the
                // trim. At 101 rows only the single oldest is removed.
                foreach (var key in _entries.OrderBy(kv => kv.Value.UpdatedUtc).Take(_entries.Count - 100).Select(kv => kv.Key).ToArray())
                    _entries.Remove(key);
            }
            Save();
        }
    }

    private static void EnsureLoaded()
    {
        if (_entries != null)
            return;
        try
        {
            if (File.Exists(PathName))
                _entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(PathName));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        // A missing file, an unreadable file or a file holding JSON null all leave an empty map.
        // The history is only a hint, so load failures never surface.
        _entries ??= new Dictionary<string, Entry>(StringComparer.Ordinal);
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            // Stage first and replace in one move — Save runs under the lock.
            var tempPath = PathName + ".tmp";
            // The temp path is fixed, which is why this must stay under Gate. A crash mid-write
            // leaves the previous file intact.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_entries));
            File.Move(tempPath, PathName, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class Entry
    {
        public long ConnectMs { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
