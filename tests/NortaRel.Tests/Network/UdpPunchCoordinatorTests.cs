using System.Net;
using System.Net.Sockets;
using NortaRel.Network.Signaling;
using SIPSorcery.Net;

namespace NortaRel.Tests.Network;

[Collection(ProcessWideState.Name)]
public class UdpPunchCoordinatorTests
{
    [Fact]
    public async Task EndpointsAreExchangedAndUnusableOnesDropped()
    {
        // "bad" cannot be parsed and port 0 is unusable, so both must be dropped. The IPv6
        // endpoint is kept.
        using var server = new LocalSignalingServer((_, _, _) =>
            (200, "{\"mapping\":\"symmetric\",\"endpoints\":[\"127.0.0.1:40001\",\"bad\",\"127.0.0.1:0\",\"[::1]:40002\"]}"));

        // The space in "SIG 1" must be escaped as %20 in the request path.
        var peer = await UdpPunchCoordinator.ExchangeAsync("SIG 1", "callee", 50000, new[] { "192.0.2.1:50000" }, CancellationToken.None);

        Assert.Equal("symmetric", peer!.Mapping);
        Assert.Equal(new[] { IPEndPoint.Parse("127.0.0.1:40001"), IPEndPoint.Parse("[::1]:40002") }, peer.Endpoints);
        var request = Assert.Single(server.Requests);
        Assert.StartsWith("/api/p2p/udp-punch/SIG%201?timeout=", request.Path);
        Assert.Contains("\"endpoints\":[\"192.0.2.1:50000\"]", request.Body);
    }

    [Fact]
    public async Task PacketsLeaveFromTheIcePortUntilTheConnectionIsUp()
    {
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // ICE's socket, shareable as Windows shares a port with a SO_REUSEADDR socket.
        using var ice = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        ice.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        ice.Bind(new IPEndPoint(IPAddress.Any, 0));
        int icePort = ((IPEndPoint)ice.LocalEndPoint!).Port;
        int checks = 0;

        // The callback reports the connection up on its third call, so exactly two packets go out.
        int sent = await UdpPunchCoordinator.SprayAsync(icePort, new[] { (IPEndPoint)peer.Client.LocalEndPoint! },
            () => ++checks > 2, CancellationToken.None);
        var packet = await peer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(2));

        Assert.Equal(2, sent);
        // The packet must come from the ICE port, which the spray shares through address reuse.
        Assert.Equal(icePort, packet.RemoteEndPoint.Port);
    }

    [Fact]
    public async Task NoPunchWithoutALocalPort()
    {
        var events = new List<string>();
        // A fresh channel has no local port, so the run ends at once with a single event.
        await UdpPunchCoordinator.RunAsync("SIG", "caller", new RtpIceChannel(), (name, details) => events.Add(name + " " + details), CancellationToken.None);
        Assert.Equal(new[] { "udp_punch_end result=no_local_port" }, events);
    }
}
