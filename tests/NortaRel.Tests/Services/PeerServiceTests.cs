using System.Reflection;
using NortaRel.Media.Audio;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

/// <summary>
/// Rules PeerService keeps for the session: upload lease, kept volume, remembered transport.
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

        // A second Dispose must not free a second slot; otherwise both acquires below would
        // succeed.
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
        // The volume is set before the device exists, so attaching has to apply it to the new
        // device.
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
        // The fallback profile is remembered by RemoteProfileKey across PeerService instances; a
        // different key finds nothing.
        using var first = new PeerService { RemoteProfileKey = "111-222-333" };
        first.SetDescribedTransportProfile(alternate);

        using var next = new PeerService { RemoteProfileKey = "111-222-333" };
        using var other = new PeerService { RemoteProfileKey = "999-888-777" };

        Assert.True(next.RestoreRememberedDescribedTransport());
        Assert.Equal(alternate, next.DescribedTransportProfileJson);
        Assert.False(other.RestoreRememberedDescribedTransport());
        Assert.Null(other.DescribedTransportProfileJson);
    }
}
