using System.Diagnostics;
using System.Text.Json;
using SIPSorcery.Net;

namespace NortaRel.Services;

/// <summary>
/// Data channels: wiring, the JSON message handlers, and the sends of the control, input and
/// file channels.
/// </summary>
internal sealed partial class PeerService
{
    /// <summary>
    /// Wires open, close and message handling of one data channel. Messages from a channel of an
    /// earlier session epoch are dropped. <paramref name="checkedFromTask"/> marks the control
    /// channel whose first open the connect task awaits.
    /// </summary>
    private void WireDataChannel(RTCDataChannel dc, bool checkedFromTask)
    {
        int wiredEpoch = CurrentSessionEpoch;
        var label = dc.label ?? string.Empty;
        dc.onopen += () =>
        {
            if (wiredEpoch != CurrentSessionEpoch) return;
            Interlocked.Exchange(ref _lastInboundDataTicks, Stopwatch.GetTimestamp());
            if (label == ControlDataChannelLabel)
            {
                Volatile.Write(ref _channelOpened, 1);
                Interlocked.CompareExchange(ref _controlChannelOpenedTickMs, Environment.TickCount64, 0);
                if (Interlocked.CompareExchange(ref _traceFirstControlChannelOpened, 1, 0) == 0)
                    _activeConnectionTrace?.Event("control_channel_opened", $"elapsed_ms={_activeConnectionTrace.ElapsedMilliseconds} awaited={(checkedFromTask ? 1 : 0)}");
            }
            else if (label == FileDataChannelLabel)
            {
                _fileDcEverOpened = true;
            }
            Log($"DC '{label}' open");
        };
        dc.onclose += () =>
        {
            if (wiredEpoch != CurrentSessionEpoch)
            {
                Interlocked.Increment(ref _staleChannelCloses);
                return;
            }
            if (label == ControlDataChannelLabel && ReferenceEquals(dc, _channel))
                Volatile.Write(ref _channelOpened, 0);
            Log($"DC '{label}' closed");
        };
        dc.onmessage += (channel, protocol, data) =>
        {
            if (wiredEpoch != CurrentSessionEpoch)
            {
                Interlocked.Increment(ref _staleEpochDrops);
                return;
            }
            Interlocked.Exchange(ref _lastInboundDataTicks, Stopwatch.GetTimestamp());
            switch (label)
            {
                case InputMoveDataChannelLabel: Interlocked.Increment(ref _inputMoveMsgs); break;
                case InputHighDataChannelLabel: Interlocked.Increment(ref _inputHighMsgs); break;
                case FileDataChannelLabel: Interlocked.Increment(ref _fileMsgs); break;
                default: Interlocked.Increment(ref _controlMsgs); break;
            }
            if (protocol == DataChannelPayloadProtocols.WebRTC_Binary)
            {
                // Binary messages carry file chunks, on the file channel or the control channel.
                if (data is { Length: > 0 })
                {
                    try { DataReceived?.Invoke(data); }
                    catch (Exception ex) { Log("DataReceived handler ERR: " + ex.Message); }
                }
                return;
            }
            if (data is null || data.Length == 0) return;
            DispatchJson(dc, data);
        };
    }

