using System.Text.Json;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

public class ViewerPingAndUploadLeaseTests
{
    private static (LoopTransport viewer, LoopTransport host) Link()
    {
        var viewer = new LoopTransport();
        var host = new LoopTransport { Peer = viewer };
        viewer.Peer = host;
        return (viewer, host);
    }

    [Fact]
    public void APongForATokenNeverSentOrAlreadyAnsweredReportsNothing()
    {
        var (viewer, host) = Link();
        var rtts = new List<double>();
        using var client = new PingClient(viewer, rtts.Add);

        // No responder: the ping goes unanswered, then the host sends pongs by itself.
        long token = client.SendProbeNow();
        host.TrySendJson(new { type = "pong", token = token + 5 });
        Assert.False(client.HasAcknowledged(token));
        host.TrySendJson(new { type = "pong", token });
        host.TrySendJson(new { type = "pong", token });

        Assert.True(client.HasAcknowledged(token));
        Assert.Single(rtts);
    }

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
        using var device = new NortaRel.Media.Audio.AudioPlaybackService();

        // The recovery's prepare step, which runs before every (re)start of the device.
        typeof(PeerService).GetMethod("AttachAudioPlaybackHandlers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(peer, new object[] { device });

        Assert.Equal(0.3f, device.Volume);
    }
}
