/*
 * Keeps a per-peer history of connection samples and persists it as JSON. Each sample holds the
 * protocol, address family, ICE candidate type and connect time, plus the media outcome once it is
 * known. RecordSuccess adds a sample tagged with an optional session key, and RecordMediaOutcome
 * later updates that same sample by its key. GetProfile reduces the newest samples to a preferred
 * route, per-protocol medians and scores, and a hedge delay from AdaptiveTransportHedgePolicy.
 * After construction, every access to the dictionary runs under one lock, and each change is
 * rewritten to disk.
 */
using System.IO;
using System.Text.Json;
using NortaRel.Core;

namespace NortaRel.Services;

internal sealed class PeerTransportPerformanceHistory
{
    /// <summary>
    /// Samples older than this are dropped by PruneEntry on load, on record and on profile reads.
    /// </summary>
    private static readonly TimeSpan SampleTtl = TimeSpan.FromDays(30);
    /// <summary>
    /// Added per whole day since a route's newest sample when ranking routes, capped at 7250 ms.
    /// </summary>
    private const long RouteAgePenaltyPerDayMs = 250;
    private const int MaxStoredSamples = 12;
    private const int DecisionSamples = 8;
    private readonly string _path;
    private readonly Dictionary<string, Entry> _entries;
    private readonly object _gate = new();

    public PeerTransportPerformanceHistory(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NortaRel",
            "peer-transport-performance.json");
        // Read, permission or JSON errors are swallowed, so a bad or unreadable file starts an
        // empty history.
        Dictionary<string, Entry>? loaded = null;
        try
        {
            if (File.Exists(_path))
                loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        _entries = loaded != null
            ? new Dictionary<string, Entry>(loaded, StringComparer.Ordinal)
            : new Dictionary<string, Entry>(StringComparer.Ordinal);
        // The file is rewritten only when pruning changed the peer or sample count, so an
        // unchanged history is not saved again.
        if (loaded != null)
        {
            var loadedCount = _entries.Count;
            var loadedSamples = _entries.Values.Sum(x => x.Samples?.Count ?? 0);
            PruneAll(DateTime.UtcNow);
            var prunedCount = _entries.Count;
            var prunedSamples = _entries.Values.Sum(x => x.Samples?.Count ?? 0);
            if (prunedCount != loadedCount || prunedSamples != loadedSamples)
                Save();
        }
    }

    public void RecordSuccess(string peerId, string protocol, string family, string iceType, long connectMs, DateTime? nowUtc = null, string? networkContext = null, string? sessionKey = null)
    {
        // Blank peers and non-positive times are ignored, and only udp or tcp survive
        // normalisation. Other families become "unknown", while a non-empty unrecognised ICE type
        // is kept as trimmed text.
        if (string.IsNullOrWhiteSpace(peerId) || connectMs <= 0) return;
        var normalizedProtocol = NormalizeToken(protocol);
        var normalizedFamily = NormalizeToken(family);
        var normalizedIceType = NormalizeToken(iceType);
        if (normalizedProtocol is not ("udp" or "tcp")) return;
        if (normalizedFamily is not ("ipv4" or "ipv6")) normalizedFamily = "unknown";
        if (string.IsNullOrEmpty(normalizedIceType)) normalizedIceType = "unknown";
        var now = nowUtc ?? DateTime.UtcNow;
        lock (_gate)
        {
            if (!_entries.TryGetValue(peerId, out var entry))
            {
                entry = new Entry();
                _entries[peerId] = entry;
            }
            // Pruning before the add means the cap below counts only live samples.
            PruneEntry(entry, now);
            entry.Samples.Add(new Sample
            {
                WhenUtc = now,
                Protocol = normalizedProtocol,
                Family = normalizedFamily,
                IceType = normalizedIceType,
                ConnectMs = Math.Clamp(connectMs, 1, 120000),
                NetworkContext = networkContext ?? "",
                SessionKey = sessionKey ?? ""
            });
            // The oldest entries sit at the front in insertion order, so with 13 samples index 0
            // is removed.
            if (entry.Samples.Count > MaxStoredSamples)
                entry.Samples.RemoveRange(0, entry.Samples.Count - MaxStoredSamples);
            // PruneAll also caps the history at 100 peers before saving.
            PruneAll(now);
            Save();
        }
    }

