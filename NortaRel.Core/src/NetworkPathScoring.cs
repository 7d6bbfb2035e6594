using System.Net.NetworkInformation;

namespace NortaRel.Core;

/// <summary>Pure policy for translating operating-system network facts into one common scale.</summary>
public static class NetworkPathScoring
{
    private static readonly string[] VpnMarkers =
    [
        "VPN", "WIREGUARD", "TAILSCALE", "ZEROTIER", "HAMACHI",
        "WARP", "TAP", "TUN", "MULLVAD"
    ];
    private static readonly string[] VirtualMachineMarkers =
    [
        "VIRTUAL", "HYPER-V", "VMWARE", "VIRTUALBOX", "WSL", "DOCKER"
    ];

    public static bool IsVpnOrTunnelInterface(NetworkInterfaceType type, string name, string description)
    {
        if (type == NetworkInterfaceType.Tunnel) return true;
        string combined = (name + " " + description).ToUpperInvariant();
        // Substring match: a marker anywhere in the uppercased name or description counts.
        return VpnMarkers.Any(combined.Contains);
    }

    public static bool IsVirtualInterface(NetworkInterfaceType type, string name, string description)
    {
        if (type == NetworkInterfaceType.Loopback) return true;
        // Every VPN or tunnel adapter is also virtual, so the virtual penalty covers them too.
        if (IsVpnOrTunnelInterface(type, name, description)) return true;
        string combined = (name + " " + description).ToUpperInvariant();
        return VirtualMachineMarkers.Any(combined.Contains);
    }

    public static int Score(
        NetworkInterfaceType type, bool hasGateway, bool sameSubnet, bool routeSelected,
        bool lastSuccessful, bool isVirtual, bool penalizeVirtual,
        long speedBitsPerSecond, int? stunRttMs, int successes = 0)
    {
        int score = 0;
        if (hasGateway) score += 500;
        // Same subnet outweighs the other terms. A wired same-subnet adapter with a gateway
        // reaches 500 + 5000 + 1250 = 6750 before speed and RTT.
        if (sameSubnet) score += 5_000;
        // A penalized virtual adapter gets 150 instead of 1400 here, then loses 2400 more below.
        if (routeSelected) score += isVirtual && penalizeVirtual ? 150 : 1_400;
        if (lastSuccessful) score += 2_500;
        // 180 per success, capped at 10 successes (1800).
        if (successes > 0) score += Math.Min(1_800, successes * 180);
        score += type switch
        {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or
                NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => 1_250,
            NetworkInterfaceType.Wireless80211 => 800,
            NetworkInterfaceType.Ppp or NetworkInterfaceType.Wman or
                NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => 350,
            NetworkInterfaceType.Tunnel => -1_800,
            _ => 200
        };
        if (isVirtual && penalizeVirtual) score -= 2_400;

        if (speedBitsPerSecond > 0 && !isVirtual)
        {
            // A saturating log keeps 1G links modestly preferred without letting
            // adapter-advertised link speed override LAN or working-path evidence.
            double mbps = Math.Max(1, speedBitsPerSecond / 1_000_000d);
            // 1 Gbit/s gives log2(1001) * 40 ≈ 398, capped to 350. 100 Mbit/s gives about 266.
            score += Math.Min(350, (int)(Math.Log2(mbps + 1) * 40));
        }
        if (stunRttMs is >= 0)
            score += Math.Max(-300, 700 - Math.Min(1_000, stunRttMs.Value) * 3);
        return score;
    }

    /// <summary>
    /// A physical adapter with a gateway is bound when it shares the subnet, when it
    /// worked before and no fresh STUN probe failed, or when a virtual route is
    /// active and a fresh STUN probe succeeded on it.
    /// </summary>
    public static bool ShouldBindPhysicalPath(
        bool isVirtual, bool hasGateway, bool sameSubnet, bool lastSuccessful,
        bool hasFreshStunSuccess, bool hasFreshStunFailure, bool virtualRouteActive)
    {
        if (isVirtual || !hasGateway) return false;
        if (sameSubnet) return true;
        // Checked after sameSubnet, so a same-subnet adapter binds even after a fresh STUN
        // failure.
        if (lastSuccessful && !hasFreshStunFailure) return true;
        return virtualRouteActive && hasFreshStunSuccess;
    }
}
