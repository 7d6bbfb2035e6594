using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NortaRel.Media.Audio;
using NortaRel.Services;
using NortaRel.Tests.Network;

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

    [Fact]
    public async Task TheBindingReplyGivesThePublicEndpoint()
    {
        var mapped = new IPEndPoint(IPAddress.Parse("203.0.113.5"), 40000);
        using var server = new StunResponder(mapped, advertiseOther: false, false, false);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource(5000);

        var result = await PeerService.StunBindingAsync(socket, server.Endpoint, cts.Token);

        Assert.Equal(mapped, result);
    }

    [Fact]
    public async Task AReplyForAnotherTransactionIsIgnored()
    {
        using var server = new StunResponder(new IPEndPoint(IPAddress.Parse("203.0.113.6"), 40001), false, false, false,
            corruptTransaction: true);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource(1500);

        var result = await PeerService.StunBindingAsync(socket, server.Endpoint, cts.Token);

        Assert.True(server.Requests > 0);
        Assert.Null(result);
    }
}
