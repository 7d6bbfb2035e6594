using System.Text.Json;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

public sealed class PingTests
{
    /// <summary>Two ends joined in memory: what one sends is dispatched to the other's handlers.</summary>
    private sealed class LoopTransport : IPingTransport
    {
        private readonly Dictionary<string, List<Action<JsonElement>>> _handlers = new();
        public LoopTransport? Peer;
        public bool Connected = true;

        public IDisposable RegisterMessageHandler(string type, Action<JsonElement> handler)
        {
            if (!_handlers.TryGetValue(type, out var list)) _handlers[type] = list = new();
            list.Add(handler);
            return new Unregister(() => list.Remove(handler));
        }

        public bool TrySendJson(object message)
        {
            if (!Connected || Peer is null) return false;
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(message));
            var type = doc.RootElement.GetProperty("type").GetString()!;
            if (Peer._handlers.TryGetValue(type, out var list))
                foreach (var h in list.ToArray()) h(doc.RootElement);
            return true;
        }

        private sealed class Unregister(Action action) : IDisposable
        {
            public void Dispose() => action();
        }
    }

    [Fact]
    public void APongReportsTheRoundTripAndAcknowledgesItsToken()
    {
        var viewer = new LoopTransport();
        var host = new LoopTransport { Peer = viewer };
        viewer.Peer = host;
        var rtts = new List<double>();
        using var responder = new PingResponder(host);
        using var client = new PingClient(viewer, rtts.Add);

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

        Assert.Equal(0, client.SendProbeNow());
        Assert.False(client.HasAcknowledged(1));

        responder.Dispose();
        viewer.Connected = true;
        long unanswered = client.SendProbeNow();
        Assert.False(client.HasAcknowledged(unanswered));
    }
}
