/*
 * Runs one connect flow to a remote peer and hands the result to the window. The flow either dials
 * out as a viewer or answers, as host, an invite that has already been received. Up front it
 * claims a generation number, a cancellation source and the window's connecting fields, so that a
 * later call can take over; every cleanup that touches that shared state first checks that its
 * generation is still current. The viewer branch builds a transport plan from NAT verdicts and
 * from learned route and performance history, then runs up to six generations, each with a fresh
 * session and connection id, re-resolving the peer and rebuilding the plan between them. The host
 * branch tears down the previous host services, negotiates on the peer prepared with the invite,
 * and only after success builds new host services, restarts the heartbeat and marks itself busy.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NortaRel.Services;
using NortaRel.Network.Nat;
using NortaRel.Network.Signaling;
using NortaRel.Core;

namespace NortaRel.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles both directions. With asViewer true it dials peerId, using remote as the first
        /// target. With asViewer false it answers the invite described by incomingContext, and it
        /// returns early if that context is null. remoteAppVersion turns the dedicated input and
        /// file channels on or off. bootstrapTelemetry, when given, receives one event per stage,
        /// and every path that passes the gate also sends a closing connect_flow_end from the
        /// finally block.
        /// </summary>
        private async Task ConnectToRemoteAsync(
            string peerId,
            string peerHostname,
            bool asViewer,
            PeerInfo remote,
            string? remoteAppVersion = null,
            IncomingConnectContext? incomingContext = null,
            SessionQualityTelemetry? bootstrapTelemetry = null)
        {
            // All shared state is reached through host, which is this same window, so fields read
            // without the prefix (_http, _identity, the NAT fields) belong to the same instance.
            var host = this;

            // While a SYSTEM promotion is pending, no connect starts and no connecting state is
            // claimed, so nothing needs undoing.
            if (SystemPromotionService.IsPromotionPending)
            {
                Log($"ConnectToRemoteAsync ignorado durante promocao SYSTEM (peer={peerId}, viewer={(asViewer ? 1 : 0)})");
                return;
            }

            // With no local peer there is nothing to dial or answer with. This check runs before
            // the gate, so an attempt already running is left untouched.
            if (host._peer == null)
                return;

            // The gate sees whether an attempt is running and, for viewer attempts only, which
            // peer it targets. Host attempts record a null peer id, so the gate cannot match them
            // by peer.
            var gateDecision = ConnectAttemptGate.Decide(host._connecting, host._connectingPeerId, peerId, asViewer);
            bootstrapTelemetry?.Event(
                "connect_gate",
                $"decision={gateDecision} already_connecting={(host._connecting ? 1 : 0)} as_viewer={(asViewer ? 1 : 0)}");

            // Only the two reject outcomes and TakeOver are handled here; any other decision falls
            // through and starts a fresh attempt. TakeOver cancels the running attempt's token.
            // That flow then discards its result and, once its generation is no longer current,
            // leaves the connecting fields to this call.
            switch (gateDecision)
            {
                case ConnectAttemptGate.Decision.IgnoreDuplicate:
                case ConnectAttemptGate.Decision.RejectBusy:
                    return;
                case ConnectAttemptGate.Decision.TakeOver:
                    Log($"Connect takeover: cancelando tentativa em curso ({host._connectingPeerId}) para conectar em {peerId}");
                    // SafeRun wraps the cancel so that an exception from the old source, which its
                    // own flow disposes when it finishes, does not stop this attempt from
                    // starting.
                    SafeRun.Safe(() => host._connectCts?.Cancel());
                    break;
            }

            // Claims a new generation number. Later checks compare connectGen with the live
            // _connectGen, which CompareExchange(ref x, 0, 0) reads atomically without changing
            // it. Example: this call gets 7; a takeover raises the field to 8, so from then on
            // this flow skips its host start and leaves the connecting fields alone.
            var connectGen = Interlocked.Increment(ref host._connectGen);
            // The new source is published in _connectCts, which is what a later takeover cancels;
            // its token is handed to every wait and connect call in this flow.
            var myCts = new CancellationTokenSource();
            host._connectCts = myCts;
            host._connecting = true;
            // The start time of the attempt is stored as a 64-bit tick count, written atomically
            // because other code reads it through Interlocked as well.
            Interlocked.Exchange(ref host._connectingSinceTick, Environment.TickCount64);
            // Only viewer attempts record a peer id; a host attempt leaves it null.
            host._connectingPeerId = asViewer ? peerId : null;

            // These locals are read by the finally block. sessionOwned becomes true only once the
            // viewer window takes the session; otherwise finally disposes it. hostStarted keeps
            // finally from releasing busy once the host services exist. connectEstablished only
            // feeds the closing telemetry. The two hostIncoming values are set in the host branch
            // and checked after negotiation and during busy release.
            ViewerSession? session = null;
            var sessionOwned = false;
            var hostStarted = false;
            var connectEstablished = false;
            PeerService? hostIncomingPeer = null;
            string? hostIncomingCallerId = null;
            try
            {
                Log($"ConnectToRemoteAsync: peerId={peerId} asViewer={asViewer} target={remote.PublicIp}:{remote.PublicPort}");
                // An existing viewer for this peer is brought forward instead. The return still
                // runs finally, which clears the connecting state this call just claimed, because
                // the generation is still current.
                if (asViewer && host.TryActivateExistingViewer(peerId))
                    return;

                var displayName = !string.IsNullOrWhiteSpace(peerHostname) ? peerHostname : peerId;
                // The waiting UI is shown on the dispatcher thread before any network work.
                // Failure paths later replace it through StopWaitingForAnswer with a reason.
                await host.Dispatcher.InvokeAsync(() => StartWaitingForAnswer(displayName));

                bool established;
                if (asViewer)
                {
                    // connUuidEarly is the per-generation connection id (32 hex digits, format N)
                    // and is replaced on each retry. logicalSessionUuid (hyphenated, default
                    // format) stays fixed for the whole flow and travels with every invite.
                    var connUuidEarly = Guid.NewGuid().ToString("N");
                    var logicalSessionUuid = Guid.NewGuid().ToString();
                    bootstrapTelemetry?.Event(
                        "bootstrap_handoff",
                        $"conn_id={connUuidEarly} session_uuid={logicalSessionUuid} generation=1 remote_id={peerId}");
                    // A stable copy of peerId that the local functions and the signaling delegate
                    // close over.
                    var capturedPeerId = peerId;
                    // Gated on the host's version being >= the version that introduced
                    // each DC type.
                    var hostSupportsDedicatedInputMove = VersionComparer.Compare(remoteAppVersion, "2.38.3") >= 0;
                    var hostSupportsDedicatedFile = VersionComparer.Compare(remoteAppVersion, "2.38.52") >= 0;
                    // Each generation gets its own session and transport under its own connection id;
                    // the logical session id and the channel support stay those of this flow.
                    ViewerSession CreateViewerSession(string attemptConnId)
                    {
                        var created = new ViewerSession(capturedPeerId, peerHostname, _http, _identity.Id, DIRECTORY_BASE, Log)
                        {
                            Peer =
                            {
                                EnableDedicatedInputMoveChannel = hostSupportsDedicatedInputMove,
                                EnableDedicatedFileChannel = hostSupportsDedicatedFile,
                                // Chave estavel (peerId) para decidir se um offer novo do host
                                // e renegociacao do MESMO viewer ou de um viewer diferente.
                                RemoteProfileKey = capturedPeerId
                            },
                            FromId = attemptConnId,
                            ToId = capturedPeerId,
                            ConnUuid = logicalSessionUuid
                        };
                        // A described transport the viewer fell back to is taken up by the next session.
                        if (s_describedTransportMemoryForNextSession.TryRemove(capturedPeerId, out _))
                            created.Peer.RestoreRememberedDescribedTransport();
                        return created;
                    }
                    // The first session is created before the loop. Each later generation disposes
                    // the previous one for transport replacement and builds a new one with a new
                    // connection id.
                    session = CreateViewerSession(connUuidEarly);
                    Log($"Dedicated input DC {(hostSupportsDedicatedInputMove ? "ON" : "OFF")}; file DC {(hostSupportsDedicatedFile ? "ON" : "OFF")} (host_version={remoteAppVersion ?? "?"})");
                    // Adaptive DC timeout: if we already know this peer, give proportionally
                    // more time based on their last observed connect duration.
                    var prevConnectMs = PeerConnectHistory.Get(capturedPeerId);

                    // A value above zero means a previous connect duration is on record for this
                    // peer. The same value is passed to DataChannelTimeoutMs on every generation.
                    if (prevConnectMs > 0)
                        Log($"Historico do par {capturedPeerId}: ultima conexao {prevConnectMs}ms — DC timeout adaptativo");

                    // Used between generations, and handed to ConnectAsync, to re-resolve the
                    // peer's current endpoint and NAT data. Between generations a null result
                    // falls back to the original remote.
                    Task<PeerInfo?> LookupPeerInfoAsync(CancellationToken token) => host.ResolvePeerInfoAsync(capturedPeerId, token);

                    // Retry ate 6 vezes em modo viewer-only.
                    established = false;
                    // Loop state carried across generations. hostNotListeningStreak is updated
                    // from the server's host-listening answer to each invite.
                    // lastAttemptSignalingWait picks the pause before the next try. useCalmPacing,
                    // once armed, stays on until the route key changes.
                    var maxAttempts = 6;
                    var hostNotListeningStreak = 0;
                    var lastAttemptSignalingWait = false;
                    var useCalmPacing = false;
                    // The route key joins the peer id with the transport context of the remote's
                    // current addresses; history is looked up per route.
                    var routeHistoryKey = RouteHistoryKey(peerId, NetworkChangeWatcher.GetTransportContext(remote));
                    var transportProbeNow = DateTime.UtcNow;
                    // earlyUdpInstabilityPrefersTcp only chooses the logged reason and telemetry
                    // label below. The TCP decision itself comes from ShouldPreferTcp, fed by the
                    // learned profile's PreferTcp and LatestTcpFailed.
                    var earlyUdpInstabilityPrefersTcp =
                        _videoRouteHistory.ShouldPreferTcpForEarlyUdpInstability(routeHistoryKey, transportProbeNow);
                    var udpInstabilityScore = _videoRouteHistory.GetUdpInstabilityScore(routeHistoryKey, transportProbeNow);
                    var learnedTransportProfile = _transportPerformanceHistory.GetProfile(peerId, udpInstabilityScore, transportProbeNow,
                        NetworkChangeWatcher.GetTransportContext(remote));
                    var shouldPreferTcp = _videoRouteHistory.ShouldPreferTcp(
                        peerId, NetworkChangeWatcher.GetTransportContext(remote), transportProbeNow,
                        learnedTransportProfile.PreferTcp, learnedTransportProfile.LatestTcpFailed);
                    // This host's own filtering already proved restrictive: escalate to
                    // TCP from the first generation.
                    var localFilteringRestrictive = host.EffectiveLocalNatType == "Symmetric";
                    // The local-NAT rule is consulted only when history has not already asked for
                    // TCP, so the log and telemetry name the first rule that fired.
                    if (!shouldPreferTcp
                        && TransportEscalationPolicy.ShouldPreferTcpForLocalNat(localFilteringRestrictive, _restrictiveNatFiltering))
                    {
                        shouldPreferTcp = true;
                        Log($"Escalada de transporte armada para {peerId}: NAT Symmetric → TCP direto na frente");
                        bootstrapTelemetry?.Event("transport_escalation", "tcp_first_symmetric_nat");
                    }
                    else if (shouldPreferTcp)
                    {
                        // The reason shown follows a fixed order: learned UDP instability first,
                        // then the learned profile's preference, and otherwise the redial label.
                        var reason = earlyUdpInstabilityPrefersTcp
                            ? $"UDP instavel (score={udpInstabilityScore})"
                            : learnedTransportProfile.PreferTcp
                                ? $"perfil local {learnedTransportProfile.PreferredProtocol}/{learnedTransportProfile.PreferredFamily}/{learnedTransportProfile.PreferredIceType}"
                                : "rediscagem";
                        Log($"Escalada de transporte armada para {peerId}: {reason}, TCP na frente do checklist");
                        bootstrapTelemetry?.Event(
                            "transport_escalation",
                            earlyUdpInstabilityPrefersTcp ? "tcp_first_learned_udp_instability" : "tcp_first_redial");
                    }
                    // The netcheck policy has the final say. Its PreferTcp, hedge delay and family
                    // overwrite the values computed above, which serve only as its inputs. The
                    // local IPv6 flag is true when the local peer has a non-blank public v6
                    // endpoint.
                    var netcheckDecision = P2pNetcheckRacePolicy.Decide(
                        host.EffectiveLocalNatType,
                        _natMappingBehavior,
                        _natFilteringBehavior,
                        !string.IsNullOrWhiteSpace(host._peer?.PublicEndpointV6),
                        remote.NatType,
                        remote.NatMapping,
                        remote.NatFiltering,
                        remote.HasPublicIpv6,
                        shouldPreferTcp,
                        learnedTransportProfile.HedgeDelayMs,
                        learnedTransportProfile.PreferredFamily);
                    shouldPreferTcp = netcheckDecision.PreferTcp;
                    var adaptiveTcpHedgeDelayMs = netcheckDecision.HedgeDelayMs;
                    var adaptiveTransportFamily = netcheckDecision.PreferredFamily;
                    // The race-first choice made here feeds only the log and telemetry below; each
                    // generation recomputes its own choice before it dials.
                    var tcpPunchRacePreferred = PeerEndpointHistory.ShouldPreferPunchRace(peerId, transportProbeNow);
                    var tcpPunchRaceFirst = TcpPunchAttemptOrderPolicy.ShouldPreferRace(
                        tcpPunchRacePreferred,
                        learnedTransportProfile.TcpSamples,
                        learnedTransportProfile.TcpMedianMs);
                    // From here through the race-first block the code only logs and emits
                    // telemetry; the plan is not changed.
                    Log($"P2P netcheck {peerId}: local={host._lastNatResult?.Type}/{_natMappingBehavior}/{_natFilteringBehavior} " +
                        $"remote={remote.NatType}/{remote.NatMapping}/{remote.NatFiltering} " +
                        $"v6_local={(!string.IsNullOrWhiteSpace(host._peer?.PublicEndpointV6) ? 1 : 0)} v6_remote={(remote.HasPublicIpv6 ? 1 : 0)} " +
                        $"decision={netcheckDecision.Reason} tcp_first={(shouldPreferTcp ? 1 : 0)} " +
                        $"hedge={adaptiveTcpHedgeDelayMs}ms family={adaptiveTransportFamily}");
                    bootstrapTelemetry?.Event(
                        "p2p_netcheck",
                        $"reason={netcheckDecision.Reason} tcp_first={(shouldPreferTcp ? 1 : 0)} " +
                        $"hedge_ms={adaptiveTcpHedgeDelayMs} family={adaptiveTransportFamily} " +
                        $"remote_nat={remote.NatType} remote_mapping={remote.NatMapping} remote_filtering={remote.NatFiltering}");
                    Log($"Transport profile {peerId}: samples={learnedTransportProfile.SampleCount} " +
                        $"udp={learnedTransportProfile.UdpSamples} tcp={learnedTransportProfile.TcpSamples} " +
                        $"preferred={learnedTransportProfile.PreferredProtocol}/{learnedTransportProfile.PreferredFamily}/{learnedTransportProfile.PreferredIceType} " +
                        $"median={learnedTransportProfile.MedianConnectMs}ms hedge={learnedTransportProfile.HedgeDelayMs}ms " +
                        $"perf_tcp_first={(learnedTransportProfile.PreferTcp ? 1 : 0)} udp_instability={udpInstabilityScore}");
                    bootstrapTelemetry?.Event(
                        "transport_profile",
                        $"samples={learnedTransportProfile.SampleCount} udp={learnedTransportProfile.UdpSamples} tcp={learnedTransportProfile.TcpSamples} " +
                        $"preferred={learnedTransportProfile.PreferredProtocol}/{learnedTransportProfile.PreferredFamily}/{learnedTransportProfile.PreferredIceType} " +
                        $"median_ms={learnedTransportProfile.MedianConnectMs} hedge_ms={learnedTransportProfile.HedgeDelayMs} " +
                        $"perf_tcp_first={(learnedTransportProfile.PreferTcp ? 1 : 0)}");
                    if (tcpPunchRaceFirst)
                    {
                        Log($"TCP punch profile {peerId}: race-first " +
                            $"learned={(tcpPunchRacePreferred ? 1 : 0)} tcp_samples={learnedTransportProfile.TcpSamples} " +
                            $"tcp_median={learnedTransportProfile.TcpMedianMs}ms");
                        bootstrapTelemetry?.Event(
                            "tcp_punch_profile",
                            $"race_first=1 learned={(tcpPunchRacePreferred ? 1 : 0)} " +
                            $"tcp_samples={learnedTransportProfile.TcpSamples} tcp_median_ms={learnedTransportProfile.TcpMedianMs}");
                    }

                    // The loop ends after maxAttempts, on a cancelled pause, on success, on
                    // license denial, or when the host-presence policy fails fast. Cancellation is
                    // tested only at the loop head; an attempt in flight stops through
                    // myCts.Token, which is passed to ConnectAsync.
                    for (var attempt = 1; attempt <= maxAttempts && !myCts.IsCancellationRequested; attempt++)
                    {
                        // Tested before every generation, including the first, when the streak is
                        // zero. The break leaves established false, so the flow continues into the
                        // common result checks after the loop.
                        if (HostPresencePolicy.ShouldFailFast(hostNotListeningStreak))
                        {
                            Log($"Host sem waiter em {hostNotListeningStreak} invites seguidos - PC provavelmente desligado, encerrando tentativas");
                            bootstrapTelemetry?.Event("connect_host_not_listening", $"streak={hostNotListeningStreak} attempt={attempt}");
                            await host.Dispatcher.InvokeAsync(() => StopWaitingForAnswer(Strings.HostNotResponding));
                            break;
                        }

                        // The first generation dials the remote it was given; later ones may use
                        // re-resolved data.
                        var remoteForAttempt = remote;
                        // From the second generation on, only the transport is replaced. The old
                        // session is disposed for replacement, then a pause runs under the flow
                        // token; its length depends on whether the last attempt ended in a
                        // signaling wait. A takeover during the pause ends the loop before a new
                        // connection id and session are made.
                        if (attempt > 1)
                        {
                            Log($"Connect generation {attempt}/{maxAttempts}: substituindo somente o transporte");
                            await host.Dispatcher.InvokeAsync(() => ShowRetryMessage(attempt, maxAttempts));
                            session.DisposeForTransportReplacement();
                            try
                            {
                                await Task.Delay(ConnectRetryPolicy.PauseAfterFailedAttempt(lastAttemptSignalingWait), myCts.Token);
                            }
                            catch (TaskCanceledException)
                            {
                                break;
                            }
                            connUuidEarly = Guid.NewGuid().ToString("N");
                            session = CreateViewerSession(connUuidEarly);
                        }

                        if (attempt > 1)
                        {
                            // ConfigureAwait(false) lets the rest of the loop resume off the UI
                            // thread, which is why every UI step in this flow goes through the
                            // Dispatcher.
                            remoteForAttempt = await LookupPeerInfoAsync(myCts.Token).ConfigureAwait(false) ?? remote;
                        }

                        // The whole plan is rebuilt from the refreshed remote. A changed route key
                        // turns calm pacing off, because it was armed on another route. The TCP
                        // preference, hedge delay and family are recomputed from history and the
                        // netcheck policy for this generation.
                        var refreshedRemote = remoteForAttempt;
                        var refreshedAt = DateTime.UtcNow;
                        var refreshedTransportContext = NetworkChangeWatcher.GetTransportContext(refreshedRemote);
                        var refreshedRouteKey = RouteHistoryKey(peerId, refreshedTransportContext);
                        if (!string.Equals(routeHistoryKey, refreshedRouteKey, StringComparison.Ordinal))
                            useCalmPacing = false;
                        routeHistoryKey = refreshedRouteKey;
                        udpInstabilityScore = _videoRouteHistory.GetUdpInstabilityScore(refreshedRouteKey, refreshedAt);
                        learnedTransportProfile = _transportPerformanceHistory.GetProfile(peerId, udpInstabilityScore, refreshedAt, refreshedTransportContext);
                        shouldPreferTcp = _videoRouteHistory.ShouldPreferTcp(
                            peerId, refreshedTransportContext, refreshedAt,
                            learnedTransportProfile.PreferTcp, learnedTransportProfile.LatestTcpFailed);
                        // Same netcheck inputs as before the loop, but with the refreshed remote's
                        // NAT data and the profile just read for this generation.
                        var refreshedNetcheckDecision = P2pNetcheckRacePolicy.Decide(
                            host.EffectiveLocalNatType,
                            _natMappingBehavior,
                            _natFilteringBehavior,
                            !string.IsNullOrWhiteSpace(host._peer?.PublicEndpointV6),
                            refreshedRemote.NatType,
                            refreshedRemote.NatMapping,
                            refreshedRemote.NatFiltering,
                            refreshedRemote.HasPublicIpv6,
                            shouldPreferTcp,
                            learnedTransportProfile.HedgeDelayMs,
                            learnedTransportProfile.PreferredFamily);
                        shouldPreferTcp = refreshedNetcheckDecision.PreferTcp;
                        adaptiveTcpHedgeDelayMs = refreshedNetcheckDecision.HedgeDelayMs;
                        adaptiveTransportFamily = refreshedNetcheckDecision.PreferredFamily;
                        bootstrapTelemetry?.Event(
                            "transport_profile",
                            $"attempt={attempt} tcp_first={(shouldPreferTcp ? 1 : 0)} " +
                            $"family={adaptiveTransportFamily} hedge_ms={adaptiveTcpHedgeDelayMs} " +
                            $"latest_tcp_failed={(learnedTransportProfile.LatestTcpFailed ? 1 : 0)} reason={refreshedNetcheckDecision.Reason}");

                        // attemptSession pins this generation's session, so the signaling delegate
                        // and the diagnostics read after the connect refer to it even though
                        // session is reassigned on the next generation.
                        var attemptSession = session;
                        attemptSession.Peer.UseCalmIcePacing = useCalmPacing;
                        attemptSession.Peer.PreferTcpTransport = shouldPreferTcp;
                        attemptSession.Peer.AdaptiveTcpFallbackDelayMs = adaptiveTcpHedgeDelayMs;
                        attemptSession.Peer.PreferredTransportFamily = adaptiveTransportFamily;
                        // The race choice is recomputed per generation from the endpoint history
                        // and the profile's TCP samples and median.
                        var attemptPunchPreferred = PeerEndpointHistory.ShouldPreferPunchRace(peerId);
                        var attemptUsesTcpRace = TcpPunchAttemptOrderPolicy.ShouldPreferRace(
                            attemptPunchPreferred,
                            learnedTransportProfile.TcpSamples,
                            learnedTransportProfile.TcpMedianMs);
                        // AttemptNumber yields a one-based punch attempt, and the peer's offset is
                        // zero-based. Example: a result of 3 sets offset 2. The same number rides
                        // in the invite, and the host branch applies PunchAttempt - 1 in the same
                        // way.
                        var attemptTcpPunchNumber = TcpPunchAttemptOrderPolicy.AttemptNumber(attempt, attemptUsesTcpRace);
                        attemptSession.Peer.TcpPunchAttemptOffset = attemptTcpPunchNumber - 1;
                        var attemptConnId = connUuidEarly;
                        var attemptGeneration = attempt;
                        // The session is tagged with its generation number, which also goes into
                        // the invite.
                        attemptSession.Generation = attemptGeneration;
                        // Adapt the host-presence contract to what we just learned about
                        // reachability: fail fast when the host is provably down, restore
                        // the full wait when its signaling is merely flapping.
                        var answerTimeoutSeconds = HostPresencePolicy.CapAnswerTimeoutSeconds(
                            ConnectRetryPolicy.AnswerTimeoutSeconds(attempt), hostNotListeningStreak);
                        // Both timeouts start from the retry schedule for this generation, with
                        // the data-channel one also taking prevConnectMs into account. Each is
                        // then passed through the host-presence cap with the current streak.
                        var dataChannelTimeoutMs = HostPresencePolicy.CapTimeoutMs(
                            ConnectRetryPolicy.DataChannelTimeoutMs(attempt, prevConnectMs), hostNotListeningStreak);
                        Log($"Connect generation {attemptGeneration}/{maxAttempts}: session={logicalSessionUuid} answer={answerTimeoutSeconds}s dc={dataChannelTimeoutMs}ms punch_attempt={attemptTcpPunchNumber}");
                        bootstrapTelemetry?.Event(
                            "connect_attempt_start",
                            $"attempt={attempt} generation={attemptGeneration} session_uuid={logicalSessionUuid} conn_id={attemptConnId} answer_timeout_s={answerTimeoutSeconds} " +
                            $"dc_timeout_ms={dataChannelTimeoutMs} punch_attempt={attemptTcpPunchNumber} refreshed_remote={(attempt > 1 ? 1 : 0)} fresh_transport=1");
                        // Times the whole generation, including the invite and the wait for an
                        // answer; on success this duration is what the histories record.
                        var swAttempt = Stopwatch.StartNew();
                        // ConnectAsync receives several things: the target, this generation's
                        // connection id, a delegate that sends the local SDP and reports whether
                        // an answer arrived, the two timeouts, the re-resolve callback, and the
                        // flow token. Its result is taken as established.
                        established = await attemptSession.Peer.ConnectAsync(
                            refreshedRemote, attemptConnId,
                            async (x, token) =>
                            {
                                // The invite carries the logical session, this generation and its
                                // punch attempt, which the host takes for its own reports and punch.
                                var chunks = await SignalingClient.ChunkSdpAsync(x, host._identity.Id, capturedPeerId, attemptConnId,
                                    logicalSessionUuid, attemptGeneration, attemptTcpPunchNumber);
                                try
                                {
                                    // The answer wait is registered before the first chunk is
                                    // sent, so an answer that comes while later chunks are still
                                    // going out already has a waiter. The finally block discards
                                    // the pending wait whether the answer came, timed out, or
                                    // sending threw.
                                    var answerWait = attemptSession.WaitForAnswerAsync(answerTimeoutSeconds, token);
                                    foreach (var chunk in chunks)
                                    {
                                        // Chunks are sent one at a time, in order. Only the final
                                        // chunk, when accepted, updates the streak, so earlier
                                        // chunks and rejected sends leave it as it was.
                                        var sent = await SignalingClient.SendCommandAsync(chunk);
                                        // The server's word on the host's invite waiter feeds the
                                        // host-presence streak the next generations are capped by.
                                        if (sent.Accepted && chunk.Index == chunk.Count - 1)
                                            hostNotListeningStreak = HostPresencePolicy.NextStreak(hostNotListeningStreak, sent.HostListening);
                                    }
                                    // Any non-null answer counts as received and lets ConnectAsync
                                    // go on to the data-channel phase.
                                    return await answerWait != null;
                                }
                                finally
                                {
                                    attemptSession.DiscardPendingWait();
                                }
                            },
                            answerTimeoutSeconds,
                            dataChannelTimeoutMs,
                            LookupPeerInfoAsync,
                            myCts.Token);
                        // Diagnostics are read once and reused for telemetry, the signaling-wait
                        // classification and the calm-pacing decision.
                        var attemptDiagnostics = attemptSession.Peer.GetIceAttemptDiagnostics();
                        bootstrapTelemetry?.Event(
                            "connect_attempt_end",
                            $"attempt={attempt} conn_id={attemptConnId} success={(established ? 1 : 0)} " +
                            $"elapsed_ms={swAttempt.ElapsedMilliseconds} cancelled={(myCts.IsCancellationRequested ? 1 : 0)} " +
                            attemptDiagnostics.ToCompactString());
                        // The seventh argument is true on the last generation or when signaling
                        // denied the license.
                        ReportConnectAttemptTelemetry(
                            attemptSession.Peer,
                            attempt,
                            established,
                            swAttempt.ElapsedMilliseconds,
                            myCts.IsCancellationRequested,
                            attemptDiagnostics,
                            attempt == maxAttempts || attemptSession.Peer.SignalingLicenseDenied,
                            "connect");
                        // A license denial ends the flow with no further generations. The message
                        // is skipped when this flow was already cancelled by a takeover.
                        if (!established && attemptSession.Peer.SignalingLicenseDenied)
                        {
                            if (!myCts.IsCancellationRequested)
                                await host.Dispatcher.InvokeAsync(() => StopWaitingForAnswer(Strings.LicenseInvalidConnect));
                            return;
                        }
                        // Only failed attempts are classified. IsSignalingWait takes the
                        // diagnostics by reference, and its result also sets the pause used before
                        // the next generation.
                        var signalingWaitOutcome = !established && ConnectRetryPolicy.IsSignalingWait(ref attemptDiagnostics);
                        lastAttemptSignalingWait = signalingWaitOutcome;
                        if (signalingWaitOutcome)
                        {
                            // Signaling convergence is not reachability evidence: never
                            // escalate routing or invalidate the NAT verdict because the
                            // peer's answer has not reached this process yet.
                            Log($"Connect generation {attempt}: signaling wait (cand_remote=0 checks=0) — nao escala TCP nem invalida NAT");
                            bootstrapTelemetry?.Event("signaling_wait", $"attempt={attempt} {attemptDiagnostics.ToCompactString()}");
                        }
                        // A genuine failure (not a signaling wait, not cancelled) is recorded as a
                        // dead video route with the active ICE protocol. Any exception while
                        // reading that protocol leaves it null.
                        if (!established && !signalingWaitOutcome && !myCts.IsCancellationRequested)
                        {
                            string? teardownIce = null;
                            try { teardownIce = attemptSession.Peer.GetActiveIceProtocol(); } catch { }
                            RegisterVideoDeadTeardown(
                                peerId,
                                "ice failed no media path",
                                teardownIce,
                                attemptSession.Peer.TransportHistoryContext);
                            shouldPreferTcp = true;
                        }
                        if (!established && !signalingWaitOutcome && !myCts.IsCancellationRequested)
                        {
                            // The same genuine-failure condition drops the cached NAT verdict,
                            // which a signaling wait or a takeover never does.
                            NatTypeDetector.InvalidateCache();
                        }
                        // ShouldCalm looks at checks sent against pairs succeeded. Once it arms
                        // calm pacing, later generations set UseCalmIcePacing until a route change
                        // clears it. It is not re-evaluated while armed.
                        if (!established && !useCalmPacing && IcePacingPolicy.ShouldCalm(attemptDiagnostics.ChecksSent, attemptDiagnostics.PairsSucceeded))
                        {
                            useCalmPacing = true;
                            Log($"Punch calmo armado: tentativa {attempt} mandou {attemptDiagnostics.ChecksSent} checks sem nenhuma resposta — proximas tentativas com Ta=50ms");
                            bootstrapTelemetry?.Event("calm_pacing_armed", $"attempt={attempt} checks={attemptDiagnostics.ChecksSent}");
                        }
                        if (established)
                        {
                            // On success the duration goes into the connect history, which drives
                            // the adaptive data-channel timeout next time, and into the transport
                            // performance history that GetProfile reads.
                            PeerConnectHistory.Record(capturedPeerId, swAttempt.ElapsedMilliseconds);
                            RecordTransportPerformance(capturedPeerId, attemptSession.Peer, swAttempt.ElapsedMilliseconds);
                            break;
                        }
                    }
                }
                else
                {
                    // Answering an invite replaces any current host session. The heartbeat is
                    // stopped first, then the host session and the file, transfer and clipboard
                    // services are disposed, each through SafeRun so that one failing dispose does
                    // not skip the rest. This runs before incomingContext is checked, so an
                    // invalid call still leaves no previous host session.
                    if (host._hostSession != null && !host._hostSession.IsDisposed)
                        Log("Incoming invite takeover: encerrando sessao host anterior");
                    // The field is cleared before the await, so the old source is cancelled and
                    // disposed only through this local.
                    var heartbeat = host._heartbeatCts;
                    host._heartbeatCts = null;
                    if (heartbeat != null)
                    {
                        // A source that was already disposed elsewhere is tolerated; the Dispose
                        // below still runs.
                        try { await heartbeat.CancelAsync().ConfigureAwait(false); }
                        catch (ObjectDisposedException) { }
                        heartbeat.Dispose();
                    }
                    SafeRun.Safe(() => host._hostSession?.Dispose());
                    host._hostSession = null;
                    SafeRun.Safe(() => host._remoteFile?.Dispose());
                    host._remoteFile = null;
                    SafeRun.Safe(() => host._fileTransfer?.Dispose());
                    host._fileTransfer = null;
                    SafeRun.Safe(() => host._clipboard?.Dispose());
                    host._clipboard = null;

                    // This return happens before any busy state is set. finally skips the busy
                    // release because hostIncomingCallerId is still null.
                    if (incomingContext == null)
                    {
                        Log("Incoming connect missing immutable invite context");
                        return;
                    }
                    var callerSignalingId = incomingContext.CallerSignalingId;
                    var peer = incomingContext.PreparedPeer;
                    hostIncomingPeer = peer;
                    hostIncomingCallerId = callerSignalingId;
                    // Negotiation is skipped if a takeover cancelled this flow or the window's
                    // peer is no longer the one prepared with the invite. The caller id is already
                    // recorded, so finally releases busy only if _sessionToId still names this
                    // caller.
                    if (myCts.IsCancellationRequested || !ReferenceEquals(host._peer, peer))
                    {
                        Log($"Incoming invite {callerSignalingId} superseded before negotiation started");
                        return;
                    }

                    // These window fields mark which caller the host session belongs to. The
                    // failure path and finally compare _sessionToId with the caller before
                    // clearing them, so a newer caller's values survive.
                    host._sessionConnUuid = incomingContext.ConnectionUuid;
                    host._sessionGeneration = incomingContext.Generation;
                    host._sessionToId = callerSignalingId;
                    // The peer id becomes the profile key, matching the key the viewer side sets.
                    // The log uuid is empty when the invite carried none.
                    peer.RemoteProfileKey = peerId;
                    peer.ConnectionLogUuid = incomingContext.ConnectionUuid ?? "";
                    peer.ConnectionLogGeneration = incomingContext.Generation;
                    var hostRouteKey = RouteHistoryKey(peerId, NetworkChangeWatcher.GetTransportContext(remote));
                    var hostTransportProbeNow = DateTime.UtcNow;
                    var hostUdpInstabilityScore = _videoRouteHistory.GetUdpInstabilityScore(hostRouteKey, hostTransportProbeNow);
                    var hostLearnedTransportProfile = _transportPerformanceHistory.GetProfile(peerId, hostUdpInstabilityScore, hostTransportProbeNow,
                        NetworkChangeWatcher.GetTransportContext(remote));
                    // The host plan is the local-NAT rule OR route history, and then the netcheck
                    // policy overrides it, as on the viewer side but for a single attempt.
                    var hostShouldPreferTcp = TransportEscalationPolicy.ShouldPreferTcpForLocalNat(
                            host.EffectiveLocalNatType == "Symmetric",
                            _restrictiveNatFiltering) ||
                        _videoRouteHistory.ShouldPreferTcp(
                            peerId, NetworkChangeWatcher.GetTransportContext(remote), hostTransportProbeNow,
                            hostLearnedTransportProfile.PreferTcp, hostLearnedTransportProfile.LatestTcpFailed);
                    var hostNetcheckDecision = P2pNetcheckRacePolicy.Decide(
                        host.EffectiveLocalNatType,
                        _natMappingBehavior,
                        _natFilteringBehavior,
                        !string.IsNullOrWhiteSpace(host._peer?.PublicEndpointV6),
                        remote.NatType,
                        remote.NatMapping,
                        remote.NatFiltering,
                        remote.HasPublicIpv6,
                        hostShouldPreferTcp,
                        hostLearnedTransportProfile.HedgeDelayMs,
                        hostLearnedTransportProfile.PreferredFamily);
                    // A positive punch attempt from the invite sets the offset to that value minus
                    // one (invite 3 gives offset 2), matching the viewer's numbering. A zero
                    // leaves the prepared peer's offset unchanged.
                    if (incomingContext.PunchAttempt > 0)
                        peer.TcpPunchAttemptOffset = incomingContext.PunchAttempt - 1;
                    hostShouldPreferTcp = hostNetcheckDecision.PreferTcp;
                    peer.PreferTcpTransport = hostShouldPreferTcp;
                    peer.AdaptiveTcpFallbackDelayMs = hostNetcheckDecision.HedgeDelayMs;
                    peer.PreferredTransportFamily = hostNetcheckDecision.PreferredFamily;
                    Log($"Host P2P netcheck: local={host._lastNatResult?.Type}/{_natMappingBehavior}/{_natFilteringBehavior} " +
                        $"remote={remote.NatType}/{remote.NatMapping}/{remote.NatFiltering} " +
                        $"decision={hostNetcheckDecision.Reason} tcp_first={(hostShouldPreferTcp ? 1 : 0)} " +
                        $"hedge={hostNetcheckDecision.HedgeDelayMs}ms family={hostNetcheckDecision.PreferredFamily}");
                    var swHost = Stopwatch.StartNew();
                    // The host makes a single attempt with the caller's offer; there are no
                    // retries on this side.
                    established = await peer.AcceptConnectionAsync(incomingContext.SdpOffer, callerSignalingId, remote, myCts.Token).ConfigureAwait(false);
                    swHost.Stop();
                    // History is recorded only for a success that was not cancelled by a takeover.
                    if (established && !myCts.IsCancellationRequested)
                    {
                        PeerConnectHistory.Record(peerId, swHost.ElapsedMilliseconds);
                        RecordTransportPerformance(peerId, peer, swHost.ElapsedMilliseconds);
                    }
                    // Host attempts are always reported as attempt 1 and flagged as the last one.
                    ReportConnectAttemptTelemetry(
                        peer,
                        1,
                        established,
                        swHost.ElapsedMilliseconds,
                        myCts.IsCancellationRequested,
                        peer.GetIceAttemptDiagnostics(),
                        true,
                        "connect_host");

                    // The pending invite fields are cleared only while they still belong to this
                    // caller, so a newer invite stored meanwhile is kept.
                    if (string.Equals(host._pendingCallerSignalingId, callerSignalingId, StringComparison.Ordinal))
                    {
                        host._pendingSdpOffer = null;
                        host._pendingCallerSignalingId = null;
                        host._pendingConnUuid = null;
                        host._pendingGeneration = 0;
                    }

                    // The generation is read atomically; false means a newer call has taken over
                    // since this one started.
                    var tokenStillCurrent = connectGen == Interlocked.CompareExchange(ref host._connectGen, 0, 0);
                    // On failure, cancellation or supersession, busy is released for this caller.
                    // The session fields and the transport rearm are reset only when this flow is
                    // still current, the session still names this caller, and, for the rearm, the
                    // window still uses this peer.
                    if (!(established && !myCts.IsCancellationRequested && tokenStillCurrent))
                    {
                        await host.SetBusyAsync(false, host._identity.Id,
                            callerSignalingId, callerSignalingId, null, 0);
                        if (tokenStillCurrent && string.Equals(host._sessionToId, callerSignalingId, StringComparison.Ordinal))
                        {
                            host._sessionConnUuid = null;
                            host._sessionGeneration = 0;
                            host._sessionToId = null;
                            if (ReferenceEquals(host._peer, peer))
                                host.QueueIncomingTransportRearm(peer, "accept-failed");
                        }
                    }
                }

                // Both the connect result and the peer's current state must hold; a link that
                // dropped after connecting is treated as a failure below.
                var isEstablished = !asViewer
                    ? hostIncomingPeer?.IsEstablished ?? false
                    : session?.Peer.IsEstablished ?? false;
                Log($"Connect returned ok={established} IsEstablished={isEstablished}");
                // Takeover happened: don't transition to Connected.
                if (myCts.IsCancellationRequested)
                {
                    // This check runs before the failure path, so a flow that was taken over shows
                    // no failure message and leaves the UI to the newer call.
                    Log("Connect attempt abandonada (takeover) - resultado descartado");
                    return;
                }
                // On failure the session is disposed and the message is picked from the local NAT
                // type, or from default(NatType) when no NAT result exists.
                if (!established || !isEstablished)
                {
                    SafeRun.Safe(() => session?.Dispose());
                    session = null;
                    var msg = Strings.PeerConnectFailedFor(host._lastNatResult?.Type ?? default(NatType));
                    await host.Dispatcher.InvokeAsync(() => StopWaitingForAnswer(msg));
                    return;
                }

                if (asViewer)
                {
                    // The flags are set on the UI thread just before the window takes the session.
                    // Because InvokeAsync is awaited, finally sees sessionOwned and does not
                    // dispose the session now owned by the viewer window.
                    await host.Dispatcher.InvokeAsync(() =>
                    {
                        sessionOwned = true;
                        connectEstablished = true;
                        OpenViewerWindow(session!, peerHostname, peerId);
                    });
                    return;
                }

                // Incoming invite from another device: background start host.
                var incomingPeer = hostIncomingPeer;
                // Supersession is checked again before any host service is built: the window's
                // peer must still be this one, with no cancellation and a current generation.
                if (incomingPeer == null || !ReferenceEquals(host._peer, incomingPeer)
                    || myCts.IsCancellationRequested || connectGen != Interlocked.CompareExchange(ref host._connectGen, 0, 0))
                {
                    Log("HOST start skipped: incoming generation was superseded");
                    return;
                }
                Log("Branch: HOST background start (HostSession + RemoteFileService)");
                // The clipboard, file transfer, host session and remote file services are all
                // built on the negotiated peer. The mic mute state comes from the saved
                // preference.
                host._clipboard = new ClipboardService(incomingPeer);
                host._fileTransfer = new FileTransferService(incomingPeer);
                incomingPeer.MicMuted = UserPrefs.Current.HostMicMuted;
                host._hostSession = new HostSession(incomingPeer, host._identity.Id);
                host._remoteFile = new RemoteFileService(incomingPeer);
                // Any heartbeat started since the branch began is stopped the same way before a
                // new source is created.
                var previousHeartbeat = host._heartbeatCts;
                host._heartbeatCts = null;
                if (previousHeartbeat != null)
                {
                    try { await previousHeartbeat.CancelAsync().ConfigureAwait(false); }
                    catch (ObjectDisposedException) { }
                    previousHeartbeat.Dispose();
                }
                host._heartbeatCts = new CancellationTokenSource();
                // HeartbeatLoop is started without being awaited. It receives the token of the
                // source stored in _heartbeatCts, which the next incoming invite cancels at the
                // start of the host branch.
                host.HeartbeatLoop(host._heartbeatCts.Token);
                // hostStarted is set before SetBusyAsync, so finally never releases busy once the
                // host services exist, even if that call throws.
                hostStarted = true;
                connectEstablished = true;
                // Host only occupies the signaling user after DTLS actually succeeded.
                // Incoming callers intentionally do not see a premature Busy window.
                await host.SetBusyAsync(true, host._identity.Id, hostIncomingCallerId, hostIncomingCallerId,
                    incomingPeer.ConnectionLogUuid, incomingPeer.ConnectionLogGeneration).ConfigureAwait(false);
                // The sharing notice is shown only if the flow is still current and the peer is
                // still established. BeginInvoke is not awaited, and an InvalidOperationException
                // from it is swallowed.
                if (!myCts.IsCancellationRequested && incomingPeer.IsEstablished && connectGen == Interlocked.CompareExchange(ref host._connectGen, 0, 0))
                {
                    try { host.Dispatcher.BeginInvoke((Func<string>)(() => ShowSharingWithPeer(displayName))); }
                    catch (InvalidOperationException) { }
                }
            }
            finally
            {
                // Covers failed generations, cancelled pauses, early returns and exceptions: a
                // session the viewer window never took is disposed here.
                if (!sessionOwned && session != null)
                    SafeRun.Safe(() => session.Dispose());
                // Incoming connect rejected: release busy.
                var tokenCurrent = connectGen == Interlocked.CompareExchange(ref host._connectGen, 0, 0);
                // Busy is released here only for a host attempt that never started its services,
                // is still current, has a caller id, and whose window session still names that
                // caller.
                if (!asViewer && !hostStarted && tokenCurrent && !string.IsNullOrEmpty(hostIncomingCallerId)
                    && string.Equals(host._sessionToId, hostIncomingCallerId, StringComparison.Ordinal))
                {
                    await host.SetBusyAsync(false, host._identity.Id, hostIncomingCallerId, hostIncomingCallerId, null, 0).ConfigureAwait(false);
                    host._sessionConnUuid = null;
                    host._sessionGeneration = 0;
                    host._sessionToId = null;
                }
                // Cleanup: so limpa se ainda for a tentativa atual. Se foi substituida
                // (takeover do viewer), o estado (_connecting, _connectingPeerId)
                // ja pertence ao caller novo — desfazer causaria race.
                if (connectGen == Interlocked.CompareExchange(ref host._connectGen, 0, 0))
                {
                    host._connecting = false;
                    host._connectingPeerId = null;
                    host._connectCts = null;
                    Interlocked.Exchange(ref host._connectingSinceTick, 0);
                }
                // Emitted on every path that passed the gate, summarising success, cancellation,
                // session ownership and host start.
                bootstrapTelemetry?.Event(
                    "connect_flow_end",
                    $"success={(connectEstablished ? 1 : 0)} cancelled={(myCts.IsCancellationRequested ? 1 : 0)} " +
                    $"session_owned={(sessionOwned ? 1 : 0)} host_started={(hostStarted ? 1 : 0)}");
                // The source is disposed last, after every use in this flow. A later takeover
                // cancels it only through SafeRun in the gate step.
                myCts.Dispose();
            }
        }
    }
}
