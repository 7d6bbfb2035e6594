using System.Text.Json;
using NortaRel.Network.Signaling;
using NortaRel.Services;
using NortaRel.Tests.Network;

namespace NortaRel.Tests.Services;

/// <summary>
/// The viewer's invite against an HttpListener on 127.0.0.1 standing in for the signalling
/// server: the host reads GET /invite/{its id} and then GET /offer/{from_id}.
/// </summary>
[Collection(ProcessWideState.Name)]
public class SignalingInviteTests
{
    [Fact]
    public async Task InviteNamesTheOfferKeyAndTheLogicalSessionForTheHost()
    {
        // The invite reply says the host is not listening; every other request gets an empty
        // object.
        using var server = new LocalSignalingServer((_, path, _) =>
            path.StartsWith("/api/p2p/invite/", StringComparison.Ordinal) ? (200, "{\"host_listening\":false}") : (200, "{}"));

        // The offer is posted first, so it is Requests[0] and the invite is Requests[1].
        await HttpSignaling.PostOfferResultAsync("conn-7", "v=0", CancellationToken.None);
        var chunks = await SignalingClient.ChunkSdpAsync("conn-7", "111-222-333", "444-555-666", "conn-7", "session-1", 2, 3);
        var sent = await SignalingClient.SendCommandAsync(Assert.Single(chunks));

        Assert.Equal(new SignalingClient.SendResult(true, false), sent);
        var offer = server.Requests[0];
        var invite = server.Requests[1];
        Assert.Equal("/api/p2p/invite/444-555-666", invite.Path);
        using var body = JsonDocument.Parse(invite.Body);
        var root = body.RootElement;
        // The host finds the offer through from_id, so it has to name the key the offer was posted
        // under.
        Assert.Equal(offer.Path, "/api/p2p/offer/" + root.GetProperty("from_id").GetString());
        Assert.Equal("111-222-333", root.GetProperty("from_uuid").GetString());
        // The invite carries the logical session, not the connection id used for the offer key.
        Assert.Equal("session-1", root.GetProperty("conn_uuid").GetString());
        Assert.Equal(2, root.GetProperty("generation").GetInt32());
        Assert.Equal(3, root.GetProperty("punch_attempt").GetInt32());
    }
}
