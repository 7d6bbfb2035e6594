using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NortaRel.Core;
using SIPSorcery.Net;

namespace NortaRel.Services;

/// <summary>
/// A peer's endpoints as the directory lists them (public and local address, NAT verdict).
/// </summary>
internal sealed record PeerInfo(string PublicIp, int PublicPort, string LocalIp, int LocalPort)
{
    public string PublicEndpointV4 { get; init; } = "";
    public string PublicEndpointV6 { get; init; } = "";
    public string NatType { get; init; } = "";
    public string NatMapping { get; init; } = "";
    public string NatFiltering { get; init; } = "";

    /// <summary>"ip:port" of the public endpoint, or null when the directory has no public IP.</summary>
    public string? PublicEndpoint => string.IsNullOrWhiteSpace(PublicIp) || PublicPort <= 0
        ? null
        : IPAddress.TryParse(PublicIp, out var ip) ? new IPEndPoint(ip, PublicPort).ToString() : $"{PublicIp}:{PublicPort}";

    public bool HasPublicIpv6 => !string.IsNullOrWhiteSpace(PublicEndpointV6);
}

/// <summary>What the ping client and responder need from the peer: typed JSON messages both ways.</summary>
internal interface IPingTransport
{
    IDisposable RegisterMessageHandler(string type, Action<JsonElement> handler);
    bool TrySendJson(object message);
}

/// <summary>Host side of the ping: answers every "ping" with a "pong" carrying the same token.</summary>
internal sealed class PingResponder : IDisposable
{
    private readonly IPingTransport _transport;
    private readonly IDisposable _registration;

    public PingResponder(IPingTransport transport)
    {
        _transport = transport;
        _registration = transport.RegisterMessageHandler("ping", OnPing);
    }

    private void OnPing(JsonElement root)
    {
        long token = root.TryGetProperty("token", out var t) && t.TryGetInt64(out var v) ? v : 0;
        _transport.TrySendJson(new { type = "pong", token });
    }

    public void Dispose() => _registration.Dispose();
}

/// <summary>
/// Viewer side of the ping: sends a "ping" every second and reports the round trip of each
/// answered token.
/// </summary>
internal sealed class PingClient : IDisposable
{
    private const int IntervalMs = 1000;
    private readonly IPingTransport _transport;
    private readonly Action<double> _onRtt;
    private readonly IDisposable _registration;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, long> _pending = new();
    private long _nextToken;
    private long _lastAcknowledged;
    private Timer? _timer;

    public PingClient(IPingTransport transport, Action<double> onRtt)
    {
        _transport = transport;
        _onRtt = onRtt;
        _registration = transport.RegisterMessageHandler("pong", OnPong);
    }

    public void Start() => _timer ??= new Timer(_ => SendProbeNow(), null, 0, IntervalMs);

    /// <summary>Sends one ping now and returns its token (0 when the send failed).</summary>
    public long SendProbeNow()
    {
        long token = Interlocked.Increment(ref _nextToken);
        _pending[token] = Stopwatch.GetTimestamp();
        if (_transport.TrySendJson(new { type = "ping", token }))
            return token;
        _pending.TryRemove(token, out _);
        return 0;
    }

    /// <summary>True once a pong for <paramref name="token"/> or a later one arrived.</summary>
    public bool HasAcknowledged(long token) => token > 0 && Interlocked.Read(ref _lastAcknowledged) >= token;

    private void OnPong(JsonElement root)
    {
        if (!root.TryGetProperty("token", out var t) || !t.TryGetInt64(out var token)) return;
        if (!_pending.TryRemove(token, out var sentTicks)) return;
        // Older pending pings can no longer be answered in order; they are dropped.
        foreach (var key in _pending.Keys)
            if (key < token) _pending.TryRemove(key, out _);
        long last;
        while ((last = Interlocked.Read(ref _lastAcknowledged)) < token &&
               Interlocked.CompareExchange(ref _lastAcknowledged, token, last) != last) { }
        _onRtt((Stopwatch.GetTimestamp() - sentTicks) * 1000.0 / Stopwatch.Frequency);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _registration.Dispose();
    }
}

/// <summary>Why a video frame was dropped before it reached the wire. Values fit in a byte.</summary>
internal enum VideoFrameDropReason
{
    None = 0,
    DeadlineExpired = 1,
    PacerCapacity = 2,
    PacketTtlExpired = 3,
    AtomicEnqueueRejected = 4,
}

/// <summary>Packet tracker of one receive stage of a frame, with the lock it is written under.</summary>
internal sealed class RxFramePacketState
{
    public readonly object Sync = new();
    public readonly RtpFramePacketTracker Tracker = new();

    internal void Reset()
    {
        lock (Sync) Tracker.Reset();
    }
}

/// <summary>SRTP rejects seen for a frame: last error, last tick and count.</summary>
internal struct RxSecurityState
{
    public int LastError;
    public long LastTick;
    public int Count;
}

