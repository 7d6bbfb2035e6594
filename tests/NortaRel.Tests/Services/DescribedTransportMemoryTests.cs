using NortaRel.Services;

namespace NortaRel.Tests.Services;

public class DescribedTransportMemoryTests
{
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
}
