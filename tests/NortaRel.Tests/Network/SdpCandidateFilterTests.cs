using System.Net;
using System.Net.Sockets;
using NortaRel.Network.Signaling;

namespace NortaRel.Tests.Network;

public class SdpCandidateFilterTests
{
    private const string Sdp =
        "v=0\r\n" +
        "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n" +
        "a=candidate:1 1 udp 2122317823 192.168.1.20 50000 typ host\r\n" +
        "a=candidate:2 1 udp 2130706431 169.254.10.1 50001 typ host\r\n" +
        "a=candidate:3 1 udp 1694498815 2001:db8::5 50002 typ srflx raddr 0.0.0.0 rport 0\r\n" +
        "a=candidate:4 1 udp 16777215 203.0.113.9 3478 typ relay raddr 0.0.0.0 rport 0\r\n";

    [Fact]
    public void RelayCandidatesAreRefusedInBothDirections()
    {
        Assert.True(SdpCandidateFilter.IsRelayCandidate("candidate:4 1 udp 16777215 203.0.113.9 3478 typ relay"));
        Assert.False(SdpCandidateFilter.IsRelayCandidate("candidate:1 1 udp 2130706431 192.168.1.20 50000 typ host"));

        // EnforceP2pOnly filters the remote description, and Apply filters the local one.
        string remote = SdpCandidateFilter.EnforceP2pOnly(Sdp, null);
        string local = SdpCandidateFilter.Apply(Sdp, null, Array.Empty<IPAddress>(), null);

        Assert.DoesNotContain("typ relay", remote);
        Assert.DoesNotContain("typ relay", local);
        // Five lines remain: v=, m= and three candidates, with only the relay line removed.
        Assert.Equal(5, remote.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Theory]
    [InlineData("169.254.3.4", true)]
    [InlineData("fe80::1", true)]
    [InlineData("2001:0:4136:e378::1", true)]   // Teredo
    [InlineData("2002:c000:204::1", true)]      // 6to4
    [InlineData("192.168.1.20", false)]
    [InlineData("2001:db8::5", false)]
    public void UnreliableHostAddressesAreRecognised(string address, bool unreliable)
        => Assert.Equal(unreliable, SdpCandidateFilter.IsUnreliableHostAddress(IPAddress.Parse(address)));

    [Fact]
    public void LinkLocalIsOnlyTheApipaRange()
    {
        Assert.True(SdpCandidateFilter.IsIPv4LinkLocal(IPAddress.Parse("169.254.0.1")));
        Assert.False(SdpCandidateFilter.IsIPv4LinkLocal(IPAddress.Parse("169.253.0.1")));
        Assert.False(SdpCandidateFilter.IsIPv4LinkLocal(IPAddress.Parse("fe80::1")));
    }

    [Fact]
    public void LocalSdpRanksHostsByRouteAndFamily()
    {
        string result = SdpCandidateFilter.Apply(Sdp, null, new[] { IPAddress.Parse("192.168.1.20") }, AddressFamily.InterNetworkV6);

        // Route host: local preference 0xFFFF. Link-local host: local preference 0.
        Assert.Contains($"a=candidate:1 1 udp {(126u << 24) | 0xFFFF00u | 255u} 192.168.1.20", result);
        // The component is 1, so the low byte is 256 − 1 = 255.
        Assert.Contains($"a=candidate:2 1 udp {(126u << 24) | 255u} 169.254.10.1", result);
        // Learned family: +1024 local preference (1694498815 has local preference 0xFFFF, capped at 0xFFFE).
        Assert.Contains($"a=candidate:3 1 udp {(100u << 24) | 0xFFFE00u | 255u} 2001:db8::5", result);
    }
}
