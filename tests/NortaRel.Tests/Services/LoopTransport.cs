using System.Text.Json;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

/// <summary>Two ends joined in memory: what one sends is dispatched to the other's handlers.</summary>
internal sealed class LoopTransport : IPingTransport
{
    private readonly Dictionary<string, List<Action<JsonElement>>> _handlers = new();
    /// <summary>
    /// The test joins two ends by setting Peer. With Peer null or Connected false, sends return
    /// false.
    /// </summary>
    public LoopTransport? Peer;
    public bool Connected = true;

    public IDisposable RegisterMessageHandler(string type, Action<JsonElement> handler)
    {
        if (!_handlers.TryGetValue(type, out var list)) _handlers[type] = list = new();
        list.Add(handler);
        // Disposing removes only this handler from its type's list.
        return new Unregister(() => list.Remove(handler));
    }

    public bool TrySendJson(object message)
    {
        if (!Connected || Peer is null) return false;
        // Round-trips through JSON like a real wire. The message needs a string "type". The
        // element dies with doc, so handlers must not keep it.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(message));
        var type = doc.RootElement.GetProperty("type").GetString()!;
        // Handlers run on the sender's thread. ToArray lets a handler unregister itself while
        // dispatch is in progress.
        if (Peer._handlers.TryGetValue(type, out var list))
            foreach (var h in list.ToArray()) h(doc.RootElement);
        return true;
    }

    private sealed class Unregister(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
