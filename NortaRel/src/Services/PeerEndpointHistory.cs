using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Remembers the LAST public UDP endpoint (IP:port) we connected to, per
/// remote ID. The gather step (STUN) is the slowest and least reliable part
/// of the connect attempt — one tried server can stall the reply for the
/// whole gather timeout. When a peer vanishes from the relay mid-attempt,
/// we use this remembered endpoint to try sending the offer straight away
/// instead of doing a fresh (and quite possibly failing) gather.
///
/// Per-peer (not global) cache on purpose: every staff machine shares one
/// public IP, so a global one would mix different customers' routes up.
///
/// Persisted to disk and valid for 30 days (a peer's public endpoint
/// rarely changes faster than that).
/// </summary>
internal static class PeerEndpointHistory
{
    private const int MaxSuccessfulRoutes = 6;
    private const long RouteAgePenaltyPerDayMs = 250L;

    private static readonly TimeSpan SuccessfulRouteTtl = TimeSpan.FromDays(30);

    internal sealed class SuccessfulRoute
    {
        public string Address { get; set; } = "";
        public int Port { get; set; }
        public string Type { get; set; } = "";
        public string Protocol { get; set; } = "";
        public int LocalPort { get; set; }
        public long ConnectMs { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    internal sealed class Entry
    {
        public string Address { get; set; } = "";
        public int Port { get; set; }
        public string Type { get; set; } = "";
        /// <summary>"udp" if the endpoint came from STUN, "tcp"/"ws" from the relay.
        /// Empty for entries saved before the transport was recorded.</summary>
        public string Protocol { get; set; } = "";
        /// <summary>Local source UDP port that last worked with this endpoint.
        /// Some network equipment keys its NAT mapping on the port pair, so a
        /// punch must come from the same port to hit the mapping we remembered.
        /// 0 means no port was remembered for this endpoint.</summary>
        public int LocalPort { get; set; }
        public DateTime UpdatedUtc { get; set; }
        /// <summary>Last time THIS customer PC's own TCP listener refused/no-route
        /// for the route we wanted. Later connects go straight to outbound punch
        /// instead of repeatedly waiting out a listener budget that cannot help.
        /// This does not poison other staff/customer peers.</summary>
        public DateTime PunchListenerFailedUtc { get; set; }
        /// <summary>Last time this exact-endpoint UDP punch succeeded with the
        /// race mode.  A remembered mode is a small budget hint only; every start
        /// still uses the selected port, listener and relay policy.</summary>
        public DateTime PunchRaceStableUtc { get; set; }
        /// <summary>Last time the same endpoint succeeded with sequential mode.</summary>
        public DateTime PunchSequentialStableUtc { get; set; }
        public List<SuccessfulRoute> SuccessfulRoutes { get; set; } = new();
    }

    private static readonly object Gate = new();
    private static string _pathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NortaRel",
        "peer-endpoint-history.json");

    /// <summary>
    /// The file the history lives in. Setting it drops the copy in memory, so the next call loads
    /// that file.
    /// </summary>
    internal static string PathName
    {
        get { lock (Gate) return _pathName; }
        set { lock (Gate) { _pathName = value; _entries = null; } }
    }
    private static Dictionary<string, Entry>? _entries;

