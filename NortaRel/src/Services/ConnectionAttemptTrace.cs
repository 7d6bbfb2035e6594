/*
 * Records one connection attempt as a stream of named events. Each event goes to a per-side
 * quality telemetry sink and, unless it is forwarded to another trace or filtered out, is queued
 * for upload. The candidate recorders deduplicate local and remote ICE candidates into per-type
 * and per-family counters under a shared lock. Complete folds those counters and the last stage
 * reached into one end event, at most once. ConnectionTelemetryClient owns a bounded static queue
 * that one background loop drains, posting batches of up to 24 events with a one-second pause
 * between batches and a single retry.
 */
using NortaRel.Core;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace NortaRel.Services;

internal sealed class ConnectionAttemptTrace
{
    private readonly SessionQualityTelemetry _telemetry;
    private readonly string _sessionId;
    private readonly string _remotePeerId;
    /// <summary>
    /// Identifies this attempt in every uploaded event; the Guid "N" format is 32 hex digits
    /// without dashes.
    /// </summary>
    private readonly string _traceId = Guid.NewGuid().ToString("N");
    private readonly ConnectionTelemetryPolicy _connectionPolicy = new();
    /// <summary>
    /// Incremented atomically per uploaded event, so numbers start at 1. Forwarded or filtered
    /// events don't use up a number.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Volatile so that an Event call on another thread sees a forward target set after
    /// construction without taking the lock.
    /// </summary>
    private volatile ConnectionAttemptTrace? _forwardTo;

    internal void ForwardConnectionTelemetryTo(ConnectionAttemptTrace trace)
    {
        // Forwarding to itself is ignored, since Event would otherwise call itself without end.
        if (!ReferenceEquals(this, trace)) _forwardTo = trace;
    }
    private readonly string _side;
    private readonly string _reason;
    private readonly int _epoch;
    private readonly object _sync = new();
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    /// <summary>
    /// These counters only grow and only change under _sync, so Complete can read them as one
    /// consistent snapshot.
    /// </summary>
    private int _localHost, _localSrflx, _localPrflx, _localRelay, _localV4, _localV6;
    private int _remoteHost, _remoteSrflx, _remotePrflx, _remoteRelay, _remoteV4, _remoteV6, _remoteQueued, _remoteApplied, _remoteFlushed;
    private int _completed;
    /// <summary>
    /// Counters change only when a key is new, so a repeated candidate is counted once but still
    /// logged as an event each time.
    /// </summary>
    private readonly HashSet<string> _localCandidateKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _remoteCandidateKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Name of the most recent non-sampling event, reported as last_stage when the attempt ends.
    /// </summary>
    private string _lastStage = "created";

    public ConnectionAttemptTrace(string side, string reason, int epoch, string sessionId, string? remotePeerId = null)
    {
        _side = side;
        _sessionId = sessionId ?? "unknown";
        _remotePeerId = remotePeerId ?? string.Empty;
        _reason = reason;
        _epoch = epoch;
        _telemetry = new SessionQualityTelemetry("connection-" + side, sessionId);
        // The start event is sent from the constructor, so it goes out before any forward target
        // can be set.
        Event("connection_attempt_start", "reason=" + reason);
    }

    public long ElapsedMilliseconds => _elapsed.ElapsedMilliseconds;

