using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NortaRel.Core;

namespace NortaRel.Network.Nat;

/// <summary>
/// Finds the IPv4 interface that faces the local router, for UPnP discovery and port mapping.
/// </summary>
internal static class NatGatewaySelector
{
    internal readonly record struct PreferredIPv4(IPAddress LocalAddress, IPAddress Gateway);

    /// <summary>
    /// The first IPv4 address of an adapter with an IPv4 gateway, physical adapters first, and
    /// that gateway. A VPN or tunnel adapter is never chosen: the gateway behind it is not the
    /// local router. Null when there is none.
    /// </summary>
    internal static PreferredIPv4? GetPreferredIPv4()
    {
        var adapters = GatewayAdapters()
            .Where(x => !NetworkPathScoring.IsVpnOrTunnelInterface(x.Nic.NetworkInterfaceType, x.Nic.Name, x.Nic.Description))
            .OrderBy(x => NetworkPathScoring.IsVirtualInterface(x.Nic.NetworkInterfaceType, x.Nic.Name, x.Nic.Description));
        foreach (var (_, props) in adapters)
        {
            foreach (var unicast in props.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address))
                    return new PreferredIPv4(unicast.Address, props.GatewayAddresses.Select(g => g.Address).First(IsIPv4Gateway));
            }
        }
        return null;
    }

    /// <summary>
    /// True when a VPN or tunnel adapter and a physical adapter both have an IPv4 gateway; the
    /// router may then report the VPN's address as its external IP.
    /// </summary>
    internal static bool HasVpnAndPhysicalIPv4Gateways()
    {
        bool vpn = false, physical = false;
        foreach (var (nic, _) in GatewayAdapters())
        {
            if (NetworkPathScoring.IsVpnOrTunnelInterface(nic.NetworkInterfaceType, nic.Name, nic.Description))
                vpn = true;
            else if (!NetworkPathScoring.IsVirtualInterface(nic.NetworkInterfaceType, nic.Name, nic.Description))
                physical = true;
        }
        return vpn && physical;
    }

    /// <summary>Up, non-loopback adapters with an IPv4 gateway other than 0.0.0.0.</summary>
    private static IEnumerable<(NetworkInterface Nic, IPInterfaceProperties Props)> GatewayAdapters()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            IPInterfaceProperties props;
            // An adapter whose properties cannot be read is skipped.
            try { props = nic.GetIPProperties(); }
            catch (NetworkInformationException) { continue; }
            if (props.GatewayAddresses.Any(g => IsIPv4Gateway(g.Address)))
                yield return (nic, props);
        }
    }

    private static bool IsIPv4Gateway(IPAddress address)
        => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any);
}
