using NortaRel.Network.Signaling;
using SIPSorcery.Net;

namespace NortaRel.Tests.Network;

public class PendingIceCandidateQueueTests
{
    [Fact]
    public void CandidatesWaitForTheRemoteDescriptionThenPassStraightThrough()
    {
        var queue = new PendingIceCandidateQueue();
        var first = new RTCIceCandidateInit { candidate = "candidate:1 1 udp 1 192.0.2.1 1 typ host" };
        var second = new RTCIceCandidateInit { candidate = "candidate:2 1 udp 1 192.0.2.2 2 typ host" };

        // Before the remote description is set, candidates are queued and false is returned.
        Assert.False(queue.TryAcceptOrQueue(first));
        Assert.False(queue.TryAcceptOrQueue(second));
        // Release hands the queued candidates back in arrival order. Later candidates are accepted
        // at once and nothing more is queued.
        Assert.Equal(new[] { first, second }, queue.Release());

        Assert.True(queue.TryAcceptOrQueue(new RTCIceCandidateInit { candidate = "candidate:3" }));
        Assert.Empty(queue.Release());
    }
}
