using System;

namespace NortaRel.Core;

public static class TcpPunchAttemptOrderPolicy
{
    /// <summary>
    /// Derived from the stable-UDP reset: 60000 / 6 = 10000 ms.
    /// </summary>
    public const long SlowTcpMedianMs = TransportEscalationPolicy.StableUdpResetMs / 6;
    public const int SlowTcpMinSamples = 2;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a learned race alone is enough; otherwise at least two
    /// TCP samples with a median of 10 s or more are needed.
    /// </summary>
    public static bool ShouldPreferRace(bool learnedRace, int tcpSamples, long tcpMedianMs) => learnedRace || tcpSamples >= SlowTcpMinSamples && tcpMedianMs >= SlowTcpMedianMs;

    /// <summary>
    /// Maps a connection attempt to a punch attempt number capped at 1000.
    /// </summary>
    public static int AttemptNumber(int connectionAttempt, bool preferRace)
    {
        // Attempts of zero or below are treated as attempt 1.
        var normalized = Math.Max(1, connectionAttempt);
        if (!preferRace) return Math.Min(1000, normalized);
        // Preferring the race makes the first attempt jump to 3 and later ones lag by one: 1→3,
        // 2→1, 5→4.
        return normalized == 1 ? 3 : Math.Min(1000, normalized - 1);
    }

    /// <summary>
    /// The race mode a punch plan ran in: true for "race", false for "sequential", null when the
    /// mode is unknown (the attempt number then decides, as in PeerEndpointHistory).
    /// </summary>
    public static bool? LearnedRaceMode(string? mode) => mode switch
    {
        "race" => true,
        "sequential" => false,
        _ => null,
    };

    /// <summary>
    /// A punch mode is remembered only for a TCP path the punch itself set up (the server did not
    /// declare the route stale), whose control channel is open and whose media stayed stable for
    /// the stable-route time without failing.
    /// </summary>
    public static bool ShouldRecordSuccess(bool serverDeclaredStale, bool dataChannelReady, string? protocol,
        int attempt, long stableMediaMs, bool failed) =>
        !failed && !serverDeclaredStale && dataChannelReady && attempt > 0
        && TcpPathAdaptationPolicy.IsTcpProtocol(protocol!)
        && stableMediaMs >= TransportEscalationPolicy.StableUdpResetMs;
}
