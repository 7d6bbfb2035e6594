/*
 * Classifies network interfaces as tunnel or virtual from their type and from text markers, and
 * ranks candidate paths with an additive score. Score adds fixed weights for gateway, subnet,
 * route choice, past success, interface type, link speed and STUN round-trip time.
 * ShouldBindPhysicalPath decides separately whether a non-virtual path that has a gateway is used.
 */
using System.Net.NetworkInformation;

namespace NortaRel.Core;

public static class NetworkPathScoring
{
    private static readonly string[] VpnMarkers = ["VPN", "WIREGUARD", "TAILSCALE", "ZEROTIER", "HAMACHI", "WARP", "TAP", "TUN", "MULLVAD"];
    private static readonly string[] VirtualMachineMarkers = ["VIRTUAL", "HYPER-V", "VMWARE", "VIRTUALBOX", "WSL", "DOCKER"];

    public static bool IsVpnOrTunnelInterface(NetworkInterfaceType type, string name, string description)
    {
        if (type == NetworkInterfaceType.Tunnel) return true;
        // Markers match as case-insensitive substrings of the name and description joined, so
        // short markers such as TAP or TUN also match inside longer words.
        string text = (name + " " + description).ToUpperInvariant();
        return VpnMarkers.Any(text.Contains);
    }

    public static bool IsVirtualInterface(NetworkInterfaceType type, string name, string description)
    {
        if (type == NetworkInterfaceType.Loopback) return true;
        // Every VPN or tunnel interface also counts as virtual.
        if (IsVpnOrTunnelInterface(type, name, description)) return true;
        string text = (name + " " + description).ToUpperInvariant();
        return VirtualMachineMarkers.Any(text.Contains);
    }

    public static int Score(NetworkInterfaceType type, bool hasGateway, bool sameSubnet, bool routeSelected,
        bool lastSuccessful, bool isVirtual, bool penalizeVirtual, long speedBitsPerSecond, int? stunRttMs, int successes = 0)
    {
        int score = 0;
        if (hasGateway) score += 500;
        if (sameSubnet) score += 5_000;
        if (routeSelected) score += (isVirtual && penalizeVirtual) ? 150 : 1_400;
        if (lastSuccessful) score += 2_500;
        // Each past success adds 180, capped at 1800 from ten successes on.
        if (successes > 0) score += Math.Min(1_800, successes * 180);
        score += type switch
        {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => 1_250,
            NetworkInterfaceType.Wireless80211 => 800,
            NetworkInterfaceType.Ppp or NetworkInterfaceType.Wman or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => 350,
            NetworkInterfaceType.Tunnel => -1_800,
            _ => 200
        };
        // A penalized virtual tunnel loses 1800 for its type plus 2400 here, and virtual
        // interfaces get no speed bonus.
        if (isVirtual && penalizeVirtual) score -= 2_400;
        if (speedBitsPerSecond > 0 && !isVirtual)
        {
            // 1 Gbit/s gives log2(1001)*40, about 398, capped at 350; 100 Mbit/s gives about 266.
            double mbps = Math.Max(1, speedBitsPerSecond / 1_000_000d);
            score += Math.Min(350, (int)(Math.Log2(mbps + 1) * 40));
        }
        // Adds 700 minus 3 per millisecond, floored at -300: 0 ms gives 700, 100 ms gives 400, and
        // 334 ms or more gives -300. A negative RTT is ignored.
        if (stunRttMs is { } rtt && rtt >= 0) score += Math.Max(-300, 700 - Math.Min(1_000, rtt) * 3);
        return score;
    }
    public static bool ShouldBindPhysicalPath(bool isVirtual, bool hasGateway, bool sameSubnet, bool lastSuccessful,
        bool hasFreshStunSuccess, bool hasFreshStunFailure, bool virtualRouteActive)
    {
        // Same subnet wins outright; otherwise a past success counts unless a fresh STUN failure
        // contradicts it, and a fresh STUN success counts only while a virtual route is active.
        if (isVirtual || !hasGateway) return false;
        if (sameSubnet) return true;
        if (lastSuccessful && !hasFreshStunFailure) return true;
        return virtualRouteActive && hasFreshStunSuccess;
    }
}