    /// <summary>
    /// Routes one JSON message to the handlers registered for its "type" (or short "t") field.
    /// Keepalive probes are answered here; their acks stamp the pong time.
    /// </summary>
    private void DispatchJson(RTCDataChannel source, byte[] json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { Log($"DC message is not JSON ({json.Length} bytes)"); return; }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            string? type = null;
            if (root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String) type = t.GetString();
            else if (root.TryGetProperty("t", out var shortT) && shortT.ValueKind == JsonValueKind.String) type = shortT.GetString();
            if (string.IsNullOrEmpty(type)) return;

            if (type == "keepalive")
            {
                TrySend(source, KeepalivePong);
                return;
            }
            if (type == "keepalive_ack")
            {
                Interlocked.Exchange(ref _lastPongTicks, Stopwatch.GetTimestamp());
                return;
            }

            if (!_messageHandlers.TryGetValue(type, out var list)) return;
            Action<JsonElement>[] handlers;
            lock (list) handlers = list.ToArray();
            foreach (var handler in handlers)
            {
                // One failing handler is logged and does not stop the others.
                try { handler(root); }
                catch (Exception ex) { Log($"Handler '{type}' ERR: {ex.GetType().Name}: {ex.Message}"); }
            }
        }
    }

    /// <summary>
    /// Registers a handler for JSON messages of one type. Disposing the returned registration
    /// removes it.
    /// </summary>
    public IDisposable RegisterMessageHandler(string type, Action<JsonElement> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var list = _messageHandlers.GetOrAdd(type, _ => new List<Action<JsonElement>>());
        lock (list) list.Add(handler);
        return new HandlerRegistration(() => { lock (list) list.Remove(handler); });
    }

    private sealed class HandlerRegistration : IDisposable
    {
        private Action? _remove;
        public HandlerRegistration(Action remove) => _remove = remove;
        public void Dispose() => Interlocked.Exchange(ref _remove, null)?.Invoke();
    }

    // ── Sends ──────────────────────────────────────────────────────────────

    private static bool TrySend(RTCDataChannel? ch, string text)
    {
        if (ch is null || ch.readyState != RTCDataChannelState.open) return false;
        try { ch.send(text); return true; }
        catch (ObjectDisposedException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static bool TrySend(RTCDataChannel? ch, byte[] data)
    {
        if (ch is null || ch.readyState != RTCDataChannelState.open) return false;
        try { ch.send(data); return true; }
        catch (ObjectDisposedException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Serializes and sends on the control channel; false when it is not open.</summary>
    public bool TrySendJson(object message) => TrySend(_channel, JsonSerializer.Serialize(message));

    public Task<bool> SendJsonAsync(object message) => Task.FromResult(TrySendJson(message));

    /// <summary>Reliable input (clicks, keys): input-high channel when open, else control.</summary>
    public bool SendInputJson(object message)
    {
        var json = JsonSerializer.Serialize(message);
        return TrySend(_inputHighChannel, json) || TrySend(_channel, json);
    }

    /// <summary>Mouse moves: unordered input-move channel when open, else control.</summary>
    public bool SendInputMoveJson(object message)
    {
        var json = JsonSerializer.Serialize(message);
        return TrySend(_inputMoveChannel, json) || TrySend(_channel, json);
    }

    public ulong InputMoveChannelBufferedAmount =>
        _inputMoveChannel is { readyState: RTCDataChannelState.open } ch ? ch.bufferedAmount : 0;
    public ulong InputHighChannelBufferedAmount =>
        _inputHighChannel is { readyState: RTCDataChannelState.open } ch ? ch.bufferedAmount : 0;
    public bool InputMoveOpen => _inputMoveChannel?.readyState == RTCDataChannelState.open;
    public bool InputHighOpen => _inputHighChannel?.readyState == RTCDataChannelState.open;

    /// <summary>The dedicated file channel is used once it has opened in this session.</summary>
    public bool FileTransferUsesDedicatedChannel => _fileDcEverOpened && _fileChannel?.readyState == RTCDataChannelState.open;

    private bool IsFileTransferReady(bool useDedicatedFileChannel)
    {
        var ch = useDedicatedFileChannel ? _fileChannel : _channel;
        return ch?.readyState == RTCDataChannelState.open;
    }

    public bool TrySendFileJson(object message, bool useDedicatedFileChannel) =>
        TrySend(useDedicatedFileChannel ? _fileChannel : _channel, JsonSerializer.Serialize(message));

    public Task<bool> SendFileJsonAsync(object message, bool useDedicatedFileChannel) =>
        Task.FromResult(TrySendFileJson(message, useDedicatedFileChannel));

    public Task<bool> SendFileFrameAsync(byte[] frame, bool useDedicatedFileChannel) =>
        Task.FromResult(TrySend(useDedicatedFileChannel ? _fileChannel : _channel, frame));

    /// <summary>Messages delivered per channel and the drops of stale epochs and channels.</summary>
    public (long Msgs, long InputMoveMsgs, long InputHighMsgs, long FileMsgs, long EpochStale, long StaleChannelCloses)
        GetDataChannelDeliveryCounters() => (
            Interlocked.Read(ref _controlMsgs),
            Interlocked.Read(ref _inputMoveMsgs),
            Interlocked.Read(ref _inputHighMsgs),
            Interlocked.Read(ref _fileMsgs),
            Interlocked.Read(ref _staleEpochDrops),
            Interlocked.Read(ref _staleChannelCloses));

    /// <summary>
    /// Opens a fresh control channel on the live connection when the watchdog finds none open.
    /// One restart runs at a time, up to <see cref="InputWatchdogMaxRestarts"/> per session.
    /// </summary>
    private void QueueDataChannelRestart()
    {
        var pc = _pc;
        if (pc is null || pc.connectionState != RTCPeerConnectionState.connected) return;
        if (Interlocked.Exchange(ref _dataChannelRestartQueued, 1) != 0) return;
        int epoch = CurrentSessionEpoch;
        _ = Task.Run(async () =>
        {
            try
            {
                int attempt = Interlocked.Increment(ref _dataChannelRestartAttempts);
                _activeConnectionTrace?.Event("datachannel_restart", $"attempt={attempt}");
                var dc = await pc.createDataChannel(ControlDataChannelLabel, new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);
                if (epoch != CurrentSessionEpoch || !ReferenceEquals(pc, _pc)) { dc.close(); return; }
                WireDataChannel(dc, checkedFromTask: false);
                _channel = dc;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
            {
                Log("DataChannel restart ERR: " + ex.Message);
            }
            finally { Volatile.Write(ref _dataChannelRestartQueued, 0); }
        });
    }

    /// <summary>
    /// Before a reconnect attempt: waits until the remote can be reached at all (a network
    /// interface is up). False when cancelled.
    /// </summary>
    public async Task<bool> WaitForRemoteReadyAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                return true;
            try { await Task.Delay(500, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
        }
        return false;
    }
}