    /// <summary>
    /// Updates the last sample whose session key matches. An unknown peer or key changes nothing
    /// and saves nothing.
    /// </summary>
    public void RecordMediaOutcome(string peerId, string sessionKey, long firstFrameMs = 0, long stableMediaMs = 0, bool failed = false)
    {
        if (string.IsNullOrWhiteSpace(peerId) || string.IsNullOrWhiteSpace(sessionKey)) return;
        lock (_gate)
        {
            if (!_entries.TryGetValue(peerId, out var entry)) return;
            var sample = entry.Samples.LastOrDefault(x => string.Equals(x.SessionKey, sessionKey, StringComparison.Ordinal));
            if (sample == null) return;
            // First frame time is set only once, stable time only grows (capped at one day), and a
            // failure flag never clears.
            if (sample.FirstFrameMs == 0 && firstFrameMs > 0) sample.FirstFrameMs = Math.Clamp(firstFrameMs, 1, 120000);
            sample.StableMediaMs = Math.Max(sample.StableMediaMs, Math.Clamp(stableMediaMs, 0, 86_400_000));
            sample.RouteFailed |= failed;
            Save();
        }
    }

    /// <summary>
    /// Example: ConnectMs 800, FirstFrameMs 1200, failed after 10 s of stable media gives 1200 +
    /// 12000 = 13200. The same sample with 45 s stable and no failure gives 1200 - 500 = 700.
    /// </summary>
    private static long EffectiveConnectMs(Sample sample)
    {
        var observed = Math.Max(sample.ConnectMs, sample.FirstFrameMs);
        var failurePenalty = sample.RouteFailed ? (sample.StableMediaMs < 30_000 ? 12_000 : 3_000) : 0;
        var stabilityReward = sample.StableMediaMs >= 30_000 ? 500 : 0;
        return Math.Max(1, observed + failurePenalty - stabilityReward);
    }

