using NortaRel.Core;
using NortaRel.Network.Signaling;
using SIPSorcery.Net;

namespace NortaRel.Tests.Network;

/// <summary>
/// The tests change process-wide signaling state (auth state, base URL), so they share a collection
/// and never run in parallel.
/// </summary>
[Collection(ProcessWideState.Name)]
public class HttpSignalingTests
{
    [Fact]
    public async Task OfferIsPostedAsSdpJsonWithTheP2PCredentials()
    {
        using var server = new LocalSignalingServer((_, _, _) => (200, "{}"));
        P2PAuthState.Set("token-1", "PEER-1", null);
        try
        {
            var result = await HttpSignaling.PostOfferResultAsync("ID 1", "v=0", CancellationToken.None);

            Assert.Equal(new HttpSignaling.PostResult(true, 200, false, ""), result);
            var request = Assert.Single(server.Requests);
            // The space in the id is percent-encoded. The body is JSON with the SDP, and the last
            // field is the peer credential that the server saw.
            Assert.Equal(("POST", "/api/p2p/offer/ID%201", "{\"sdp\":\"v=0\"}", "PEER-1"), request);
        }
        finally { P2PAuthState.Set(null, null, null); }
    }

    [Fact]
    public async Task LicenceDenialIsReadFromTheErrorBody()
    {
        using var server = new LocalSignalingServer((_, _, _) => (403, "{\"error\":\"license_required\",\"status\":402}"));

        var result = await HttpSignaling.PostOfferResultAsync("A", "v=0", CancellationToken.None);

        // The status inside the body (402) wins over the HTTP status (403), and the error text
        // marks a licence denial.
        Assert.Equal(new HttpSignaling.PostResult(false, 402, true, "license_required"), result);
    }

    [Fact]
    public async Task OtherRefusalsKeepTheirStatusAndAreNoLicenceDenial()
    {
        using var server = new LocalSignalingServer((_, _, _) => (500, "not json"));

        var result = await HttpSignaling.PostOfferResultAsync("A", "v=0", CancellationToken.None);

        // A body that is not JSON leaves the HTTP status in place, and the reason becomes "http_"
        // plus that status.
        Assert.Equal(new HttpSignaling.PostResult(false, 500, false, "http_500"), result);
    }

    [Fact]
    public async Task OfferToAServerThatIsGoneFailsWithoutStatus()
    {
        string gone;
        // The server's address is taken while it runs and then disposed, so posting there finds
        // nothing listening.
        using (new LocalSignalingServer((_, _, _) => (200, ""))) gone = HttpSignaling.BaseUrl;
        string previous = HttpSignaling.BaseUrl;
        HttpSignaling.BaseUrl = gone;
        try
        {
            var result = await HttpSignaling.PostOfferResultAsync("A", "v=0", CancellationToken.None);
            // A transport failure reports status 0 and the reason "network".
            Assert.Equal(new HttpSignaling.PostResult(false, 0, false, "network"), result);
        }
        finally { HttpSignaling.BaseUrl = previous; }
    }

    [Fact]
    public async Task AnswerPollKeepsPollingUntilTheAnswerArrives()
    {
        int polls = 0;
        using var server = new LocalSignalingServer((_, _, _) =>
            Interlocked.Increment(ref polls) < 3 ? (204, "") : (200, "{\"sdp\":\"answer-sdp\"}"));

        string? answer = await HttpSignaling.PollAnswerAsync("A", 10, CancellationToken.None);

        Assert.Equal("answer-sdp", answer);
        Assert.All(server.Requests, r => Assert.StartsWith("/api/p2p/answer/A?timeout=", r.Path));
    }

    [Fact]
    public async Task AnswerPollGivesUpAtItsTimeoutOrOnCancellation()
    {
        using var server = new LocalSignalingServer((_, _, _) => (204, ""));

        // With only 204s, the poll ends with null at its timeout. Cancellation also gives null
        // rather than throwing.
        Assert.Null(await HttpSignaling.PollAnswerAsync("A", 1, CancellationToken.None));
        Assert.Null(await HttpSignaling.PollAnswerAsync("A", 30, new CancellationTokenSource(200).Token));
    }

    [Fact]
    public async Task TrickledCandidateIsPostedUnderItsPath()
    {
        using var server = new LocalSignalingServer((_, _, _) => (200, ""));
        var candidate = RTCIceCandidate.Parse("candidate:1 1 udp 2130706431 192.0.2.7 50000 typ host");
        candidate.sdpMid = "0";

        await HttpSignaling.PostIceCandidateAsync("A_to_answerer", candidate);

        var request = Assert.Single(server.Requests);
        Assert.Equal("/api/p2p/ice/A_to_answerer", request.Path);
        Assert.Contains("\"candidate\":\"candidate:1 1 udp 2130706431 192.0.2.7 50000 typ host\"", request.Body);
        Assert.Contains("\"sdpMid\":\"0\"", request.Body);
    }
}
