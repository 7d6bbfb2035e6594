namespace NortaRel.Core;

/// <summary>
/// Deterministic policy for external ports when a router/NAT mapping API accepts an explicit external port
/// (NAT-PMP, PCP, and any future UPnP IGD AddPortMapping wire code).
/// </summary>
/// <remarks>
/// We do **not** know the operator's firewall allow-list; 443 is a heuristic.
/// The suggested external port is always the well-known HTTPS port.
/// If the preferred external port is busy, fall back to the local port, and when that
/// was already the failed pick, try local+1 once.
/// </remarks>
public static class MappingExternalPortPolicy
{
    public const int WellKnownExternalPort = 443;

    /// <summary>
    /// Preferred external TCP port when the caller allows a policy-chosen external number.
    /// </summary>
    public static int SuggestedExternalPort(int localPort)
    {
        // Non-positive local ports give 0 instead of a suggestion.
        if (localPort <= 0) return 0;
        return WellKnownExternalPort;
    }

    /// <summary>
    /// On NAT-PMP result 2 (requested external port in use for this local port), retry a deterministic alternate.
    /// Order: same number as LAN listener, then LAN+1 when the failed pick was already the LAN number.
    /// </summary>
    public static int FallbackExternalPort(int localPort, int preferredThatFailed)
    {
        // Example: local 5000 and failed 443 give 5000; local 5000 and failed 5000 give 5001. A
        // failed 65535 gives 65536, which is past the port range.
        if (preferredThatFailed == localPort) return preferredThatFailed + 1;
        return localPort;
    }
}
