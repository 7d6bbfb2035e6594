using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace NortaRel.Services;

/// <summary>
/// Remembers per remote ID the local address whose path ICE nominated last, and how many times in
/// a row that address won, so the next session on the same network ranks it first when binding.
/// Persisted to disk; entries older than 30 days are ignored.
/// </summary>
internal static class NetworkPathHistory
{
    private static readonly object Gate = new();
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NortaRel",
        "network-path-history.json");
    private static Dictionary<string, Entry>? _entries;

    /// <summary>The last nominated local address for this remote, or null when none is known.</summary>
    public static IPAddress? Get(string? remoteId)
    {
        lock (Gate)
        {
            var entry = Find(remoteId);
            return entry != null && IPAddress.TryParse(entry.LocalAddress, out var ip) ? ip : null;
        }
    }

    /// <summary>How many sessions in a row nominated the remembered address; 0 when none.</summary>
    public static int GetSuccesses(string? remoteId)
    {
        lock (Gate)
            return Find(remoteId)?.Successes ?? 0;
    }

    /// <summary>
    /// Records the local address of a nominated path: the same address as before adds one success,
    /// another address starts over at one.
    /// </summary>
    public static void Record(string remoteId, IPAddress localAddress)
    {
        if (string.IsNullOrWhiteSpace(remoteId) || localAddress is null)
            return;
        lock (Gate)
        {
            EnsureLoaded();
            var text = localAddress.ToString();
            if (!_entries!.TryGetValue(remoteId, out var entry) || IsStale(entry))
                _entries[remoteId] = entry = new Entry();
            entry.Successes = string.Equals(entry.LocalAddress, text, StringComparison.Ordinal)
                ? entry.Successes + 1
                : 1;
            entry.LocalAddress = text;
            entry.UpdatedUtc = DateTime.UtcNow;
            if (_entries.Count > 100)
            {
                foreach (var key in _entries.OrderBy(kv => kv.Value.UpdatedUtc).Take(_entries.Count - 100).Select(kv => kv.Key).ToArray())
                    _entries.Remove(key);
            }
            Save();
        }
    }

    private static Entry? Find(string? remoteId)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return null;
        EnsureLoaded();
        return _entries!.TryGetValue(remoteId, out var entry) && !IsStale(entry) ? entry : null;
    }

    private static bool IsStale(Entry entry) => DateTime.UtcNow - entry.UpdatedUtc > TimeSpan.FromDays(30);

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
        _entries ??= new Dictionary<string, Entry>(StringComparer.Ordinal);
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            var tempPath = PathName + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_entries));
            File.Move(tempPath, PathName, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class Entry
    {
        public string LocalAddress { get; set; } = "";
        public int Successes { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
