using System.Text.Json;

namespace NortaRel.Core;

/// <summary>
/// Transport memory per route (peer id and network context), kept in a JSON file so it survives
/// restarts: the last video-dead teardown and its protocol, and the score of early UDP deaths. It
/// feeds <see cref="TransportEscalationPolicy"/>:
/// a route whose UDP video died recently, or whose UDP keeps dying early, dials TCP first.
/// </summary>
internal sealed class TransportRouteHistory
{
    private readonly string _path;
    private readonly Dictionary<string, TransportRouteHistoryEntry> _entries;
    private readonly object _gate = new();

    public TransportRouteHistory(string path)
    {
        _path = path;
        Dictionary<string, TransportRouteHistoryEntry>? loaded = null;
        try
        {
            // A missing, unreadable or malformed file leaves the history empty.
            if (File.Exists(_path))
                loaded = JsonSerializer.Deserialize<Dictionary<string, TransportRouteHistoryEntry>>(File.ReadAllText(_path));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        _entries = loaded != null
            ? new Dictionary<string, TransportRouteHistoryEntry>(loaded, StringComparer.Ordinal)
            : new Dictionary<string, TransportRouteHistoryEntry>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The route key: the peer id alone, or "peer|context" when the network context is known.
    /// </summary>
    public static string Key(string peerId, string? networkContext)
        => string.IsNullOrEmpty(networkContext) ? peerId : peerId + "|" + networkContext;

    /// <summary>Stamps a video-dead teardown on the route, with the protocol it ran on.</summary>
    public void Record(string key, DateTime nowUtc, string? protocol)
    {
        lock (_gate)
        {
            var entry = GetOrAdd(key);
            entry.WhenUtc = nowUtc;
            entry.Protocol = protocol;
            Save();
        }
    }

    /// <summary>
    /// The route's last video-dead teardown, shaped for TransportEscalationPolicy.ShouldPreferTcp,
    /// or null when none was stamped. The policy applies its own 30-minute window.
    /// </summary>
    public (string PeerId, DateTime FinalizedAtUtc, string? PathProtocol)? Get(string key, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry) || entry.WhenUtc == default)
                return null;
            return (key, entry.WhenUtc, entry.Protocol);
        }
    }

    /// <summary>
    /// Counts an early UDP death on the route and returns its new instability score: one point per
    /// death, capped at <see cref="TransportEscalationPolicy.UdpInstabilityMaxScore"/>, so the
    /// second death in a row reaches the TCP-first threshold.
    /// </summary>
    public int RecordEarlyUdpFailure(string key, DateTime nowUtc)
    {
        lock (_gate)
        {
            var entry = GetOrAdd(key);
            int score = DecayedScore(entry, nowUtc);
            entry.UdpInstabilityScore = Math.Min(TransportEscalationPolicy.UdpInstabilityMaxScore, score + 1);
            entry.UdpScoreUpdatedUtc = nowUtc;
            entry.EarlyUdpFailures++;
            entry.EarlyUdpFailureUtc = nowUtc;
            Save();
            return entry.UdpInstabilityScore;
        }
    }

    /// <summary>
    /// A session that streamed cleanly on UDP takes
    /// <see cref="TransportEscalationPolicy.StableUdpScoreDecrement"/> off the score; returns the
    /// new score.
    /// </summary>
    public int RecordStableUdp(string key, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry))
                return 0;
            int score = Math.Max(0, DecayedScore(entry, nowUtc) - TransportEscalationPolicy.StableUdpScoreDecrement);
            if (score != entry.UdpInstabilityScore)
            {
                entry.UdpInstabilityScore = score;
                entry.UdpScoreUpdatedUtc = nowUtc;
                Save();
            }
            return score;
        }
    }

    /// <summary>
    /// The score as of <paramref name="nowUtc"/>; it falls back to 0 once no change was made for
    /// <see cref="TransportEscalationPolicy.UdpInstabilityDecaySeconds"/>.
    /// </summary>
    public int GetUdpInstabilityScore(string key, DateTime nowUtc)
    {
        lock (_gate)
            return _entries.TryGetValue(key, out var entry) ? DecayedScore(entry, nowUtc) : 0;
    }

    public bool ShouldPreferTcpForEarlyUdpInstability(string key, DateTime nowUtc)
        => GetUdpInstabilityScore(key, nowUtc) >= TransportEscalationPolicy.UdpInstabilityTcpFirstThreshold;

    /// <summary>
    /// TCP first for the route when a recent UDP video-dead teardown, the early-UDP score or the
    /// learned performance profile asks for it. When the newest TCP attempt on the route failed,
    /// nothing pins TCP first, as a dead TCP path never escalates again.
    /// </summary>
    public bool ShouldPreferTcp(
        string peerId,
        string? networkContext,
        DateTime nowUtc,
        bool learnedPreferTcp,
        bool latestTcpFailed)
    {
        if (latestTcpFailed)
            return false;
        var key = Key(peerId, networkContext);
        return learnedPreferTcp
            || TransportEscalationPolicy.ShouldPreferTcp(key, Get(key, nowUtc), nowUtc)
            || ShouldPreferTcpForEarlyUdpInstability(key, nowUtc);
    }

    private static int DecayedScore(TransportRouteHistoryEntry entry, DateTime nowUtc)
    {
        if (entry.UdpInstabilityScore <= 0 || entry.UdpScoreUpdatedUtc is not { } updated)
            return Math.Max(0, entry.UdpInstabilityScore);
        return nowUtc - updated > TimeSpan.FromSeconds(TransportEscalationPolicy.UdpInstabilityDecaySeconds)
            ? 0
            : entry.UdpInstabilityScore;
    }

    private TransportRouteHistoryEntry GetOrAdd(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            entry = new TransportRouteHistoryEntry();
            _entries[key] = entry;
        }
        return entry;
    }

    /// <summary>Called under _gate. A failed write keeps the history in memory only.</summary>
    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
