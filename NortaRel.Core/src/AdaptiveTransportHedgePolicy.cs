namespace NortaRel.Core;

/// <summary>
/// Heuristics that turn observed per-transport startup telemetry into
/// a per-profile hedge delay. The hedge delay controls when the TCP probe
/// starts after UDP; on
/// networks where TCP reliably wins (VPNs that drop or shape UDP) a short hedge
/// avoids the user-visible delay of waiting for a timeout before falling back.
/// </summary>
public static class AdaptiveTransportHedgePolicy
{
    /// <summary>Default hedge delay when the profile has no clear winner.
    /// 600 ms keeps UDP-only networks quiet while still hedging on stressed
    /// networks.</summary>
    public const int DefaultDelayMs = 600;

    /// <summary>Hedge delay when connect attempts on this network have been
    /// moderately slow.</summary>
    public const int MediumDelayMs = 450;

    /// <summary>Hedge delay when the profile prefers TCP, both UDP and TCP have
    /// succeeded historically, or the connect attempts have been slow. The
    /// smaller window catches VPN-shaping UDP drops before the user notices.</summary>
    public const int AggressiveDelayMs = 350;

    /// <summary>Decide whether the profile is "TCP-biased" - a clear signal
    /// that users on this network would rather not wait on UDP. The thresholds
    /// are tuned so we only flip the bias after a few samples of consistent
    /// behavior, i.e. when a runtime hiccup is not what we are observing.</summary>
    public static bool ShouldPreferTcpFromPerformance(int sampleCount, int udpSamples, int tcpSamples,
        int udpWeightedScore, int tcpWeightedScore, long udpMedianMs, long tcpMedianMs)
    {
        // Needs at least four profile samples and three TCP samples before any bias, so one odd
        // connect cannot flip the preference.
        if (sampleCount < 4 || tcpSamples < 3) return false;
        // TCP must lead the weighted score by four or more; a tie or narrow lead keeps UDP.
        if (tcpWeightedScore < udpWeightedScore + 4) return false;
        // With no UDP samples there is no median to compare, so the score lead alone decides.
        if (udpSamples == 0) return true;
        // A non-positive median means no usable timing, so no bias is claimed.
        if (tcpMedianMs <= 0 || udpMedianMs <= 0) return false;
        // TCP must be at least 750 ms faster, e.g. TCP 400 ms against UDP 1150 ms qualifies, 1151
        // ms TCP against 1900 ms UDP does not.
        return tcpMedianMs + 750L <= udpMedianMs;
    }

    /// <summary>Pick the hedge delay for this profile. A network with
    /// historically fast connections keeps the default hedge because the
    /// normal path will already win; a network with slow connects wants the
    /// TCP probe started earlier.
    ///
    /// The `udpInstabilityScore` input lets the caller force an immediate
    /// hedge when it has observed repeated UDP handshake failures. The score
    /// is OR-ed with the `preferTcp` bias, so a fully adaptive hedge kicks in
    /// without requiring the user to also flip the global Force TCP toggle.</summary>
    public static int HedgeDelayMs(bool preferTcpTransport, int sampleCount, int udpSamples,
        int tcpSamples, long medianConnectMs, string preferredProtocol,
        int udpInstabilityScore)
    {
        // A TCP bias or an instability score of two or more starts the TCP probe at once, ahead of
        // any sample-count check.
        if (preferTcpTransport || udpInstabilityScore >= 2)
            return 0;
        // Under three samples nothing is learned yet, so the default applies.
        if (sampleCount < 3)
            return DefaultDelayMs;
        // Both transports having won before, or a "tcp" protocol preference in any letter case,
        // means UDP cannot be relied on.
        if ((udpSamples > 0 && tcpSamples > 0) ||
            string.Equals(preferredProtocol, "tcp", StringComparison.OrdinalIgnoreCase))
            return AggressiveDelayMs;
        // Thresholds are checked largest first; 3000 ms or more gives 350, 1800 to 2999 ms gives
        // 450, below that 600.
        if (medianConnectMs >= 3000L)
            return AggressiveDelayMs;
        if (medianConnectMs >= 1800L)
            return MediumDelayMs;
        return DefaultDelayMs;
    }

    /// <summary>Normalize the unified hedge delay against the current global
    /// Force TCP setting. For UDP-first launches the learned value is clamped
    /// to the aggressive..default range; when Force TCP is enabled it collapses
    /// to immediate TCP hedging.</summary>
    public static int NormalizeDelayMs(bool preferTcpTransport, int learnedDelayMs)
        => preferTcpTransport ? 0 : Math.Clamp(learnedDelayMs, AggressiveDelayMs, DefaultDelayMs);
}
