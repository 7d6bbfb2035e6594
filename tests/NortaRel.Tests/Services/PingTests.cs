using System.Text.Json;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

public sealed class PingTests
{
    [Fact]
    public void APongReportsTheRoundTripAndAcknowledgesItsToken()
    {
        // Each transport's Peer is the other, so what one side sends reaches the other side.
        var viewer = new LoopTransport();
        var host = new LoopTransport { Peer = viewer };
        viewer.Peer = host;
        var rtts = new List<double>();
        using var responder = new PingResponder(host);
        using var client = new PingClient(viewer, rtts.Add);

        // The assertions run straight after this call, so the pong is expected to be handled
        // before SendProbeNow returns.
        long token = client.SendProbeNow();

        Assert.True(token > 0);
        Assert.True(client.HasAcknowledged(token));
        Assert.Single(rtts);
        Assert.True(rtts[0] >= 0);
    }

    [Fact]
    public void AProbeThatCannotBeSentIsNeverAcknowledged()
    {
        var viewer = new LoopTransport { Connected = false };
        var host = new LoopTransport { Peer = viewer };
        viewer.Peer = host;
        using var responder = new PingResponder(host);
        using var client = new PingClient(viewer, _ => Assert.Fail("no pong expected"));

        // A probe that cannot be sent returns 0; real tokens are above zero.
        Assert.Equal(0, client.SendProbeNow());
        Assert.False(client.HasAcknowledged(1));
    }

    [Fact]
    public void APongForATokenNeverSentOrAlreadyAnsweredReportsNothing()
    {
        var viewer = new LoopTransport();
        var host = new LoopTransport { Peer = viewer };
        viewer.Peer = host;
        var rtts = new List<double>();
        using var client = new PingClient(viewer, rtts.Add);

        // No responder: the ping goes unanswered, then the host sends pongs by itself.
        long token = client.SendProbeNow();
        // A pong for a token that was never sent is ignored.
        host.TrySendJson(new { type = "pong", token = token + 5 });
        Assert.False(client.HasAcknowledged(token));
        host.TrySendJson(new { type = "pong", token });
        // The repeated pong adds no second round trip.
        host.TrySendJson(new { type = "pong", token });

        Assert.True(client.HasAcknowledged(token));
        Assert.Single(rtts);
    }
}