    public static (string Address, int Port, string Type, string Protocol)? Get(string remoteId)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return null;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                return null;
            // Prefer a fast, recent successful route. One recent Native-UDP trace
            // can be immediately followed by a distorted 44s trace from the same
            // PC/port: choose by reliability, then by sustained speed, and only
            // then by the single newest sample.
            var route = GetRankedUdpRoutesLocked(entry, DateTime.UtcNow, 1).FirstOrDefault();
            // A ranked UDP route always wins over the legacy single endpoint and is reported with
            // protocol "udp".
            if (route != null)
                return (route.Address, route.Port, route.Type, "udp");
            // From here on only the legacy endpoint is used, with its own 30-day expiry.
            if (DateTime.UtcNow - entry.UpdatedUtc > TimeSpan.FromDays(30))
                return null;
            if (string.IsNullOrWhiteSpace(entry.Address) || entry.Port is <= 0 or > 65535)
                return null;
            return (entry.Address, entry.Port, entry.Type, entry.Protocol ?? "");
        }
    }

    /// <summary>Return the best currently valid UDP landing points for the same
    /// remote ID. Speed and stability still decide the order, while a bounded
    /// time penalty lets a very stable old route win over one noisy sample.</summary>
    public static IReadOnlyList<(string Address, int Port, string Type, int LocalPort, long ConnectMs)> GetRankedUdp(
        string remoteId, int maxCount = 2)
    {
        if (string.IsNullOrWhiteSpace(remoteId) || maxCount <= 0)
            return Array.Empty<(string Address, int Port, string Type, int LocalPort, long ConnectMs)>();
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                return Array.Empty<(string Address, int Port, string Type, int LocalPort, long ConnectMs)>();
            // At most 3 routes are returned, whatever maxCount the caller passes.
            return GetRankedUdpRoutesLocked(entry, DateTime.UtcNow, Math.Min(maxCount, 3))
                .Select(x => (x.Address, x.Port, x.Type, x.LocalPort, x.ConnectMs)).ToArray();
        }
    }

    /// <summary>The local source port that last worked with this remote's
    /// endpoint, or 0 when nothing was remembered (or the memory expired).
    /// The Punch module reports back through RecordSuccessfulRoute so a later
    /// punch can reuse the same local UDP port as NAT mapping insurance.</summary>
    public static int GetLocalPort(string remoteId)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return 0;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                return 0;
            return GetLocalPort(entry, DateTime.UtcNow);
        }
    }

    // Caller holds Gate. Prefer the route the native lab most recently proved
    // reliable/fast, but fall back to the legacy single-route memory.
    internal static int GetLocalPort(Entry entry, DateTime now)
    {
        var route = GetRankedUdpRoutesLocked(entry, now, 1).FirstOrDefault();
        // The route's port is used only if StickyLocalPortPolicy accepts it. Otherwise the legacy
        // port is returned, which may be 0.
        if (route is { LocalPort: var routePort } && StickyLocalPortPolicy.ShouldRecord(routePort))
            return routePort;
        if (now - entry.UpdatedUtc > TimeSpan.FromDays(30))
            return 0;
        return entry.LocalPort;
    }

    /// <summary>
    /// This overwrites only the legacy fields and leaves SuccessfulRoutes alone. Passing the
    /// default localPort of 0 erases a previously remembered port.
    /// </summary>
    public static void Record(string remoteId, string address, int port, string type, int localPort = 0, string protocol = "")
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return;
        if (string.IsNullOrWhiteSpace(address) || port is <= 0 or > 65535)
            return;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                _entries[remoteId] = entry = new Entry();
            entry.Address = address;
            entry.Port = port;
            entry.Type = type ?? "";
            entry.Protocol = protocol ?? "";
            entry.LocalPort = localPort;
            entry.UpdatedUtc = DateTime.UtcNow;
            // Same cap policy as PeerConnectHistory: rotating peer IDs must not
            // grow this file forever on a long-running staff PC.
            if (_entries.Count > 100)
            {
                foreach (var key in _entries.OrderBy(kv => kv.Value.UpdatedUtc).Take(_entries.Count - 100).Select(kv => kv.Key).ToArray())
                    _entries.Remove(key);
            }
            Save();
        }
    }

    /// <summary>Remember one confirmed direct UDP route.  The endpoint-level
    /// Record API above is kept for compatibility, but the native lab uses this
    /// multi-sample memory so it can rank repeated working routes instead of
    /// discovering only the latest endpoint.</summary>
    public static void RecordSuccessfulRoute(string remoteId, string address, int port, string type,
        int localPort, string protocol, long connectMs, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(remoteId) || string.IsNullOrWhiteSpace(address)
            || port is <= 0 or > 65535 || connectMs <= 0)
            return;
        // Only UDP routes are accepted. The value is stored as lowercase "udp" so the ranking
        // filter matches whatever casing the caller used.
        var normalizedProtocol = (protocol ?? "").Trim();
        if (!string.Equals(normalizedProtocol, "udp", StringComparison.OrdinalIgnoreCase))
            return;
        normalizedProtocol = "udp";
        var now = nowUtc ?? DateTime.UtcNow;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                _entries[remoteId] = entry = new Entry();
            entry.SuccessfulRoutes ??= new List<SuccessfulRoute>();
            // Expired samples are pruned before the add so they do not take one of the 6 slots.
            PruneSuccessfulRoutes(entry, now);
            // ConnectMs is clamped to 1..120000 so one pathological sample cannot pull a median
            // beyond two minutes.
            entry.SuccessfulRoutes.Add(new SuccessfulRoute
            {
                Address = address,
                Port = port,
                Type = type ?? "",
                Protocol = normalizedProtocol,
                LocalPort = localPort,
                ConnectMs = Math.Clamp(connectMs, 1, 120000),
                UpdatedUtc = now
            });
            // Keeps the 6 newest samples, then re-sorts them oldest first so the list stays
            // chronological. Example: a 7th sample pushes out the oldest.
            if (entry.SuccessfulRoutes.Count > MaxSuccessfulRoutes)
                entry.SuccessfulRoutes = entry.SuccessfulRoutes
                    .OrderByDescending(x => x.UpdatedUtc).Take(MaxSuccessfulRoutes).OrderBy(x => x.UpdatedUtc).ToList();
            Save();
        }
    }

    public static void ForgetLocalPort(string remoteId)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return;
        lock (Gate)
        {
            EnsureLoaded();
            // Disk is rewritten only when some remembered port was actually non-zero.
            if (!_entries!.TryGetValue(remoteId, out var entry) || !ClearLocalPorts(entry))
                return;
            Save();
        }
    }

    // Caller owns Gate/EnsureLoaded/Save.
    internal static bool ClearLocalPorts(Entry entry)
    {
        // Zeroes the legacy port and every route's port. Returns true if any of them was non-zero.
        var changed = entry.LocalPort != 0;
        entry.LocalPort = 0;
        if (entry.SuccessfulRoutes != null)
            foreach (var route in entry.SuccessfulRoutes)
                if (route is { LocalPort: var rememberedPort } && rememberedPort != 0)
                {
                    route.LocalPort = 0;
                    changed = true;
                }
        return changed;
    }

    /// <summary>Remember that this exact customer-side peer could not accept
    /// its own punch listener.  Native NAT/direct traffic is unaffected; PBR
    /// callers use <see cref="ShouldAvoidPunchListener"/> to skip an impossible
    /// route before spending the whole connect budget again.</summary>
    public static void MarkPunchListenerFailed(string remoteId)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
            {
                // A new entry has an empty address, so Get still returns null for it. The stamp
                // only keeps it from counting as timestamp-less.
                entry = new Entry { UpdatedUtc = DateTime.UtcNow };
                _entries[remoteId] = entry;
            }
            entry.PunchListenerFailedUtc = DateTime.UtcNow;
            Save();
        }
    }

    public static bool ShouldAvoidPunchListener(string remoteId)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return false;
        lock (Gate)
        {
            EnsureLoaded();
            // A default timestamp means no failure was recorded. A failure is honoured for
            // PunchListenerMemory, which is 30 days.
            return _entries!.TryGetValue(remoteId, out var entry)
                && entry.PunchListenerFailedUtc != default
                && DateTime.UtcNow - entry.PunchListenerFailedUtc < PunchListenerMemory;
        }
    }

    /// <summary>Record which exact-endpoint race mode won its TCP selector.
    /// This prevents the first attempt from paying the full race budget when
    /// the remembered network mode is known good, while preserving startup/OS
    /// resource ordering.</summary>
    public static void RecordPunchModeSuccess(string remoteId, int attempt,
        DateTime? nowUtc = null, bool? actualRace = null)
    {
        if (string.IsNullOrWhiteSpace(remoteId) || attempt <= 0)
            return;
        var now = nowUtc ?? DateTime.UtcNow;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                _entries[remoteId] = entry = new Entry { UpdatedUtc = now };
            // Without an explicit mode, every third attempt is the race attempt.
            if (actualRace ?? attempt % 3 == 0)
                entry.PunchRaceStableUtc = now;
            else
                entry.PunchSequentialStableUtc = now;
            // Bumping UpdatedUtc also extends the legacy endpoint's 30-day life in Get, even
            // though no address was written.
            entry.UpdatedUtc = now;
            Save();
        }
    }

    /// <summary>Remove one remembered punch-mode selector.  Callers clear only
    /// the mode that just lost so a previously useful mode survives.</summary>
    public static void ForgetPunchModeSuccess(string remoteId, int attempt, bool? actualRace)
    {
        if (string.IsNullOrWhiteSpace(remoteId) || attempt <= 0)
            return;
        lock (Gate)
        {
            EnsureLoaded();
            if (_entries!.TryGetValue(remoteId, out var entry)
                && ClearPunchModeSuccess(entry, attempt, actualRace))
                Save();
        }
    }

    // Caller owns Gate/EnsureLoaded/Save. Returns whether a selector existed.
    internal static bool ClearPunchModeSuccess(Entry entry, int attempt, bool? actualRace)
    {
        if (attempt <= 0)
            return false;
        // This must derive the mode exactly as RecordPunchModeSuccess does, or the wrong selector
        // gets cleared. Example: with actualRace null, attempts 3 and 6 are race and attempts 1, 2
        // and 4 are sequential.
        var race = actualRace ?? attempt % 3 == 0;
        var removed = race ? entry.PunchRaceStableUtc : entry.PunchSequentialStableUtc;
        if (race)
            entry.PunchRaceStableUtc = default;
        else
            entry.PunchSequentialStableUtc = default;
        return removed != default;
    }

    /// <summary>Shorten only the punch candidate budget when this exact
    /// endpoint recently proved race mode good.  The budget is still capped by
    /// the caller's connection deadline; no default is cleared here.</summary>
    public static bool ShouldPreferPunchRace(string remoteId, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(remoteId))
            return false;
        var now = nowUtc ?? DateTime.UtcNow;
        lock (Gate)
        {
            EnsureLoaded();
            if (!_entries!.TryGetValue(remoteId, out var entry))
                return false;
            // The punch selector expires on its own memory window.
            if (entry.PunchRaceStableUtc == default ||
                now - entry.PunchRaceStableUtc > PunchModeMemory)
                return false;
            // Race is preferred only when its last success is not older than the last sequential
            // success. A tie goes to race.
            return entry.PunchSequentialStableUtc == default
                || entry.PunchRaceStableUtc >= entry.PunchSequentialStableUtc;
        }
    }

    // Caller holds Gate.
    private static List<SuccessfulRoute> GetRankedUdpRoutesLocked(Entry entry, DateTime now, int maxCount)
    {
        // Ranking prunes the stored list in place, so even a read changes the entry. The change
        // reaches disk only on the next Save.
        PruneSuccessfulRoutes(entry, now);
        if (entry.SuccessfulRoutes == null || entry.SuccessfulRoutes.Count == 0)
            return new List<SuccessfulRoute>();
        return entry.SuccessfulRoutes
            .Where(x => string.Equals(x.Protocol, "udp", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(x.Address)
                && x.Port is > 0 and <= 65535
                && x.ConnectMs > 0)
            .GroupBy(x => x.Address + "|" + x.Port + "|" + x.Type, StringComparer.Ordinal)
            .Select(g =>
            {
                var newest = g.OrderByDescending(x => x.UpdatedUtc).First();
                var samples = g.Select(x => x.ConnectMs).OrderBy(x => x).ToArray();
                // The newest route must prove recency/role, but its speed is a
                // median.  In live logs one old route had one fast sample after
                // two much slower successes; using that lucky min let it win.
                var middle = samples.Length / 2;
                // Example: samples 300, 900, 5000 give 900. Samples 300 and 900 give 600, using
                // integer division.
                var median = samples.Length % 2 == 1
                    ? samples[middle]
                    : (samples[middle - 1] + samples[middle]) / 2;
                // Age penalty is whole days times 250 ms, capped at 7250 (29 days). Example: a
                // route last seen 3.9 days ago gets 3 × 250 = 750 ms added to its median.
                var agePenaltyMs = (long)Math.Clamp(Math.Floor(Math.Max(0, (now - newest.UpdatedUtc).TotalDays)) * RouteAgePenaltyPerDayMs,
                    0, 7250);
                return new SuccessfulRoute
                {
                    Address = newest.Address,
                    Port = newest.Port,
                    Type = newest.Type,
                    Protocol = "udp",
                    LocalPort = newest.LocalPort,
                    ConnectMs = median + agePenaltyMs,
                    UpdatedUtc = newest.UpdatedUtc
                };
            })
            .OrderBy(x => x.ConnectMs).ThenByDescending(x => x.UpdatedUtc).Take(maxCount)
            .ToList();
    }

    private static void PruneSuccessfulRoutes(Entry entry, DateTime now)
    {
        entry.SuccessfulRoutes ??= new List<SuccessfulRoute>();
        // Samples stamped more than 5 minutes in the future are dropped, so a clock jump cannot
        // keep a route alive. Samples past the 30-day TTL are dropped too.
        entry.SuccessfulRoutes.RemoveAll(x => x == null || x.UpdatedUtc == default
            || x.UpdatedUtc > now.AddMinutes(5) || now - x.UpdatedUtc > SuccessfulRouteTtl
            || string.IsNullOrWhiteSpace(x.Address) || x.Port is <= 0 or > 65535
            || x.ConnectMs <= 0);
    }

    private static void PruneExpiredEntries(DateTime now)
    {
        // Runs after loading too, so stale entries are not reused after a restart.
        if (_entries == null)
            return;
        foreach (var peerId in _entries.Keys.ToArray())
        {
            var entry = _entries[peerId];
            PruneSuccessfulRoutes(entry, now);
            if (entry.PunchListenerFailedUtc != default
                && now - entry.PunchListenerFailedUtc > PunchListenerMemory)
                entry.PunchListenerFailedUtc = default;
            if (entry.PunchRaceStableUtc != default
                && now - entry.PunchRaceStableUtc > PunchModeMemory)
                entry.PunchRaceStableUtc = default;
            if (entry.PunchSequentialStableUtc != default
                && now - entry.PunchSequentialStableUtc > PunchModeMemory)
                entry.PunchSequentialStableUtc = default;

            // Clear the legacy single-route endpoint once it has expired.
            if (entry.UpdatedUtc != default && now - entry.UpdatedUtc > TimeSpan.FromDays(30))
            {
                entry.Address = "";
                entry.Port = 0;
                entry.Type = "";
                entry.Protocol = "";
                entry.LocalPort = 0;
                entry.UpdatedUtc = default;
            }
            var lastLegacy = entry.UpdatedUtc;
            if (entry.PunchListenerFailedUtc > lastLegacy) lastLegacy = entry.PunchListenerFailedUtc;
            if (entry.PunchRaceStableUtc > lastLegacy) lastLegacy = entry.PunchRaceStableUtc;
            if (entry.PunchSequentialStableUtc > lastLegacy) lastLegacy = entry.PunchSequentialStableUtc;
            if (entry.SuccessfulRoutes.Count > 0)
            {
                var newest = entry.SuccessfulRoutes.Max(x => x.UpdatedUtc);
                if (newest > lastLegacy) lastLegacy = newest;
            }
            // lastLegacy is by now the newest timestamp of any kind. An entry with no timestamp
            // left at all (default) is removed, as is one whose newest is over 30 days old.
            if (lastLegacy == default || now - lastLegacy > TimeSpan.FromDays(30))
                _entries.Remove(peerId);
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
        _entries ??= new Dictionary<string, Entry>(StringComparer.Ordinal);
        // Pruning right after load keeps data that expired while the app was closed from being
        // used.
        PruneExpiredEntries(DateTime.UtcNow);
    }

    /// <summary>
    /// These are initialised along with the other statics before any method runs. A static
    /// initializer placed above them that read them would see TimeSpan.Zero.
    /// </summary>
    public static readonly TimeSpan PunchListenerMemory = TimeSpan.FromDays(30);
    public static readonly TimeSpan PunchModeMemory = TimeSpan.FromDays(30);

    private static void Save()
    {
        try
        {
            // Pruning before serialising keeps expired rows out of the file.
            PruneExpiredEntries(DateTime.UtcNow);
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            // Stage the file, then replace it in one move. Do it under Gate so
            // two tasks cannot target the same temp path.
            var tempPath = PathName + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_entries));
            File.Move(tempPath, PathName, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
