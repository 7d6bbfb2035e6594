using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

[Collection(ProcessWideState.Name)]
public sealed class NetworkPathSelectorTests : IDisposable
{
    /// <summary>
    /// Saved so Dispose can put back the probe hook, which is shared by the whole process; the
    /// collection keeps other tests that use it from running at the same time.
    /// </summary>
    private readonly Func<IEnumerable<IPAddress>, Task> _originalRefresh = NetworkPathSelector.RefreshProbes;
    private readonly List<IPAddress> _probed = new();

    /// <summary>
    /// Ranked addresses are recorded here instead of being measured. The list is read under the
    /// same lock.
    /// </summary>
    public NetworkPathSelectorTests() =>
        NetworkPathSelector.RefreshProbes = addresses => { lock (_probed) _probed.AddRange(addresses); return Task.CompletedTask; };

    public void Dispose() => NetworkPathSelector.RefreshProbes = _originalRefresh;

    /// <summary>The first physical IPv4 address of this machine, if it has one.</summary>
    private static (IPAddress Address, IPAddress Mask)? FirstLocalIPv4()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || NetworkPathScoring.IsVirtualInterface(nic.NetworkInterfaceType, nic.Name, nic.Description)) continue;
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
        // Only the first four bytes are compared, so both addresses and the mask must be IPv4.
        for (int i = 0; i < 4; i++)
            if ((x[i] & m[i]) != (y[i] & m[i])) return false;
        return true;
    }

    [Fact]
    public void TheInterfaceOnTheRemotesSubnetRanksFirst()
    {
        // A machine without a physical IPv4 address gets a remote with no usable address instead.
        var local = FirstLocalIPv4();
        var remote = new PeerInfo("", 0, local?.Address.ToString() ?? "not-an-address", 0);

        var ranked = NetworkPathSelector.Rank(remote, Array.Empty<IPAddress>(), null, null, null, out _);

        Assert.True(ranked.Count <= 3);
        Assert.DoesNotContain(ranked, IPAddress.IsLoopback);
        // Every ranked address is re-measured.
        lock (_probed) Assert.All(ranked, address => Assert.Contains(address, _probed));
        // Only a machine with a physical IPv4 address can expect a first entry; without one the
        // ranking may be empty.
        if (local is (var address, var mask))
            Assert.True(SameSubnet(ranked[0], address, mask));
    }
}
