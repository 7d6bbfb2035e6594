/*
 * Chooses a public IPv4 address to announce and tags its source. It tries the router address
 * first, then the first public UDP server-reflexive ICE candidate, then the initialized address.
 */
using System.Collections.Generic;
using System.Net;
using SIPSorcery.Net;
using NortaRel.Core;

namespace NortaRel.Network.Nat;

internal static class NatMappedPublicAddressResolver
{
    internal static (IPAddress? Address, string Source) Resolve(
        IPAddress? routerAddress,
        IEnumerable<RTCIceCandidate>? candidates,
        IPAddress? initializedAddress,
        bool requireRouterAddress)
    {
        if (IsPublicV4(routerAddress))
            return (routerAddress, "mapping");

        // In strict mode, a router address that is not public yields no address and skips the
        // other sources.
        if (requireRouterAddress)
            return (null, "none");

        if (candidates != null)
        {
            foreach (RTCIceCandidate c in candidates)
            {
                if (c.type != RTCIceCandidateType.srflx || c.protocol != RTCIceProtocol.udp)
                    continue;
                // Candidates whose address is not an IP literal, such as a hostname, are skipped.
                if (!IPAddress.TryParse(c.address, out IPAddress? parsedAddress))
                    continue;
                if (IsPublicV4(parsedAddress))
                    return (parsedAddress, "ice_srflx");
            }
        }

        if (!IsPublicV4(initializedAddress))
            return (null, "none");

        return (initializedAddress, "init_stun");
    }

    /// <summary>
    /// Null fails the family check, so only IPv4 addresses that PublicAddressPolicy accepts count
    /// as public.
    /// </summary>
    private static bool IsPublicV4(IPAddress? address) =>
        address?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
        PublicAddressPolicy.IsAnnounceablePublicIp(address.ToString());
}
