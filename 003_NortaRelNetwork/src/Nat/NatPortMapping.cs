using System.Net;

namespace NortaRel.Network.Nat;

/// <summary>
/// Port mapping on the router (UPnP, PCP or NAT-PMP) for a local UDP or TCP port.
/// </summary>
internal static class NatPortMapping
{
    /// <summary>
    /// Outcome of a mapping attempt. Method names the protocol that opened the port ("UPnP",
    /// "PCP", "NAT-PMP"); ExternalIp is the public address the router reported, if any.
    /// </summary>
    internal sealed record Result(bool AnySuccess, string Method, int ExternalPort, IPAddress? ExternalIp);
}
