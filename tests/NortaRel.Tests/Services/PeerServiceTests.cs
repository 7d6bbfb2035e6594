using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NortaRel.Media.Audio;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

/// <summary>
/// Rules PeerService keeps for the session: upload lease, kept volume, remembered transport, and
/// its STUN binding against a server on 127.0.0.1.
/// </summary>
public class PeerServiceTests
{
    [Fact]
    public void OnlyOneUploadRunsAtATimeAndItsLeaseFreesTheNext()
    {
        using var peer = new PeerService();

        var first = peer.TryAcquireFileUploadLease();
        Assert.NotNull(first);
        Assert.Null(peer.TryAcquireFileUploadLease());

        first!.Dispose();
        first.Dispose();
        using var second = peer.TryAcquireFileUploadLease();
        Assert.NotNull(second);
        Assert.Null(peer.TryAcquireFileUploadLease());
    }

    [Fact]
    public void APlaybackDeviceTheRecoveryBuildsPlaysAtTheKeptVolume()
    {
        using var peer = new PeerService();
        peer.AudioPlaybackVolume = 0.3f;
        using var device = new AudioPlaybackService();

        // The recovery's prepare step, which runs before every (re)start of the device.
        typeof(PeerService).GetMethod("AttachAudioPlaybackHandlers", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(peer, new object[] { device });

        Assert.Equal(0.3f, device.Volume);
    }

    [Fact]
    public void ANewSessionToTheSameRemoteStartsFromTheProfileItFellBackTo()
    {
        const string alternate = "{\"routes\":[{\"family\":\"tcp\"}]}";
        using var first = new PeerService { RemoteProfileKey = "111-222-333" };
        first.SetDescribedTransportProfile(alternate);

        using var next = new PeerService { RemoteProfileKey = "111-222-333" };
        using var other = new PeerService { RemoteProfileKey = "999-888-777" };

        Assert.True(next.RestoreRememberedDescribedTransport());
        Assert.Equal(alternate, next.DescribedTransportProfileJson);
        Assert.False(other.RestoreRememberedDescribedTransport());
        Assert.Null(other.DescribedTransportProfileJson);
    }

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