    public void Event(string name, string? details = null)
    {
        // Periodic sampling events don't move the stage marker, so last_stage reflects progress
        // rather than the latest sample.
        if (name is not ("ice_check_snapshot" or "connection_log_link" or "connection_sample"))
        {
            lock (_sync) _lastStage = name;
        }
        var suffix = string.IsNullOrWhiteSpace(details) ? string.Empty : " " + details.Trim();
        _telemetry.Event(name, $"attempt_epoch={_epoch} side={_side} reason={_reason}{suffix}");
        // Once forwarded, the target re-runs this method with its own epoch, side, sequence and
        // filters, and this trace uploads nothing itself; its local sink has already received the
        // event.
        if (_forwardTo is { } forwarded) { forwarded.Event(name, details); return; }
        // Traces whose session id is "incoming-ready" upload only their end event and
        // transport-prepare failures.
        if (_sessionId == "incoming-ready" && name is not ("connection_attempt_end" or "incoming_transport_prepare_failed")) return;
        if (!_connectionPolicy.Admit(name, _elapsed.ElapsedMilliseconds)) return;
        // The sequence number is taken only after every filter has passed, and details go through
        // the policy's field sanitizer before upload.
        ConnectionTelemetryClient.Report(new ConnectionTelemetryEvent(_sessionId, _traceId, _side, _remotePeerId, _epoch, Interlocked.Increment(ref _sequence), name, BuildInfo.Version, _elapsed.ElapsedMilliseconds, DateTimeOffset.UtcNow, ConnectionTelemetryPolicy.SanitizeFields(details)));
    }

    public void RecordLocalCandidate(RTCIceCandidate? candidate)
    {
        if (candidate == null) return;
        var type = candidate.type.ToString();
        var family = CandidateFamily(candidate.address);
        lock (_sync)
        {
            // Example key "relay|udp|ADDR|5000"; the same address on another port or protocol
            // counts as a separate candidate.
            var key = $"{type}|{candidate.protocol}|{candidate.address}|{candidate.port}";
            if (_localCandidateKeys.Add(key))
            {
                IncrementType(type, ref _localHost, ref _localSrflx, ref _localPrflx, ref _localRelay);
                if (family == "ipv4") _localV4++;
                else if (family == "ipv6") _localV6++;
            }
        }
        Event("ice_candidate_local", $"type={type} family={family} protocol={candidate.protocol} priority={candidate.priority} address={candidate.address} port={candidate.port}");
    }

