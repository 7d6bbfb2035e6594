using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

[Collection(ProcessWideState.Name)]
public sealed class NetworkPathSelectorTests : IDisposable
{
    private readonly Func<IEnumerable<IPAddress>, Task> _originalRefresh = NetworkPathSelector.RefreshProbes;
    private readonly List<IPAddress> _probed = new();

    public NetworkPathSelectorTests() =>
        NetworkPathSelector.RefreshProbes = addresses => { lock (_probed) _probed.AddRange(addresses); return Task.CompletedTask; };

    public void Dispose() => NetworkPathSelector.RefreshProbes = _originalRefresh;

    private static (IPAddress Address, IPAddress Mask)? FirstLocalIPv4()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var u in nic.GetIPProperties().UnicastAddresses)
                if (u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask is not null
                    && !IPAddress.IsLoopback(u.Address) && u.Address.GetAddressBytes()[0] != 169)
                    return (u.Address, u.IPv4Mask);
        }
        return null;
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var (x, y, m) = (a.GetAddressBytes(), b.GetAddressBytes(), mask.GetAddressBytes());
        for (int i = 0; i < 4; i++)
            if ((x[i] & m[i]) != (y[i] & m[i])) return false;
        return true;
    }

    [Fact]
    public void TheInterfaceOnTheRemotesSubnetRanksFirst()
    {
        if (FirstLocalIPv4() is not var (local, mask)) return; // no IPv4 interface to rank here
        var remote = new PeerInfo("", 0, local.ToString(), 0);

        var ranked = NetworkPathSelector.Rank(remote, Array.Empty<IPAddress>(), null, null, null, out var route);

        Assert.InRange(ranked.Count, 1, 3);
        Assert.True(SameSubnet(ranked[0], local, mask));
        Assert.DoesNotContain(ranked, IPAddress.IsLoopback);
        Assert.NotNull(route);
        Assert.Contains(ranked[0], _probed);
    }

    [Fact]
    public void ARemoteWithoutAUsableLocalAddressStillGetsARanking()
    {
        var ranked = NetworkPathSelector.Rank(new PeerInfo("", 0, "not-an-address", 0),
            Array.Empty<IPAddress>(), null, "unknown-peer", null, out var route);

        Assert.InRange(ranked.Count, 0, 3);
        Assert.DoesNotContain(ranked, IPAddress.IsLoopback);
        Assert.Equal("auto", route.BindMode);
    }
}
