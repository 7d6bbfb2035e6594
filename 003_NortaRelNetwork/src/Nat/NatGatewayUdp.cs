using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NortaRel.Network.Nat;

/// <summary>
/// UDP request/reply exchange with the local router, shared by PCP (RFC 6887) and NAT-PMP
/// (RFC 6886): both send to port 5351 of the default gateway and retransmit with a doubling
/// timeout until a matching reply arrives.
/// </summary>
internal static class NatGatewayUdp
{
    internal const int ServerPort = 5351;
    private const int InitialTimeoutMs = 250;
    private const int Attempts = 4;

    /// <summary>
    /// The preferred IPv4 interface's address and its IPv4 gateway, or null when there is none.
    /// </summary>
    internal static (IPAddress Local, IPAddress Gateway)? GetGateway()
    {
        var preferred = NatGatewaySelector.GetPreferredIPv4();
        if (preferred is null) return null;
        var local = preferred.Value.LocalAddress;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            IPInterfaceProperties props;
            try { props = nic.GetIPProperties(); }
            catch (NetworkInformationException) { continue; }
            if (!props.UnicastAddresses.Any(u => u.Address.Equals(local))) continue;
            var gateway = props.GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway is not null) return (local, gateway);
        }
        return null;
    }

    /// <summary>
    /// Runs <paramref name="map"/> from the preferred interface's address against port 5351 of
    /// its gateway; with no gateway, a failed mapping named <paramref name="method"/>.
    /// </summary>
    internal static async Task<NatPortMapping.Result> MapOnGatewayAsync(
        string method, Func<IPAddress, IPEndPoint, Task<NatPortMapping.Result>> map)
    {
        var gateway = GetGateway();
        if (gateway is null)
            return new NatPortMapping.Result(false, method, 0, null);
        return await map(gateway.Value.Local, new IPEndPoint(gateway.Value.Gateway, ServerPort)).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends <paramref name="request"/> to <paramref name="server"/> from <paramref name="local"/>
    /// and returns the first reply that <paramref name="accept"/> takes, or null after the last
    /// retransmission times out. Replies from any other address are ignored.
    /// </summary>
    internal static async Task<byte[]?> ExchangeAsync(
        IPAddress local, IPEndPoint server, byte[] request, Func<byte[], bool> accept, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(local, 0));
        int timeoutMs = InitialTimeoutMs;
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            await udp.SendAsync(request, server, ct).ConfigureAwait(false);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(timeoutMs);
            try
            {
                while (true)
                {
                    var reply = await udp.ReceiveAsync(wait.Token).ConfigureAwait(false);
                    if (reply.RemoteEndPoint.Address.Equals(server.Address) && accept(reply.Buffer))
                        return reply.Buffer;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                timeoutMs *= 2;
            }
            catch (SocketException)
            {
                // An ICMP port unreachable surfaces as a reset: nothing listens there.
                return null;
            }
        }
        return null;
    }
}
