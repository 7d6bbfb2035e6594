/*
 * Keeps a bounded, observable chat history for a peer session. Text passed to Send and incoming
 * "chat" messages routed to HandleChat both pass a UTF-8 size check and a one-second
 * sliding-window rate limit before being appended, with a separate limit for each direction. Items
 * is only changed on the dispatcher thread: Send adds inline when it is already on that thread and
 * otherwise posts through BeginInvoke. The constructor registers the handler, and Dispose removes
 * it once but leaves the history in place. The shared _disposed flag is checked before sending, on
 * receipt and again inside the posted callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Clipboard = System.Windows.Clipboard;
using NortaRel.Core;

namespace NortaRel.Services;

public sealed class ChatService : IDisposable
{
    private static readonly string _logFile = LogHelper.GetPath("chat.log");
    /// <summary>
    /// One lock guards both timestamp queues, so outbound and inbound checks serialize against each
    /// other even though each direction keeps its own count.
    /// </summary>
    private readonly object _rateLock = new();
    /// <summary>
    /// Environment.TickCount64 values in milliseconds for sends accepted in the last second, oldest
    /// at the head, so pruning only needs Peek.
    /// </summary>
    private readonly Queue<long> _outboundTimes = new();
    private readonly Queue<long> _inboundTimes = new();

    private readonly PeerService _peer;
    private readonly Dispatcher _dispatcher;
    private readonly IDisposable _msgReg;

    /// <summary>
    /// 0 while live and 1 after Dispose; it is an int so that Interlocked.Exchange and
    /// Volatile.Read work on it from any thread.
    /// </summary>
    private int _disposed;
    public event Action<ChatMessage>? OnMessageReceived;

    private static void Log(string msg)
    {
        LogHelper.Write(_logFile, msg);
    }

    /// <summary>
    /// Binds to the calling thread's Dispatcher.CurrentDispatcher, so Items updates are marshalled
    /// to whichever thread constructs the service.
    /// </summary>
    internal ChatService(PeerService peer)
        : this(peer, Dispatcher.CurrentDispatcher)
    {
    }

    internal static ChatService CreateForDispatcher(PeerService peer, Dispatcher dispatcher)
        => new ChatService(peer, dispatcher);

    private ChatService(PeerService peer, Dispatcher dispatcher)
    {
        _peer = peer ?? throw new ArgumentNullException(nameof(peer));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // The returned registration is kept so Dispose can unsubscribe; from here on "chat"
        // envelopes reach HandleChat.
        _msgReg = _peer.RegisterMessageHandler("chat", HandleChat);
        Log("ChatService initialized");
    }

    public ObservableCollection<ChatMessage> Items { get; } = new();

    /// <summary>
    /// The checks run before the local echo, so a dropped message never appears in Items, and only
    /// text that passed the size check uses up a rate slot. The echo is queued before the network
    /// send, and a send failure is only logged.
    /// </summary>
    public void Send(string text)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Whitespace-only text is refused here, while HandleChat only rejects null or empty text.
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!PayloadLimits.FitsUtf8(text, PayloadLimits.MaxChatUtf8Bytes))
        {
            Log($"Send DROP: chat exceeds {PayloadLimits.MaxChatUtf8Bytes} UTF-8 bytes");
            return;
        }
        if (!AllowMessage(_outboundTimes))
        {
            Log("Send DROP: chat rate limit exceeded");
            return;
        }

        var msg = new ChatMessage
        {
            Sender = ChatSender.Me,
            Text = text,
            Timestamp = DateTime.Now
        };

        try
        {
            // CheckAccess keeps the echo synchronous when Send runs on the UI thread, so Items
            // already holds the message when Send returns.
            if (_dispatcher.CheckAccess())
                AddBounded(msg);
            else
                _dispatcher.BeginInvoke(new Action(() => AddBounded(msg)));
        }
        catch (TaskCanceledException) { }
        catch (InvalidOperationException) { }

        try
        {
            // The anonymous object serializes with t set to "chat", the same type this service
            // registers for.
            _peer.SendJsonAsync(new { t = "chat", text });
        }
        catch (Exception ex)
        {
            Log("Send ERR: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Validation and rate limiting run on the caller's thread; only the append and the event are
    /// posted to the dispatcher.
    /// </summary>
    private void HandleChat(JsonElement root)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        try
        {
            if (!root.TryGetProperty("text", out var textEl)) return;
            // A missing or non-string text field is ignored silently, and GetString is only
            // reached after the kind check.
            if (textEl.ValueKind != JsonValueKind.String) return;
            var text = textEl.GetString();
            if (string.IsNullOrEmpty(text)) return;
            if (!PayloadLimits.FitsUtf8(text, PayloadLimits.MaxChatUtf8Bytes))
            {
                Log($"Receive DROP: chat exceeds {PayloadLimits.MaxChatUtf8Bytes} UTF-8 bytes");
                return;
            }
            // Inbound traffic has its own queue, so a burst from the peer does not use up the
            // local user's send allowance.
            if (!AllowMessage(_inboundTimes))
            {
                Log("Receive DROP: chat rate limit exceeded");
                return;
            }

            var msg = new ChatMessage
            {
                Sender = ChatSender.Peer,
                Text = text,
                Timestamp = DateTime.Now
            };

            // Dispatcher pode estar shutting down no reconnect-cleanup; BeginInvoke
            // levanta TaskCanceledException/InvalidOperationException nesse caso.
            // O payload foi recebido e será descartado — não propague pra SCTP.
            try
            {
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    // Race: StopSession pode setar _disposed entre o BeginInvoke
                    // agendado e a execução. Skip dentro do dispatcher também.
                    if (Volatile.Read(ref _disposed) != 0) return;
                    AddBounded(msg);
                    // Raised after the append on the dispatcher thread, so handlers already see
                    // the message in Items; a handler exception is logged instead of escaping into
                    // the dispatcher.
                    try { OnMessageReceived?.Invoke(msg); }
                    catch (Exception ex) { Log("OnMessageReceived handler ERR: " + ex.Message); }
                }));
            }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }
        }
        catch (JsonException je) { Log("HandleChat json ERR: " + je.Message); }
        catch (KeyNotFoundException ke) { Log("HandleChat missing prop: " + ke.Message); }
    }

    /// <summary>
    /// Entries at least windowMs old are dropped from the head, then a message is accepted only if
    /// fewer than limit remain. With a limit of 5, sends at 0, 100, 200, 300 and 400 ms fill the
    /// window. A sixth at 900 ms is refused and not recorded, and one at 1000 ms succeeds once the
    /// 0 ms entry is pruned.
    /// </summary>
    private bool AllowMessage(Queue<long> timestamps)
    {
        const int limit = PayloadLimits.MaxChatMessagesPerSecond;
        const int windowMs = 1000;
        var now = Environment.TickCount64;

        lock (_rateLock)
        {
            while (timestamps.Count > 0 && now - timestamps.Peek() >= windowMs)
                timestamps.Dequeue();
            if (timestamps.Count >= limit)
                return false;

            timestamps.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Evicts the oldest entries from the front until there is room, then appends, so Items stays
    /// at or below MaxChatMessages even if it grew past the cap elsewhere.
    /// </summary>
    private void AddBounded(ChatMessage msg)
    {
        const int maxItems = PayloadLimits.MaxChatMessages;
        while (Items.Count >= maxItems)
            Items.RemoveAt(0);
        Items.Add(msg);
    }

    public void Dispose()
    {
        // Idempotente — Interlocked.Exchange retorna o valor anterior.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _msgReg.Dispose();
        // Nota: NÃO limpa Items aqui. Dispose só desinscreve.
    }
}

public sealed class ChatMessage
{
    public ChatSender Sender { get; set; }
    public string Text { get; set; } = "";
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// HH with the invariant culture gives a 24-hour label regardless of the user's locale.
    /// </summary>
    public string TimeLabel => Timestamp.ToString("HH:mm", CultureInfo.InvariantCulture);
    public string SenderLabel => Sender == ChatSender.Me ? Strings.ChatSenderMe : Strings.ChatSenderPeer;
    /// <summary>
    /// Hex color strings rather than Brush objects, so display relies on string-to-brush conversion
    /// in the bound view.
    /// </summary>
    public string SenderColor => Sender == ChatSender.Me ? "#3FB950" : "#E6EDF3";
    public bool SenderIsMe => Sender == ChatSender.Me;
}
