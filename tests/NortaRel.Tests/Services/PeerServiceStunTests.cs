using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

public sealed class PeerServiceStunTests
{
    /// <summary>A STUN server on 127.0.0.1 that answers one binding request.</summary>
    private static async Task AnswerOnceAsync(UdpClient server, IPEndPoint mapped, bool sameTransaction)
    {
        var request = await server.ReceiveAsync();
        var reply = new byte[32];
        BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 12);
        request.Buffer.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
        if (!sameTransaction) reply[19] ^= 0xFF;
        // XOR-MAPPED-ADDRESS, IPv4.
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(22), 8);
        reply[25] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(26), (ushort)(mapped.Port ^ 0x2112));
        var addr = BinaryPrimitives.ReadUInt32BigEndian(mapped.Address.GetAddressBytes());
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(28), addr ^ 0x2112A442);
        await server.SendAsync(reply, request.RemoteEndPoint);
    }

    [Fact]
    public async Task TheBindingReplyGivesThePublicEndpoint()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var mapped = new IPEndPoint(IPAddress.Parse("203.0.113.5"), 40000);
        var answer = AnswerOnceAsync(server, mapped, sameTransaction: true);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource(5000);

        var result = await PeerService.StunBindingAsync(socket, (IPEndPoint)server.Client.LocalEndPoint!, cts.Token);

        await answer;
        Assert.Equal(mapped, result);
    }

    [Fact]
    public async Task AReplyForAnotherTransactionIsIgnored()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var answer = AnswerOnceAsync(server, new IPEndPoint(IPAddress.Parse("203.0.113.6"), 40001), sameTransaction: false);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource(1500);

        var result = await PeerService.StunBindingAsync(socket, (IPEndPoint)server.Client.LocalEndPoint!, cts.Token);

        await answer;
        Assert.Null(result);
    }
}
