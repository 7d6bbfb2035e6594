using System.Net;
using NortaRel.Network.Nat;
using SIPSorcery.Net;

namespace NortaRel.Tests.Network;

public class NatMappedPublicAddressResolverTests
{
    private static readonly IPAddress Public = IPAddress.Parse("203.0.113.9");

    private static readonly RTCIceCandidate[] Candidates =
    [
        new() { type = RTCIceCandidateType.host, protocol = RTCIceProtocol.udp, address = "198.51.100.1" },
        new() { type = RTCIceCandidateType.srflx, protocol = RTCIceProtocol.tcp, address = "198.51.100.2" },
        new() { type = RTCIceCandidateType.srflx, protocol = RTCIceProtocol.udp, address = "10.0.0.2" },
        new() { type = RTCIceCandidateType.srflx, protocol = RTCIceProtocol.udp, address = "198.51.100.4" },
    ];

    [Fact]
    public void ResolvePrefersRouterThenPublicUdpSrflxThenStartupAddress()
    {
        // A public router mapping comes first, whatever the candidates say.
        Assert.Equal((Public, "mapping"), NatMappedPublicAddressResolver.Resolve(Public, Candidates, null, false));
        // A private router address is skipped. Among the candidates, only UDP srflx with a public
        // address counts, which rules out host, TCP and 10.0.0.2.
        Assert.Equal((IPAddress.Parse("198.51.100.4"), "ice_srflx"),
            NatMappedPublicAddressResolver.Resolve(IPAddress.Parse("192.168.1.1"), Candidates, Public, false));
        // The first three candidates lack a public UDP srflx, so the startup STUN address is used.
        Assert.Equal((Public, "init_stun"), NatMappedPublicAddressResolver.Resolve(null, Candidates[..3], Public, false));
        Assert.Equal((null, "none"),
            NatMappedPublicAddressResolver.Resolve(null, null, IPAddress.Parse("100.64.0.1"), false));
    }

    [Fact]
    public void ResolveWhenRouterAddressIsRequiredIgnoresCandidatesAndStartupAddress()
        => Assert.Equal((null, "none"),
            NatMappedPublicAddressResolver.Resolve(IPAddress.Parse("10.8.0.1"), Candidates, Public, true));
}