    public PeerTransportPerformanceProfile GetProfile(string peerId, int udpInstabilityScore = 0, DateTime? nowUtc = null, string? networkContext = null)
    {
        if (string.IsNullOrWhiteSpace(peerId)) return EmptyProfile(udpInstabilityScore);
        var now = nowUtc ?? DateTime.UtcNow;
        lock (_gate)
        {
            // A peer whose samples all expired is removed and saved, and an empty profile is
            // returned.
            if (!_entries.TryGetValue(peerId, out var entry)) return EmptyProfile(udpInstabilityScore);
            var beforePrune = entry.Samples.Count;
            PruneEntry(entry, now);
            if (entry.Samples.Count == 0)
            {
                _entries.Remove(peerId);
                Save();
                return EmptyProfile(udpInstabilityScore);
            }
            if (entry.Samples.Count != beforePrune) Save();
            // When a network context is given, only samples from that context count. The newest
            // eight are kept, newest first, and later FirstOrDefault calls rely on that order.
            var recent = entry.Samples
                .Where(x => string.IsNullOrEmpty(networkContext) || string.Equals(x.NetworkContext, networkContext, StringComparison.Ordinal))
                .OrderByDescending(x => x.WhenUtc)
                .Take(DecisionSamples)
                .ToArray();
            // No samples in this context gives an empty profile, but the peer stays stored.
            if (recent.Length == 0) return EmptyProfile(udpInstabilityScore);
            var udpCount = recent.Count(x => x.Protocol == "udp");
            var tcpCount = recent.Count(x => x.Protocol == "tcp");
            // Median skips zeros, so a protocol with no samples gets a median of 0.
            var median = Median(recent.Select(EffectiveConnectMs));
            var udpMedian = Median(recent.Where(x => x.Protocol == "udp").Select(EffectiveConnectMs));
            var tcpMedian = Median(recent.Where(x => x.Protocol == "tcp").Select(EffectiveConnectMs));
            var udpScore = 0;
            var tcpScore = 0;
            var routeScores = new Dictionary<string, (int Score, Sample Sample)>(StringComparer.Ordinal);
            foreach (var sample in recent)
            {
                var ageDays = Math.Max(0, (now - sample.WhenUtc).TotalDays);
                // Latency here uses the raw ConnectMs. Example: 2 days old (3), 1200 ms (2), 30 s
                // stable (+2) gives 7. A fresh, slow, failed sample gives 4 + 0 - 3 = 1, which the
                // floor holds at 1.
                var recency = ageDays <= 1 ? 4 : ageDays <= 7 ? 3 : ageDays <= 14 ? 2 : 1;
                var latency = sample.ConnectMs <= 1500 ? 2 : sample.ConnectMs <= 3000 ? 1 : 0;
                var sampleScore = Math.Max(
                    1,
                    recency + latency
                    + (sample.StableMediaMs >= 30_000 ? 2 : 0)
                    - (sample.RouteFailed ? 3 : 0));
                if (sample.Protocol == "udp") udpScore += sampleScore;
                else if (sample.Protocol == "tcp") tcpScore += sampleScore;
                var routeKey = sample.Protocol + "|" + sample.Family + "|" + sample.IceType;
                if (routeScores.TryGetValue(routeKey, out var routeScore))
                {
                    routeScores[routeKey] = (routeScore.Score + sampleScore, routeScore.Sample);
                    continue;
                }
                routeScores[routeKey] = (sampleScore, sample);
            }
            var groupedRoutes = recent
                .GroupBy(x => x.Protocol + "|" + x.Family + "|" + x.IceType, StringComparer.Ordinal)
                .ToArray();
            // If any route is healthy, unhealthy routes are excluded below; otherwise every route
            // competes.
            var hasHealthyRoute = groupedRoutes.Any(g => !IsRouteUnhealthy(g));
            var fastestRoute = groupedRoutes
                .Where(g => !hasHealthyRoute || !IsRouteUnhealthy(g))
                .Select(g =>
                {
                    var latestUtc = g.Max(x => x.WhenUtc);
                    var connectMs = Median(g.Select(EffectiveConnectMs));
                    // Example: a route median of 900 ms whose newest sample is 3.5 days old gets
                    // floor(3.5) * 250 = 750, ranking at 1650. Ties go to the newer route, then to
                    // the one with more samples.
                    var ageMs = (long)Math.Clamp(Math.Floor(Math.Max(0, (now - latestUtc).TotalDays)) * RouteAgePenaltyPerDayMs, 0, 7250);
                    return new
                    {
                        g.Key,
                        Count = g.Count(),
                        LatestUtc = latestUtc,
                        ObservedMs = connectMs,
                        EffectiveMs = connectMs + ageMs
                    };
                })
                .OrderBy(x => x.EffectiveMs)
                .ThenByDescending(x => x.LatestUtc)
                .ThenByDescending(x => x.Count)
                .First();
            var routeParts = fastestRoute.Key.Split('|');
            var preferredProtocol = routeParts[0];
            var preferredFamily = routeParts.Length > 1 ? routeParts[1] : "unknown";
            var preferredIceType = routeParts.Length > 2 ? routeParts[2] : "unknown";
            // This applies only when every route is unhealthy, a context is given and the family
            // is ipv4 or ipv6.
            var confirmedFastRouteFailed = !hasHealthyRoute && !string.IsNullOrEmpty(networkContext)
                && preferredFamily is "ipv4" or "ipv6";
            if (confirmedFastRouteFailed)
            {
                // Only failures from the last 30 minutes that are not future-dated and carry a
                // session key count. The family flips when at least two distinct sessions failed
                // and all of them were on the chosen family.
                var failedSessions = recent
                    .Where(x => x.RouteFailed && !string.IsNullOrEmpty(x.SessionKey)
                        && x.WhenUtc <= now && now - x.WhenUtc <= TimeSpan.FromMinutes(30))
                    .ToArray();
                var distinctFailedSessions = failedSessions.Select(x => x.SessionKey).Distinct(StringComparer.Ordinal).Count();
                var confirmsFamily = distinctFailedSessions >= 2 && failedSessions.All(x => x.Family == preferredFamily);
                if (confirmsFamily)
                    preferredFamily = preferredFamily == "ipv6" ? "ipv4" : "ipv6";
            }
            // This finds the newest TCP sample with a decisive outcome, meaning failed or at least
            // 30 s of stable media. It is true only if that sample failed.
            var latestTcpFailed = recent.FirstOrDefault(x => x.Protocol == "tcp" && (x.RouteFailed || x.StableMediaMs >= 30_000))?.RouteFailed ?? false;
            var latestUdpOutcome = recent.FirstOrDefault(x => x.Protocol == "udp" && (x.RouteFailed || x.StableMediaMs >= 30_000));
            // This needs a failed latest TCP outcome, a successful latest UDP outcome and an
            // instability score below 2. It suppresses the TCP preference and forces a 3000 ms
            // delay.
            var preferUdpOnce = latestTcpFailed && latestUdpOutcome != null && !latestUdpOutcome.RouteFailed && udpInstabilityScore < 2;
            var preferTcp = !latestTcpFailed && AdaptiveTransportHedgePolicy.ShouldPreferTcpFromPerformance(
                recent.Length, udpCount, tcpCount, udpScore, tcpScore, udpMedian, tcpMedian);
            var delay = AdaptiveTransportHedgePolicy.HedgeDelayMs(preferTcp, recent.Length, udpCount, tcpCount, median, preferredProtocol, udpInstabilityScore);
            if (preferUdpOnce) delay = 3_000;
            return new PeerTransportPerformanceProfile(
                recent.Length, udpCount, tcpCount, preferredProtocol,
                preferredFamily, preferredIceType, median, udpMedian, tcpMedian,
                udpScore, tcpScore, preferTcp, delay, latestTcpFailed, preferUdpOnce);
        }
    }

