using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>One remote desktop this PC connected to as viewer.</summary>
internal sealed record RecentEntry(string PeerId, string Hostname)
{
    /// <summary>The list shows the host name with the peer id, or the id alone.</summary>
    public override string ToString()
        => string.IsNullOrWhiteSpace(Hostname) || string.Equals(Hostname, PeerId, StringComparison.Ordinal)
            ? PeerId
            : $"{Hostname} ({PeerId})";
}

/// <summary>
/// The main window's recent desktops, newest first, kept in a JSON file in the user's profile.
/// Items is bound to the window's list, so it is changed on the UI thread.
/// </summary>
internal sealed class RecentsService
{
    private const int MaxItems = 10;
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    private readonly string _path;

    public RecentsService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NortaRel",
            "recents.json"))
    {
    }

    internal RecentsService(string path)
    {
        _path = path;
        Items = new ObservableCollection<RecentEntry>(Load(path));
    }

    public ObservableCollection<RecentEntry> Items { get; }

    /// <summary>Puts the peer at the top (once), drops the oldest beyond ten and saves.</summary>
    public void Add(string peerId, string hostname)
    {
        if (string.IsNullOrWhiteSpace(peerId)) return;
        var id = peerId.Trim();
        foreach (var old in Items.Where(x => string.Equals(x.PeerId, id, StringComparison.OrdinalIgnoreCase)).ToList())
            Items.Remove(old);
        Items.Insert(0, new RecentEntry(id, hostname?.Trim() ?? ""));
        while (Items.Count > MaxItems)
            Items.RemoveAt(Items.Count - 1);
        Save();
    }

    private static IEnumerable<RecentEntry> Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            var loaded = JsonSerializer.Deserialize<List<RecentEntry>>(File.ReadAllText(path));
            return loaded?.Where(x => !string.IsNullOrWhiteSpace(x?.PeerId)).Take(MaxItems).ToList() ?? [];
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
        catch (JsonException) { return []; }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(Items.ToList()));
        }
        catch (IOException ex) { LogHelper.Write(_logFile, "Recents save failed: " + ex.Message); }
        catch (UnauthorizedAccessException ex) { LogHelper.Write(_logFile, "Recents save failed: " + ex.Message); }
    }
}
