using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using NortaRel.Core;
using NortaRel.Network.Signaling;
using NortaRel.Services;

namespace NortaRel.Views;

/// <summary>
/// The host's incoming side: the invite waiter on the signalling server, the hand-off of each
/// invite to the accept path, and the transport memory the connect paths share.
/// </summary>
public partial class MainWindow
{
    // Guards the pending invite fields, written by the invite handler and read by the accept path.
    private readonly object _pendingInviteGate = new();
    private int _pendingPunchAttempt;

    /// <summary>
    /// Keeps the invite waiter alive while the app runs: restarts it when it ends or when it
    /// shows no activity for <see cref="InviteLoopLivenessTimeoutMs"/>.
    /// </summary>
    private async Task InviteLoopSupervisorAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Interlocked.Exchange(ref _inviteLoopActivityTick, Environment.TickCount64);
            var loop = Task.Run(() => InviteLoopAsync(loopCts.Token, ct));
            try
            {
                while (!loop.IsCompleted)
                {
                    await Task.WhenAny(loop, Task.Delay(5000, ct)).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    long idleMs = Environment.TickCount64 - Interlocked.Read(ref _inviteLoopActivityTick);
                    if (!loop.IsCompleted && idleMs > InviteLoopLivenessTimeoutMs)
                    {
                        Log($"Invite loop sem atividade ha {idleMs}ms - reiniciando");
                        loopCts.Cancel();
                        break;
                    }
                }
                await loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log($"Invite loop crashed: {ex.GetType().Name}: {ex.Message}");
            }
            var restarts = Interlocked.Increment(ref _inviteLoopRestarts);
            Log($"Invite loop restart #{restarts}");
            try { await Task.Delay(1000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Long-polls the signalling server for invites to this PC and hands each one on without
    /// waiting for its accept, so a newer invite (a retrying viewer) is seen at once. An accept
    /// runs on <paramref name="appCt"/>: a restart of the waiter does not cancel it.
    /// </summary>
    private async Task InviteLoopAsync(CancellationToken ct, CancellationToken appCt)
    {
        while (!ct.IsCancellationRequested)
        {
            Interlocked.Exchange(ref _inviteLoopActivityTick, Environment.TickCount64);
            var invite = await WaitForInviteAsync(ct).ConfigureAwait(false);
            if (invite == null) continue;
            _ = Task.Run(() => SafeRun.SafeAsync(() => HandleIncomingInviteAsync(invite, appCt)));
        }
    }

    /// <summary>
    /// One long poll, GET <c>/invite/{id}?timeout=25</c> on the signalling server: the invite when
    /// one arrived, null when none did (204, 404 or 408) or the server could not be reached.
    /// </summary>
    private async Task<InvitePayload?> WaitForInviteAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await SendP2PAsync(_httpLong, HttpMethod.Get,
                HttpSignaling.BaseUrl + "/invite/" + Uri.EscapeDataString(_identity.Id) + "?timeout=25",
                null, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                var invite = await resp.Content.ReadFromJsonAsync<InvitePayload>(ct).ConfigureAwait(false);
                // The viewer's invite names no "ok"; its caller id is what makes it an invite.
                if (invite != null && !string.IsNullOrWhiteSpace(invite.from_id))
                    return invite;
                return null;
            }
            if (resp.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound or HttpStatusCode.RequestTimeout)
                return null;
            Log($"Invite wait HTTP {(int)resp.StatusCode}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log($"Invite wait failed: {ex.GetType().Name}: {ex.Message}");
        }
        // A refusal or an unreachable server is not retried in a tight loop.
        try { await Task.Delay(2000, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        return null;
    }

    /// <summary>
    /// Accept path of one invite: fetches the caller's offer, gives the invite a fresh main peer,
    /// keeps it as the pending invite and runs the host branch of ConnectToRemoteAsync.
    /// </summary>
    private async Task HandleIncomingInviteAsync(InvitePayload invite, CancellationToken ct)
    {
        var callerSignalingId = invite.from_id;
        var remotePeerId = !string.IsNullOrWhiteSpace(invite.peer_id) ? invite.peer_id
            : !string.IsNullOrWhiteSpace(invite.from_uuid) ? invite.from_uuid!
            : callerSignalingId;
        Log($"Incoming invite from {remotePeerId} signaling={callerSignalingId} conn={invite.conn_uuid ?? "-"} " +
            $"gen={invite.generation} punch_attempt={invite.punch_attempt}");
        var sdpOffer = await FetchOfferAsync(callerSignalingId, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(sdpOffer))
        {
            Log($"Incoming invite {callerSignalingId}: offer not found - ignored");
            return;
        }
        if (!await EnsureFreshMainPeerForIncomingInviteAsync(callerSignalingId, ct).ConfigureAwait(false))
        {
            Log($"Incoming invite {callerSignalingId}: main peer not ready - ignored");
            return;
        }
        lock (_pendingInviteGate)
        {
            _pendingSdpOffer = sdpOffer;
            _pendingCallerSignalingId = callerSignalingId;
            _pendingConnUuid = invite.conn_uuid;
            _pendingGeneration = invite.generation;
            _pendingPunchAttempt = invite.punch_attempt;
        }
        var context = TakeIncomingContextAndClear();
        if (context == null) return;
        var remote = ToPeerInfo(invite);
        await ConnectToRemoteAsync(remotePeerId, invite.hostname ?? "", asViewer: false, remote,
            incomingContext: context).ConfigureAwait(false);
        // The host session reports its nominated path once it is up.
        if (HasActiveHostSession && ReferenceEquals(_peer, context.PreparedPeer) && context.PreparedPeer.IsEstablished)
            _ = ReportIceTypeAsync();
    }

    /// <summary>The offer the caller posted under its signalling id, or null.</summary>
    private async Task<string?> FetchOfferAsync(string callerSignalingId, CancellationToken ct)
    {
        try
        {
            using var resp = await SendP2PAsync(_http, HttpMethod.Get,
                HttpSignaling.BaseUrl + "/offer/" + Uri.EscapeDataString(callerSignalingId),
                null, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Log($"Offer fetch {callerSignalingId}: HTTP {(int)resp.StatusCode}");
                return null;
            }
            var body = await resp.Content.ReadFromJsonAsync<SdpPayload>(ct).ConfigureAwait(false);
            return body?.Sdp;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log($"Offer fetch {callerSignalingId} failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The pending invite as an immutable context for the accept path, prepared on the current main
    /// peer. The offer is cleared so it cannot be answered twice; the caller's ids stay until the
    /// accept ends. Null when no offer is pending.
    /// </summary>
    private IncomingConnectContext? TakeIncomingContextAndClear()
    {
        lock (_pendingInviteGate)
        {
            var offer = _pendingSdpOffer;
            var caller = _pendingCallerSignalingId;
            var peer = _peer;
            _pendingSdpOffer = null;
            if (string.IsNullOrEmpty(offer) || string.IsNullOrEmpty(caller) || peer == null)
                return null;
            return new IncomingConnectContext(offer, caller, _pendingConnUuid ?? "", _pendingGeneration,
                _pendingPunchAttempt, peer);
        }
    }

    // Remotes whose next viewer session starts from the described transport remembered for them.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> s_describedTransportMemoryForNextSession =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The viewer fell back to another described route for this remote: the next session to it
    /// starts from the described transport then remembered, not from a fresh one.
    /// </summary>
    internal static void UseDescribedTransportMemoryForNextSessionStatic(string remoteId)
    {
        if (string.IsNullOrEmpty(remoteId)) return;
        s_describedTransportMemoryForNextSession[remoteId] = 0;
        Log($"Described transport memory armed for the next session to {remoteId}");
    }

    /// <summary>The route history key of a peer on a network context.</summary>
    internal static string RouteHistoryKey(string peerId, string? networkContext)
        => TransportRouteHistory.Key(peerId, networkContext);

    /// <summary>
    /// Records a connect that succeeded in the per-peer performance history, with the nominated
    /// path's protocol, family and candidate type.
    /// </summary>
    internal static void RecordTransportPerformance(string? peerId, PeerService peer, long connectMs)
    {
        if (string.IsNullOrWhiteSpace(peerId)) return;
        try
        {
            var path = peer.GetActiveIcePath();
            _transportPerformanceHistory.RecordSuccess(
                peerId,
                path?.Protocol ?? peer.GetActiveIceProtocol() ?? "",
                path?.Family ?? "",
                IceTaxonomy.Token(path?.RemoteType ?? peer.GetActiveIceCandidateType()),
                connectMs,
                DateTime.UtcNow,
                peer.TransportHistoryContext,
                peer.TelemetrySessionId);
        }
        catch (Exception ex)
        {
            Log("RecordTransportPerformance ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds what the media did on this transport (first frame, stable time, an early UDP death) to
    /// the sample its connect recorded.
    /// </summary>
    internal static void RecordTransportMediaOutcome(
        PeerService peer,
        long startupLatencyMs,
        long stableMediaMs,
        bool earlyUdpDrop)
    {
        try
        {
            _transportPerformanceHistory.RecordMediaOutcome(
                peer.RemoteProfileKey ?? "",
                peer.TelemetrySessionId,
                startupLatencyMs,
                stableMediaMs,
                earlyUdpDrop);
        }
        catch (Exception ex)
        {
            Log("RecordTransportMediaOutcome ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Before a reconnect attempt: the transport preference, hedge and family are taken again from
    /// the route and performance histories, as each connect generation does.
    /// </summary>
    internal static void RefreshReconnectTransportProfile(PeerService peer)
    {
        var peerId = peer.RemoteProfileKey;
        if (string.IsNullOrWhiteSpace(peerId)) return;
        var now = DateTime.UtcNow;
        var context = peer.TransportHistoryContext;
        var udpInstabilityScore = _videoRouteHistory.GetUdpInstabilityScore(RouteHistoryKey(peerId, context), now);
        var profile = _transportPerformanceHistory.GetProfile(peerId, udpInstabilityScore, now, context);
        var preferTcp = _videoRouteHistory.ShouldPreferTcp(peerId, context, now, profile.PreferTcp, profile.LatestTcpFailed);
        var decision = P2pNetcheckRacePolicy.Decide(
            "",
            _natMappingBehavior,
            _natFilteringBehavior,
            !string.IsNullOrWhiteSpace(peer.PublicEndpointV6),
            "",
            "",
            "",
            false,
            preferTcp,
            profile.HedgeDelayMs,
            profile.PreferredFamily);
        peer.PreferTcpTransport = decision.PreferTcp;
        peer.AdaptiveTcpFallbackDelayMs = decision.HedgeDelayMs;
        peer.PreferredTransportFamily = decision.PreferredFamily;
        Log($"Reconnect transport profile {peerId}: tcp_first={(decision.PreferTcp ? 1 : 0)} " +
            $"hedge={decision.HedgeDelayMs}ms family={decision.PreferredFamily} udp_instability={udpInstabilityScore} " +
            $"reason={decision.Reason}");
    }
}
