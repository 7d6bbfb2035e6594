using System.Net;
using System.Net.NetworkInformation;

namespace NortaRel.Network.Signaling;

/// <summary>
/// Snapshot IPv4 route for raw TCP punch.
/// When the peer endpoint uses an address belonging to a VPN adapter, the kernel
/// must route based on the destination — explicit source binding on a physical
/// interface causes silent SYN drops (WSAECONNREFUSED / WSAEHOSTUNREACH).
/// </summary>
internal sealed record TcpPunchIpv4Route
{
    internal static readonly TcpPunchIpv4Route Automatic = new(null, false);

    private TcpPunchIpv4Route(
        IPAddress? preferredBindAddress,
        bool peerViaVpn)
    {
        PreferredBindAddress = preferredBindAddress;
        PeerViaVpn = peerViaVpn;
    }

    internal IPAddress? PreferredBindAddress { get; }

    internal bool PeerViaVpn { get; }

    /// <summary>
    /// VPN is checked first because a VPN route also has a null PreferredBindAddress and would
    /// otherwise report "auto".
    /// </summary>
    internal string BindMode => PeerViaVpn
        ? "vpn_system_route"
        : PreferredBindAddress is null ? "auto" : "explicit";

    internal static TcpPunchIpv4Route Select(
        IPAddress? preferredPhysical,
        IPAddress? publicRoute,
        IEnumerable<IPAddress> vpnAddresses)
    {
        // A VPN match drops preferredPhysical so the kernel picks the source address; a null
        // publicRoute never counts as VPN.
        if (publicRoute is not null && vpnAddresses.Contains(publicRoute))
            return new TcpPunchIpv4Route(null, true);
        return new TcpPunchIpv4Route(preferredPhysical, false);
    }
}
