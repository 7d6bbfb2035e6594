using System.Net;
using NortaRel.Network.Signaling;

namespace NortaRel.Tests.Network;

public class TcpPunchIpv4RouteTests
{
    [Theory]
    [InlineData("192.168.1.5", "10.8.0.2", "vpn_system_route", null)]
    [InlineData("192.168.1.5", "192.168.1.5", "explicit", "192.168.1.5")]
    [InlineData(null, null, "auto", null)]
    public void SelectLeavesVpnRoutesToTheSystem(string? physical, string? publicRoute, string mode, string? bind)
    {
        var route = TcpPunchIpv4Route.Select(
            physical is null ? null : IPAddress.Parse(physical),
            publicRoute is null ? null : IPAddress.Parse(publicRoute),
            [IPAddress.Parse("10.8.0.2")]);

        Assert.Equal(mode, route.BindMode);
        Assert.Equal(bind, route.PreferredBindAddress?.ToString());
    }
}
