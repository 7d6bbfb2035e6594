using System;

namespace NortaRel.Core;

/// <summary>
/// Pure rules for adopting a TCP-punch candidate socket in the race, kept free of
/// real connections so the side/origin decisions are unit-testable.
/// </summary>
public static class TcpPunchAdoptionPolicy
{
    /// <summary>
    /// Role and origin strings are compared exactly, so callers must pass these constants verbatim.
    /// </summary>
    public const string RoleCaller = "caller";
    public const string RoleTarget = "target";
    public const int AgreedConnectionGraceMs = 600;

    /// <summary>Socket obtained by awaiting the listener's inbound accept.</summary>
    public const string OriginAccepted = "accepted";
    /// <summary>Socket obtained by dialing out.</summary>
    public const string OriginConnected = "connected";

    /// <summary>
    /// Punch role names for the listener and dialer sides of the punch.
    /// </summary>
    public const string PunchRoleListener = "listener";
    public const string PunchRoleDialer = "dialer";

    /// <summary>Client-side cap on the port mapping request.</summary>
    public const int PunchPortMappingBudgetMs = 1500;

    /// <summary>One-shot settle after the decisive dial, before the keepalive takes over.</summary>
    public const int HoleOpenSettleMs = 120;

    /// <summary>Listener accept window.</summary>
    public const int ListenerAcceptWindowMs = 6500;

    /// <summary>True when an accepted remote endpoint matches the designated dialer's discovered address (case-insensitive IP compare).</summary>
    public static bool ListenerAcceptsPeer(string expectedPeerIp, string remoteIp) => !string.IsNullOrWhiteSpace(expectedPeerIp) && string.Equals(expectedPeerIp, remoteIp, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The connection origin a role naturally provides. The caller races peers
    /// outbound-first, so its candidate usually arrives as a dial; the target
    /// waits for the caller inbound, so its candidate usually arrives as an
    /// accept. Either origin is acceptable — see <see cref="ShouldAdopt"/>.
    /// </summary>
    public static string PreferredOrigin(string role) => role == RoleCaller ? OriginConnected : role == RoleTarget ? OriginAccepted : null;

    /// <summary>
    /// Adoption is origin-keyed, not side-keyed: whichever side wins the race
    /// keeps its own candidate, connected or accepted, because that socket is the
    /// one that already completed the TCP handshake. The role does not affect the decision.
    /// </summary>
    public static bool ShouldAdopt(string role, string origin) => !string.IsNullOrWhiteSpace(origin) && (string.Equals(origin, OriginConnected, StringComparison.Ordinal) || string.Equals(origin, OriginAccepted, StringComparison.Ordinal));
}
