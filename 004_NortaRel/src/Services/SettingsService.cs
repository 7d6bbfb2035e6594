using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Named string settings of this user (last target peer and the like), kept in one JSON file in
/// the user's profile. A value that cannot be read is missing; a write that fails is logged.
/// </summary>
internal static class SettingsService
{
    private static readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NortaRel",
        "settings.json");
    private static readonly object _gate = new();

    public static string? LoadString(string key)
    {
        lock (_gate)
            return Read().TryGetValue(key, out var value) ? value : null;
    }

    public static void SaveString(string key, string value)
    {
        lock (_gate)
        {
            var values = Read();
            values[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(values));
            }
            catch (IOException ex) { LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), "Settings save failed: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), "Settings save failed: " + ex.Message); }
        }
    }

    private static Dictionary<string, string> Read()
    {
        try
        {
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) is { } values)
                return new Dictionary<string, string>(values, StringComparer.Ordinal);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
