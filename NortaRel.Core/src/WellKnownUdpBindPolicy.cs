namespace NortaRel.Core;

/// <summary>Local UDP bind candidates in edge-compatibility order.
/// The sticky per-peer port is preferred, then widely allowed QUIC and STUN
/// ports, and finally an ephemeral last resort.</summary>
public static class WellKnownUdpBindPolicy
{
    public const int QuicPort = 443;
    public const int StunPort = 3478;

    /// <summary>Duration during which a UDP socket failure on a well-known
    /// port is ignored when constructing new bind candidates.  This prevents
    /// chronic failures on well-known ports (for example when applications or
    /// firewalls hold QUIC/STUN and the failure is cached) from excluding
    /// those ports permanently.  The TTL ensures re‑probing occurs after a
    /// reasonable period of time.  If the marked port actually works,
    /// <see cref="MarkResponsive(int)"/> will clear the record sooner.</summary>
    public static readonly TimeSpan UnresponsivePortTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Process-wide map from port to UTC expiry ticks, shared by every caller and safe for
    /// concurrent access.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, long> UnresponsiveUntilTicks = new();

    public static IReadOnlyList<int> BindCandidates(int rememberedLocalPort)
    {
        var ports = new List<int>(4);
        // Candidate order is the remembered port, then QUIC 443, then STUN 3478, then ephemeral.
        int preferred = StickyLocalPortPolicy.PreferredBindPort(rememberedLocalPort);
        // The remembered ephemeral port is a restart-continuity hint, not
        // proof that the socket can still open.  Preserving its functional order
        // avoids an avoidable bind failure on every subsequent warm start.
        AddIfUsable(ports, preferred);
        // These guards and the Contains check in AddIfUsable keep a port from appearing twice.
        if (preferred != QuicPort) AddIfUsable(ports, QuicPort);
        if (preferred != StunPort) AddIfUsable(ports, StunPort);
        // Port 0 is always appended and never filtered, so the list is never empty. The OS chooses
        // the port for a bind to 0.
        ports.Add(0);
        return ports;
    }

    /// <summary>Mark a well‑known UDP port as recently unresponsive.  The
    /// entry expires after <see cref="UnresponsivePortTtl"/> at which point
    /// the port will be re‑offered as a bind candidate.  Invalid ports are
    /// ignored.</summary>
    public static void MarkUnresponsive(int localPort)
    {
        if (localPort <= 0 || localPort > ushort.MaxValue) return;
        // Re-marking overwrites the entry, so the expiry restarts from now.
        UnresponsiveUntilTicks[localPort] = (DateTime.UtcNow + UnresponsivePortTtl).Ticks;
    }

    /// <summary>Remove any unresponsive marking for <paramref name="localPort"/>.
    /// Call this when a bind succeeds on the port to ensure that future
    /// candidate enumeration is not excluded.</summary>
    public static void MarkResponsive(int localPort)
    {
        if (localPort <= 0 || localPort > ushort.MaxValue) return;
        UnresponsiveUntilTicks.TryRemove(localPort, out _);
    }

    /// <summary>Determine whether a port is currently marked as unresponsive.
    /// If the mark has expired it is cleared and the port is considered
    /// responsive again.  Invalid or unmarked ports are deemed responsive.</summary>
    public static bool IsTemporarilyUnresponsive(int localPort)
    {
        if (localPort <= 0 || localPort > ushort.MaxValue) return false;
        if (!UnresponsiveUntilTicks.TryGetValue(localPort, out long untilTicks)) return false;
        if (DateTime.UtcNow.Ticks < untilTicks) return true;
        // Entry expired: remove and treat as responsive
        UnresponsiveUntilTicks.TryRemove(new KeyValuePair<int, long>(localPort, untilTicks));
        return false;
    }

    /// <summary>Clear all transient failure markers.  Useful for tests.</summary>
    public static void ClearTransientFailures()
    {
        UnresponsiveUntilTicks.Clear();
    }

    private static void AddIfUsable(List<int> ports, int port)
    {
        // Out-of-range values, including a preferred port of 0, are skipped here; ephemeral is
        // added separately.
        if (port <= 0 || port > ushort.MaxValue) return;
        // Skip ports currently in the transient failure state.  Because marks
        // expire, these ports become candidates again once their TTL has
        // elapsed.
        if (IsTemporarilyUnresponsive(port)) return;
        if (!ports.Contains(port)) ports.Add(port);
    }
}
