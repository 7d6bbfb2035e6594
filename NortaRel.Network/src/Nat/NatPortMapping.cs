using System.Net;

namespace NortaRel.Network.Nat;

/// <summary>
/// Port mapping on the router (UPnP, PCP or NAT-PMP) for a local UDP or TCP port.
/// </summary>
internal static class NatPortMapping
{
    /// <summary>Lifetime asked of PCP and NAT-PMP; UPnP mappings last until deleted.</summary>
    private const int LifetimeSeconds = 7200;

    /// <summary>
    /// Outcome of a mapping attempt. Method names the protocol that opened the port ("UPnP",
    /// "PCP", "NAT-PMP"); ExternalIp is the public address the router reported, if any.
    /// </summary>
    internal sealed record Result(bool AnySuccess, string Method, int ExternalPort, IPAddress? ExternalIp);

    internal static Task<Result> TryOpenUdpAsync(int localPort, CancellationToken ct)
        => TryOpenAsync(localPort, tcp: false, ct);

    internal static Task<Result> TryOpenTcpAsync(int localPort, CancellationToken ct)
        => TryOpenAsync(localPort, tcp: true, ct);

    /// <summary>
    /// Tries UPnP, then PCP, then NAT-PMP, asking for the local port number outside; the first
    /// that succeeds wins. A failure of all three names the last method tried.
    /// </summary>
    private static async Task<Result> TryOpenAsync(int localPort, bool tcp, CancellationToken ct)
    {
        string transport = tcp ? "TCP" : "UDP";
        int upnpPort = await UPnPService.TryOpenPortAsync(localPort, localPort, "NortaRel P2P", transport).ConfigureAwait(false);
        if (upnpPort > 0)
        {
            var externalIp = await UPnPService.TryGetExternalIpAsync().ConfigureAwait(false);
            return new Result(true, "UPnP", upnpPort, externalIp);
        }
        ct.ThrowIfCancellationRequested();

        var pcp = tcp
            ? await PcpService.TryMapTcpAsync(localPort, localPort, LifetimeSeconds, ct).ConfigureAwait(false)
            : await PcpService.TryMapUdpAsync(localPort, localPort, LifetimeSeconds, ct).ConfigureAwait(false);
        if (pcp.AnySuccess) return pcp;

        return tcp
            ? await NatPmpService.TryMapTcpAsync(localPort, localPort, LifetimeSeconds, ct).ConfigureAwait(false)
            : await NatPmpService.TryMapUdpAsync(localPort, localPort, LifetimeSeconds, ct).ConfigureAwait(false);
    }
}
