using System.Net;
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
    /// Runs <paramref name="map"/> from the preferred interface's address against port 5351 of
    /// its gateway; with no gateway, a failed mapping named <paramref name="method"/>.
    /// </summary>
    internal static async Task<NatPortMapping.Result> MapOnGatewayAsync(
        string method, Func<IPAddress, IPEndPoint, Task<NatPortMapping.Result>> map)
    {
        var gateway = NatGatewaySelector.GetPreferredIPv4();
        if (gateway is null)
            return new NatPortMapping.Result(false, method, 0, null);
        return await map(gateway.Value.LocalAddress, new IPEndPoint(gateway.Value.Gateway, ServerPort)).ConfigureAwait(false);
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
