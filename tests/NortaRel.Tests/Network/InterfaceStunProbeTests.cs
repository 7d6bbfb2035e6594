using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NortaRel.Network.Signaling;

namespace NortaRel.Tests.Network;

public class InterfaceStunProbeTests
{
    [Fact]
    public async Task BindingResponseCachesTheRttAndSilenceMarksAFailure()
    {
        using var stun = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var server = (IPEndPoint)stun.Client.LocalEndPoint!;
        var answer = Task.Run(async () =>
        {
            // The wait bounds the test if no probe is sent.
            var request = await stun.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            var reply = new byte[32];
            // Binding success response. Its length of 12 covers one attribute: a 4-byte header
            // plus an 8-byte IPv4 address.
            BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 12);
            // Without the echoed cookie and transaction id, the probe would not match this reply
            // to its request.
            request.Buffer.AsSpan(4, 16).CopyTo(reply.AsSpan(4));   // cookie and transaction id
            // MAPPED-ADDRESS 127.0.0.1:1.
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), 0x0001);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(22), 8);
            // Byte 25 is the IPv4 family and byte 27 is the low byte of port 1.
            reply[25] = 1;
            reply[27] = 1;
            IPAddress.Loopback.GetAddressBytes().CopyTo(reply, 28);
            await stun.SendAsync(reply, request.RemoteEndPoint);
            return request.Buffer;
        });

        await InterfaceStunProbe.ProbeAsync(IPAddress.Loopback, server, CancellationToken.None);
        var sent = await answer;

        // The probe sends a Binding Request (0x0001) with no attributes (length 0) and the RFC
        // 5389 magic cookie.
        Assert.Equal((0x0001, 0, 0x2112A442u), (BinaryPrimitives.ReadUInt16BigEndian(sent), BinaryPrimitives.ReadUInt16BigEndian(sent.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(sent.AsSpan(4))));
        Assert.NotNull(InterfaceStunProbe.GetCachedRtt(IPAddress.Loopback));
        Assert.False(InterfaceStunProbe.HasFreshFailure(IPAddress.Loopback));

        // The answering task ended after one reply, so this probe times out. The failure replaces
        // the cached RTT rather than keeping the old one.
        await InterfaceStunProbe.ProbeAsync(IPAddress.Loopback, server, CancellationToken.None);   // nobody answers now

        Assert.Null(InterfaceStunProbe.GetCachedRtt(IPAddress.Loopback));
        Assert.True(InterfaceStunProbe.HasFreshFailure(IPAddress.Loopback));
    }
}