/// <summary>
/// Receive diagnostics of one RTP timestamp: accepted and delivered stages, SRTP rejects and
/// the sequence gap before it. Users take a hold; retiring waits for every hold to go.
/// </summary>
internal sealed class RxFramePipelineState
{
    public readonly RxFramePacketState Accepted = new();
    public readonly RxFramePacketState Delivered = new();
    public RxSecurityState Security;
    public int InterFrameMissingCount;
    private int _users;
    private int _retired;

    internal bool TryAcquire()
    {
        if (Volatile.Read(ref _retired) != 0) return false;
        Interlocked.Increment(ref _users);
        // Retire may have run between the check and the increment.
        if (Volatile.Read(ref _retired) == 0) return true;
        Release();
        return false;
    }

    internal void Release() => Interlocked.Decrement(ref _users);

    internal void RetireAndWaitForUsers()
    {
        Volatile.Write(ref _retired, 1);
        var spin = new SpinWait();
        while (Volatile.Read(ref _users) > 0) spin.SpinOnce();
    }

    internal void Reset()
    {
        Accepted.Reset();
        Delivered.Reset();
        Security = default;
        InterFrameMissingCount = 0;
        Volatile.Write(ref _users, 0);
        Volatile.Write(ref _retired, 0);
    }
}

internal readonly record struct ReceivedFrameGapDetails(ushort AcceptedFirstMissing, ushort DeliveredFirstMissing);

/// <summary>Packets sent for one NAL unit of a frame.</summary>
internal readonly record struct SentNalDiagnostic(uint Timestamp, ushort FirstSequence, int PacketCount, int NalType);

/// <summary>
/// Sequence continuity between completed frames: the gap between the last sequence of one
/// frame and the first of the next, per SSRC. The frame's first sequence is observed for the gap,
/// then its last one, on the receive path's <see cref="RtpSequenceContinuityTracker"/>; a frame at
/// or before the previous one (reordered) reports no gap.
/// </summary>
internal sealed class CompletedFrameContinuityTracker
{
    private readonly RtpSequenceContinuityTracker _sequence = new();

    public int ObserveFrame(uint ssrc, ushort firstSequence, ushort lastSequence)
    {
        int missing = _sequence.Observe(ssrc, firstSequence);
        _sequence.Observe(ssrc, lastSequence);
        return missing;
    }

    public void Reset() => _sequence.Reset();
}

internal readonly record struct InputWatchdogObservation(bool ChannelOpen);

internal enum InputWatchdogAction
{
    None,
    TriggerRestart,
}

internal readonly record struct InputWatchdogDecision(int Strikes, InputWatchdogAction Action);

/// <summary>
/// Decides, per watchdog tick, whether the input (control) channel needs a restart: each tick
/// without an open channel is a strike and asks for a restart while the restart cap allows.
/// </summary>
internal static class InputWatchdogGate
{
    public static InputWatchdogDecision Observe(InputWatchdogObservation observation, int strikes, int restartAttempts, int maxRestarts)
    {
        if (observation.ChannelOpen)
            return new InputWatchdogDecision(0, InputWatchdogAction.None);
        int next = strikes + 1;
        return new InputWatchdogDecision(next, restartAttempts < maxRestarts ? InputWatchdogAction.TriggerRestart : InputWatchdogAction.None);
    }
}

/// <summary>Numeric code of the pacer's last send error type, for numeric telemetry maps.</summary>
internal static class TransportSendErrorCode
{
    public static int FromExceptionTypeName(string? typeName) => typeName switch
    {
        null or "" => 0,
        "SocketException" => 1,
        "ObjectDisposedException" => 2,
        "InvalidOperationException" => 3,
        "PendingSendStall" => 4,
        "IOException" => 5,
        _ => 99,
    };
}

/// <summary>
/// Read-only access to the ICE channel's checklist for diagnostics, as plain values.
/// </summary>
internal static class IceInternals
{
    public static System.Collections.ICollection? RemoteCandidates(RtpIceChannel channel) => channel.RemoteCandidates?.ToArray();

    public static object?[]? ChecklistSnapshot(RtpIceChannel channel)
    {
        var list = channel.Checklist;
        if (list is null) return null;
        lock (list) return list.Cast<object?>().ToArray();
    }

    public static string PairProtocol(object pair) =>
        pair is ChecklistEntry e ? IceTaxonomy.Token(e.RemoteCandidate?.protocol) : "unknown";

    public static string PairFamily(object pair)
    {
        if (pair is not ChecklistEntry e || !IPAddress.TryParse(e.RemoteCandidate?.address, out var ip)) return "unknown";
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip.AddressFamily == AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4";
    }

    public static bool ReceivedBindingRequest(object pair) => pair is ChecklistEntry { ReceivedBindingRequest: true };

    public static int ChecksSent(object pair) => pair is ChecklistEntry e ? e.ChecksSent : 0;

    public static string StateName(object pair) => pair is ChecklistEntry e ? e.State.ToString() : "Unknown";
}
