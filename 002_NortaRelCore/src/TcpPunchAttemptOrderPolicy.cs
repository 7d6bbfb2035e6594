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
}
