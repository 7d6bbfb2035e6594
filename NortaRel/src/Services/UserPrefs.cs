using System.IO;
using System.Text.Json;

namespace NortaRel.Services;

/// <summary>
/// The user's audio preferences: viewer audio on/off and volume, and the host-side microphone
/// mute. Persisted in %LOCALAPPDATA%\NortaRel\prefs.json, beside language.json, and read once on
/// first use.
/// </summary>
internal sealed class UserPrefs
{
    private static readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NortaRel", "prefs.json");

    private static readonly Lazy<UserPrefs> _current = new(Load);

    /// <summary>The preferences of this user, loaded from disk on first access.</summary>
    public static UserPrefs Current => _current.Value;

    /// <summary>Whether the viewer plays the host's audio. On by default.</summary>
    public bool AudioEnabled { get; set; } = true;

    /// <summary>Volume of the received audio, 0 to 1.</summary>
    public float AudioVolume { get; set; } = 1.0f;

    /// <summary>
    /// Whether this PC, as host, keeps its microphone out of the shared audio. Muted until the
    /// host turns sharing on.
    /// </summary>
    public bool HostMicMuted { get; set; } = true;

    /// <summary>
    /// A missing, unreadable or malformed file gives the defaults, like a first run.
    /// </summary>
    private static UserPrefs Load()
    {
        try
        {
            if (File.Exists(_filePath))
                return JsonSerializer.Deserialize<UserPrefs>(File.ReadAllText(_filePath)) ?? new UserPrefs();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        return new UserPrefs();
    }

    /// <summary>
    /// Writes the current preferences through a sibling temp file, as LanguageService does; disk
    /// and permission errors are swallowed so a toggle never fails on a read-only profile.
    /// </summary>
    public static void Save()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_filePath);
            if (dir != null) Directory.CreateDirectory(dir);
            string tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current));
            File.Move(tmp, _filePath, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