    /// <summary>
    /// The delay still comes from the policy, so the UDP instability score affects it even with no
    /// history.
    /// </summary>
    private static PeerTransportPerformanceProfile EmptyProfile(int udpInstabilityScore)
        => new(0, 0, 0, "", "", "", 0, 0, 0, 0, 0, false,
            AdaptiveTransportHedgePolicy.HedgeDelayMs(false, 0, 0, 0, 0, "", udpInstabilityScore),
            false, false);

    /// <summary>
    /// Only the listed tokens are lower-cased. Any other value is returned trimmed with its case
    /// unchanged.
    /// </summary>
    private static string NormalizeToken(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Equals("udp", StringComparison.OrdinalIgnoreCase)) return "udp";
        if (text.Equals("tcp", StringComparison.OrdinalIgnoreCase)) return "tcp";
        if (text.Equals("ipv4", StringComparison.OrdinalIgnoreCase)) return "ipv4";
        if (text.Equals("ipv6", StringComparison.OrdinalIgnoreCase)) return "ipv6";
        if (text.Equals("host", StringComparison.OrdinalIgnoreCase)) return "host";
        if (text.Equals("srflx", StringComparison.OrdinalIgnoreCase)) return "srflx";
        if (text.Equals("prflx", StringComparison.OrdinalIgnoreCase)) return "prflx";
        if (text.Equals("relay", StringComparison.OrdinalIgnoreCase)) return "relay";
        return text;
    }

    /// <summary>
    /// Example: [0, 300, 100, 200] becomes [100, 200, 300], giving 200. [100, 201] gives (100 +
    /// 201) / 2 = 150 by integer division.
    /// </summary>
    private static long Median(IEnumerable<long> values)
    {
        var ordered = values.Where(x => x > 0).OrderBy(x => x).ToArray();
        if (ordered.Length == 0) return 0;
        var mid = ordered.Length / 2;
        return ordered.Length % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2;
    }

    private static void PruneEntry(Entry entry, DateTime now)
    {
        // Removes samples with a default time or a non-positive connect time, those older than the
        // TTL, and those more than five minutes in the future, which tolerates small clock
        // differences.
        entry.Samples.RemoveAll(x => x.WhenUtc == default
            || x.WhenUtc > now.AddMinutes(5)
            || now - x.WhenUtc > SampleTtl
            || x.ConnectMs <= 0);
    }

    private void PruneAll(DateTime now)
    {
        // The keys are copied because entries are removed during the loop.
        foreach (var peerId in _entries.Keys.ToArray())
        {
            PruneEntry(_entries[peerId], now);
            if (_entries[peerId].Samples.Count == 0) _entries.Remove(peerId);
        }
        // Above 100 peers, those whose newest sample is oldest are removed first, so 103 peers
        // lose 3.
        if (_entries.Count <= 100) return;
        var removable = _entries
            .OrderBy(x => x.Value.Samples.Count == 0 ? DateTime.MinValue : x.Value.Samples.Max(s => s.WhenUtc))
            .Take(_entries.Count - 100)
            .Select(x => x.Key)
            .ToArray();
        foreach (var id in removable) _entries.Remove(id);
    }

    private void Save()
    {
        try
        {
            // The file is written to a temp file and moved over the target, so the target is
            // replaced by a fully written file. IO and permission failures are ignored, leaving
            // the history only in memory.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_entries));
            File.Move(temp, _path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// This is the per-peer value in the JSON file, holding samples in insertion order.
    /// </summary>
    private sealed class Entry
    {
        public List<Sample> Samples { get; set; } = new();
    }

    /// <summary>
    /// NetworkContext and SessionKey are empty when not supplied. The media fields stay 0 or false
    /// until RecordMediaOutcome updates them.
    /// </summary>
    internal sealed class Sample
    {
        public DateTime WhenUtc { get; set; }
        public string Protocol { get; set; } = "";
        public string Family { get; set; } = "";
        public string IceType { get; set; } = "";
        public long ConnectMs { get; set; }
        public string NetworkContext { get; set; } = "";
        public string SessionKey { get; set; } = "";
        public long FirstFrameMs { get; set; }
        public long StableMediaMs { get; set; }
        public bool RouteFailed { get; set; }
    }

    /// <summary>
    /// A route is unhealthy when its first decisive sample failed. GetProfile's groups keep the
    /// newest-first order, so that sample is the newest one. A route with no decisive sample has no
    /// failures, so it counts as healthy.
    /// </summary>
    internal static bool IsRouteUnhealthy(IEnumerable<Sample> route)
        => (route.FirstOrDefault(x => x.RouteFailed || x.StableMediaMs >= 30_000) ?? route.First()).RouteFailed;
}
