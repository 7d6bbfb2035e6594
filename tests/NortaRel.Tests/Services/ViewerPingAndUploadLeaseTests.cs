using System.Text.Json;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

public class ViewerPingAndUploadLeaseTests
{
    /// <summary>
    /// One side of an in-memory message link: what one side sends is handed, as JSON, to the
    /// handlers the other side registered.
    /// </summary>
    private sealed class LinkedTransport : IPingTransport
    {
        private readonly Dictionary<string, List<Action<JsonElement>>> _handlers = new();
        public LinkedTransport? Other { get; set; }
        public bool Up { get; set; } = true;

        public IDisposable RegisterMessageHandler(string type, Action<JsonElement> handler)
        {
            if (!_handlers.TryGetValue(type, out var list)) _handlers[type] = list = new();
            list.Add(handler);
            return new Registration(() => list.Remove(handler));
        }

        public bool TrySendJson(object message)
        {
            if (!Up || Other is null) return false;
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(message));
            var type = doc.RootElement.GetProperty("type").GetString()!;
            if (Other._handlers.TryGetValue(type, out var list))
                foreach (var handler in list.ToArray()) handler(doc.RootElement);
            return true;
        }

        private sealed class Registration(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    private static (LinkedTransport viewer, LinkedTransport host) Link()
    {
        var viewer = new LinkedTransport();
        var host = new LinkedTransport { Other = viewer };
        viewer.Other = host;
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