    public void RecordRemoteCandidate(string? candidateLine, string action)
    {
        ParseCandidate(candidateLine, out var type, out var family, out var protocol);
        lock (_sync)
        {
            // A null line keys as empty, so all null lines share one dedup slot.
            var key = candidateLine ?? string.Empty;
            if (_remoteCandidateKeys.Add(key))
            {
                IncrementType(type, ref _remoteHost, ref _remoteSrflx, ref _remotePrflx, ref _remoteRelay);
                if (family == "ipv4") _remoteV4++;
                else if (family == "ipv6") _remoteV6++;
            }
            // Action counters are bumped on every call, duplicates included, unlike the type and
            // family counters. Other actions such as "sdp" count nothing here.
            if (action == "queued") _remoteQueued++;
            else if (action == "flushed") _remoteFlushed++;
            else if (action == "applied") _remoteApplied++;
        }
        var parts = (candidateLine ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Tokens 4 and 5 of a candidate line are the address and port; shorter lines leave the
        // endpoint out.
        var endpoint = parts.Length >= 6 ? "address=" + parts[4] + " port=" + parts[5] : string.Empty;
        Event("ice_candidate_remote", $"action={action} type={type} family={family} protocol={protocol} {endpoint}");
    }

    public void RecordRemoteSdpCandidates(string sdp)
    {
        // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which Trim removes after
        // the "a=" prefix is cut.
        foreach (var raw in sdp.Split('\n'))
            if (raw.StartsWith("a=candidate:", StringComparison.Ordinal)) RecordRemoteCandidate(raw[2..].Trim(), "sdp");
    }

    public void RecordNominatedPath(RTCPeerConnection pc, IPAddress? activeRoute)
    {
        // The pair is read from a live connection that may be torn down concurrently, so disposal
        // and invalid-state errors become events instead of propagating.
        try
        {
            // A missing channel and a not-yet-nominated pair both report pair=missing.
            var pair = pc.GetRtpChannel()?.NominatedEntry;
            if (pair == null) { Event("ice_path_nominated", "pair=missing"); return; }
            var local = pair.LocalCandidate;
            var remote = pair.RemoteCandidate;
            // route_family follows the active route: IPv6 gives ipv6, any other non-null address
            // gives ipv4, and null gives unknown.
            Event("ice_path_nominated", $"local_type={local.type} remote_type={remote.type} " +
                $"protocol={remote.protocol} local_family={CandidateFamily(local.address)} " +
                $"remote_family={CandidateFamily(remote.address)} route_family={(activeRoute?.AddressFamily == AddressFamily.InterNetworkV6 ? "ipv6" : activeRoute != null ? "ipv4" : "unknown")} " +
                $"pair_priority={pair.Priority} checks_sent={pair.ChecksSent} " +
                $"local_endpoint={local.address}:{local.port} peer_endpoint={remote.address}:{remote.port}");
        }
        catch (ObjectDisposedException) { Event("ice_path_nominated", "pair=disposed"); }
        catch (InvalidOperationException ex) { Event("ice_path_nominated", "pair=invalid error=" + Normalize(ex.Message)); }
    }

    public void Complete(bool success, string? result = null)
    {
        // Exchange lets only the first caller proceed, so concurrent or repeated completion emits
        // one end event.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
            return;
        string lastStage;
        string summary;
        lock (_sync)
        {
            // last_stage is captured before the end event itself becomes the stage.
            lastStage = _lastStage;
            summary = $"local_host={_localHost} local_srflx={_localSrflx} local_prflx={_localPrflx} local_relay={_localRelay} local_v4={_localV4} local_v6={_localV6} " +
                      $"remote_host={_remoteHost} remote_srflx={_remoteSrflx} remote_prflx={_remotePrflx} remote_relay={_remoteRelay} remote_v4={_remoteV4} remote_v6={_remoteV6} " +
                      $"remote_queued={_remoteQueued} remote_applied={_remoteApplied} remote_flushed={_remoteFlushed}";
        }
        // Without an explicit result, the text defaults to connected or failed according to
        // success.
        Event("connection_attempt_end", $"success={(success ? 1 : 0)} result={Normalize(result ?? (success ? "connected" : "failed"))} last_stage={lastStage} total_ms={_elapsed.ElapsedMilliseconds} {summary}");
    }

    private static void IncrementType(string? type, ref int host, ref int srflx, ref int prflx, ref int relay)
    {
        // Any other type, including "unknown", changes no counter.
        switch (type)
        {
            case "host": host++; break;
            case "srflx": srflx++; break;
            case "prflx": prflx++; break;
            case "relay": relay++; break;
        }
    }

    private static string CandidateFamily(string? address)
    {
        // Null or unparseable addresses, including hostnames, give "unknown"; any parsed non-IPv6
        // address is reported as ipv4.
        if (!IPAddress.TryParse(address, out var ip)) return "unknown";
        return ip.AddressFamily == AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4";
    }

    private static void ParseCandidate(string? line, out string type, out string family, out string protocol)
    {
        type = "unknown"; family = "unknown"; protocol = "unknown";
        if (string.IsNullOrWhiteSpace(line)) return;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than eight tokens leaves all three fields unknown. For example, "candidate:1 1 udp
        // 100 ADDR 5000 typ relay" yields protocol udp, type relay, and the family of ADDR.
        if (parts.Length < 8) return;
        protocol = parts[2];
        family = CandidateFamily(parts[4]);
        // If token 6 isn't "typ", the type stays unknown even though protocol and family are set.
        if (string.Equals(parts[6], "typ", StringComparison.OrdinalIgnoreCase)) type = parts[7];
    }

    /// <summary>
    /// Keeps the first 100 characters and replaces whitespace and '=' with '_' so the value stays a
    /// single key=value field; "bad state = x" becomes "bad_state___x".
    /// </summary>
    private static string Normalize(string? value) => new(
        (value ?? string.Empty).Take(100).Select(c => char.IsWhiteSpace(c) || c == '=' ? '_' : c).ToArray());
}
/// <summary>
/// Process-wide uploader shared by every trace.
/// </summary>
internal static class ConnectionTelemetryClient
{
    private const int QueueCapacity = 512; private const int BatchSize = 24;
    private static readonly HttpClient Http = ResilientHttp.Create(TimeSpan.FromSeconds(5));
    /// <summary>
    /// FullMode is Wait, but Report uses TryWrite, which returns false when 512 items are queued
    /// instead of waiting, so overflow is counted as drops.
    /// </summary>
    private static readonly System.Threading.Channels.Channel<ConnectionTelemetryEvent> Queue = System.Threading.Channels.Channel.CreateBounded<ConnectionTelemetryEvent>(new System.Threading.Channels.BoundedChannelOptions(QueueCapacity){SingleReader=true,SingleWriter=false,FullMode=System.Threading.Channels.BoundedChannelFullMode.Wait,AllowSynchronousContinuations=false}); private static long _dropped;
    /// <summary>
    /// The static constructor starts the single drain loop the first time the type is used.
    /// </summary>
    static ConnectionTelemetryClient() { _ = System.Threading.Tasks.Task.Run(ProcessAsync); }
    internal static void Report(ConnectionTelemetryEvent item)
    {
        // Events are discarded while no peer id is set. A full queue logs on the first drop and
        // then on every 100th, for example at 1, 100 and 200.
        try { if (string.IsNullOrWhiteSpace(P2PAuthState.PeerId)) return; if (!Queue.Writer.TryWrite(item)){var d=Interlocked.Increment(ref _dropped);if(d==1||d%100==0)Log($"connection telemetry queue full dropped={d}");} }
        catch (Exception ex) { Log("connection telemetry enqueue error=" + ex.GetType().Name); }
    }
    private static async System.Threading.Tasks.Task ProcessAsync()
    {
        await foreach (var first in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // A batch is the awaited item plus whatever is readable at once, up to 24; if sending
            // fails, the failure is logged and the batch is lost.
            try { var batch = new List<ConnectionTelemetryEvent>(BatchSize){first}; while(batch.Count<BatchSize&&Queue.Reader.TryRead(out var next))batch.Add(next); await SendAsync(batch).ConfigureAwait(false); }
            catch (Exception ex) { Log("connection telemetry send error=" + ex.GetType().Name); }
            // The pause after each batch caps uploads at about one request per second and lets
            // larger batches build up.
            await System.Threading.Tasks.Task.Delay(1000).ConfigureAwait(false);
        }
    }
    private static async System.Threading.Tasks.Task SendAsync(List<ConnectionTelemetryEvent> events)
    {
        // Token and peer are re-read on each attempt; if the token is gone or the peer id has
        // changed, the batch is abandoned.
        var peerId = P2PAuthState.PeerId; if (string.IsNullOrWhiteSpace(peerId)) return; for (var attempt = 0; attempt < 2; attempt++) { var token = P2PAuthState.Token; if (string.IsNullOrWhiteSpace(token) || peerId != P2PAuthState.PeerId) return;
        // The body carries the events plus the drop counter's current value.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://telemetry.example/api/connection-telemetry/{Uri.EscapeDataString(peerId)}") { Content = System.Net.Http.Json.JsonContent.Create(new{events,droppedSinceLast=Interlocked.Read(ref _dropped)}) };
        request.Headers.TryAddWithoutValidation("X-NortaRel-Token", token); request.Headers.TryAddWithoutValidation("X-NortaRel-Peer", peerId);
        // Only the first attempt retries, and only on 429 or 5xx after one second; any other
        // status is logged once and ends the send.
        try { using var response = await Http.SendAsync(request).ConfigureAwait(false); if (response.IsSuccessStatusCode) break; if (attempt==0 && (response.StatusCode is System.Net.HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)) { await System.Threading.Tasks.Task.Delay(1000).ConfigureAwait(false); continue; } Log($"connection telemetry HTTP={(int)response.StatusCode}"); break; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { if (attempt!=0) throw; }
        // Reached only after a swallowed first-attempt network error or timeout, so the second
        // attempt comes a second later; a repeat error is rethrown to the drain loop.
        await System.Threading.Tasks.Task.Delay(1000).ConfigureAwait(false);
        }
    }
    private static void Log(string message) => LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), message);
}
